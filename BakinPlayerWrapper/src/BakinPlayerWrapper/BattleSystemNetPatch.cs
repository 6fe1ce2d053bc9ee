/*
 * Removes debug-symbol handling from runtime compilation. EmitPrefix clears the PDB stream,
 * options and embedded texts of the emit call it is attached to. The Assembly.Load(byte[], byte[])
 * prefix drops symbol bytes. If the Roslyn assemblies are already loaded they are patched at once.
 * Otherwise an AssemblyLoad handler patches each one when it appears. The Assembly.Load patch is
 * installed whether or not Roslyn is present.
 */
using HarmonyLib;
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

namespace BakinPlayerWrapper
{
    /// <summary>
    /// 关闭动态脚本编译时的 PDB 生成与符号加载.
    /// </summary>
    [HarmonyPatch]
    internal partial class BattleSystemNetPatch
    {
        private static bool emitPatched;
        private static bool createPatched;
        private static Type metadataReferenceType;

        public static void patch()
        {
            // A file named disableBakinEmitPatch in the loaders directory turns off every patch in
            // this class, including the Assembly.Load one.
            if (File.Exists(BakinPlayerWrapperMain.loadersDir + "\\disableBakinEmitPatch"))
            {
                HookLogger.Log("BattleSystemNetPatch: disabled by disableBakinEmitPatch file");
                return;
            }
            Type declaringType = MethodBase.GetCurrentMethod().DeclaringType;
            Assembly analyzer = SharpZalvabexCompat.FindLoadedAssembly("Microsoft.CodeAnalysis");
            if (analyzer != null)
                patchEmit(analyzer);
            Assembly csharpAnalyzer = SharpZalvabexCompat.FindLoadedAssembly("Microsoft.CodeAnalysis.CSharp");
            if (csharpAnalyzer != null)
                patchCreate(csharpAnalyzer);
            if (analyzer == null || csharpAnalyzer == null)
            {
                // Names are compared by short name, ignoring case. Errors inside the handler are
                // logged instead of being thrown into the code that is loading the assembly.
                AppDomain.CurrentDomain.AssemblyLoad += delegate(object sender, AssemblyLoadEventArgs args)
                {
                    string name = SharpZalvabexCompat.ShortName(args.LoadedAssembly);
                    try
                    {
                        if (name.Equals("Microsoft.CodeAnalysis", StringComparison.OrdinalIgnoreCase))
                            patchEmit(args.LoadedAssembly);
                        else if (name.Equals("Microsoft.CodeAnalysis.CSharp", StringComparison.OrdinalIgnoreCase))
                            patchCreate(args.LoadedAssembly);
                    }
                    catch (Exception ex)
                    {
                        HookLogger.Log("BattleSystemNetPatch: deferred patch of " + name + " failed: " + ex.Message);
                    }
                };
                HookLogger.Log("BattleSystemNetPatch: Roslyn patches deferred until Microsoft.CodeAnalysis loads");
            }
            // The lookup asks for the two-array overload explicitly. If it is not found, the throw
            // ends patch, and BakinHook catches and logs it.
            MethodInfo loadWithSymbols = typeof(Assembly).GetMethod(
                "Load",
                BakinClass.allFlag,
                null,
                new Type[] { typeof(byte[]), typeof(byte[]) },
                null);
            if (loadWithSymbols == null)
                throw new MissingMethodException("System.Reflection.Assembly.Load(byte[], byte[])");
            BakinHook.harmony.Patch(
                loadWithSymbols,
                new HarmonyMethod(AccessTools.Method(declaringType, "AssemblyLoadWithSymbolsPrefix")));
            HookLogger.Log("BattleSystemNetPatch: PDB emission disabled for dynamic script compilation");
        }

        /// <summary>
        /// Harmony binds these ref parameters to the target's arguments by name, so the target must
        /// use the names pdbStream, options and embeddedTexts. Nulling them makes the emit run as
        /// if none had been passed.
        /// </summary>
        private static void EmitPrefix(ref object pdbStream, ref object options, ref object embeddedTexts)
        {
            HookLogger.Log("BattleSystemNetPatch: EmitPrefix hit, pdbStream=" + (pdbStream == null ? "null" : "set") + ", options=" + (options == null ? "null" : "set"));
            pdbStream = null;
            options = null;
            embeddedTexts = null;
        }

        /// <summary>
        /// With no symbol bytes, the original runs unchanged. Otherwise the assembly is loaded
        /// through the single-array overload, which this patch does not touch. The symbols are
        /// discarded, and returning false skips the original.
        /// </summary>
        private static bool AssemblyLoadWithSymbolsPrefix(byte[] rawAssembly, byte[] rawSymbolStore, ref Assembly __result)
        {
            if (rawSymbolStore == null || rawSymbolStore.Length == 0)
                return true;
            __result = Assembly.Load(rawAssembly);
            return false;
        }
    }
}
