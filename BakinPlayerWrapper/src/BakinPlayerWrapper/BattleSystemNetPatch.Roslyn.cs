/*
 * Installs Harmony prefixes on Roslyn's compilation methods: each matching Compilation.Emit
 * overload gets EmitPrefix, and CSharpCompilation.Create gets CreatePrefix. Both patch methods can
 * run at startup or later from the AssemblyLoad handler. The emitPatched and createPatched flags
 * stop either one from patching twice. CreatePrefix reads metadataReferenceType, which patchCreate
 * sets before it installs the prefix.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace BakinPlayerWrapper
{
    internal partial class BattleSystemNetPatch
    {
        /// <summary>
        /// Every Compilation.Emit overload that takes a PDB stream, emit options and embedded
        /// texts gets EmitPrefix. Patched once.
        /// </summary>
        private static void patchEmit(Assembly analyzer)
        {
            if (emitPatched)
                return;
            // The flag is raised before the lookups, so if GetType or Patch throws, later calls
            // still return early and the patch is not retried.
            emitPatched = true;
            Type compilationType = analyzer.GetType("Microsoft.CodeAnalysis.Compilation", true);
            var prefix = new HarmonyMethod(AccessTools.Method(typeof(BattleSystemNetPatch), "EmitPrefix"));
            foreach (MethodInfo emit in compilationType.GetMethods(BakinClass.allFlag).Where(m => m.Name == "Emit"))
            {
                var names = emit.GetParameters().Select(p => p.Name).ToList();
                // Overloads lacking any of these three parameter names are skipped, because
                // Harmony binds EmitPrefix's ref parameters to the target's parameters by name.
                if (!names.Contains("pdbStream") || !names.Contains("options") || !names.Contains("embeddedTexts"))
                    continue;
                BakinHook.harmony.Patch(emit, prefix);
                HookLogger.Log("BattleSystemNetPatch: patched " + emit);
            }
        }

        /// <summary>
        /// CSharpCompilation.Create gets CreatePrefix, which logs each script compilation. Patched once.
        /// </summary>
        private static void patchCreate(Assembly csharpAnalyzer)
        {
            if (createPatched)
                return;
            createPatched = true;
            Type csharpCompilation = csharpAnalyzer.GetType("Microsoft.CodeAnalysis.CSharp.CSharpCompilation", true);
            metadataReferenceType = csharpCompilation.BaseType.Assembly.GetType("Microsoft.CodeAnalysis.MetadataReference");
            MethodInfo create = csharpCompilation.GetMethod("Create", BindingFlags.Public | BindingFlags.Static);
            BakinHook.harmony.Patch(create, new HarmonyMethod(AccessTools.Method(typeof(BattleSystemNetPatch), "CreatePrefix")));
            HookLogger.Log("BattleSystemNetPatch: patched " + create);
        }

        private static void CreatePrefix(string assemblyName, IEnumerable references)
        {
            // Only MetadataReference instances are counted, and a null list gives 0; a list
            // holding two references and one null gives 2.
            int count = references == null ? 0 : references.Cast<object>().Count(r => metadataReferenceType.IsInstanceOfType(r));
            HookLogger.Log("BattleSystemNetPatch: compilation " + assemblyName + " created with " + count + " references");
        }
    }
}
