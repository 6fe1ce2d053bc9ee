/*
 * Redirects runtime lookups through Harmony so that a game player loaded by this wrapper sees the
 * wrapper's chosen startup directory and entry assembly. Two prefixes replace those results with
 * values held in BakinPlayerWrapperMain, and a postfix passes each string returned by
 * BinaryReaderWrapper.ReadString to BakinHook.allString. Any exception while installing a patch is
 * swallowed.
 */
using HarmonyLib;
using System;
using System.Reflection;
using BakinPlayerWrapper;

namespace ralteZa
{
    [HarmonyPatch]
    class Application_StartupPath
    {
        public static void patch()
        {
            try
            {
                Assembly asm = null;
                foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // Takes the first loaded assembly whose full name begins with this text.
                    if (loaded.FullName.IndexOf("System.Windows.Forms") == 0)
                    {
                        asm = loaded;
                        break;
                    }
                }

                // Without Windows Forms loaded there is no StartupPath getter to patch, so the
                // method quietly does nothing.
                if (asm == null)
                {
                    return;
                }

                Type t = MethodBase.GetCurrentMethod().DeclaringType;
                // StartupPath is a property, so its compiled getter is looked up by the accessor
                // name.
                MethodInfo mi = asm.GetType("System.Windows.Forms.Application").GetMethod("get_StartupPath", BakinClass.allFlag | BindingFlags.NonPublic);
                
                BakinHook.harmony.Patch(
                    mi,
                    new HarmonyMethod(AccessTools.Method(t, nameof(getStartupPath))),
                    null,
                    null,
                    null
                );
            }
            catch (Exception)
            {
                //ignore.
            }
        }

        /// <summary>
        /// Prefix that returns false, so the original getter is skipped and callers receive
        /// gamePlayerDir.
        /// </summary>
        static bool getStartupPath(ref string __result)
        {
            __result = BakinPlayerWrapperMain.gamePlayerDir;
            return false;
        }

    }

    [HarmonyPatch]
    class System_Reflection_Assembly_GetEntryAssembly
    {
        public static void patch()
        {
            try
            {
                Type t = MethodBase.GetCurrentMethod().DeclaringType;
                MethodInfo mi = typeof(Assembly).GetMethod("GetEntryAssembly", BakinClass.allFlag | BindingFlags.NonPublic);

                BakinHook.harmony.Patch(
                    mi,
                    new HarmonyMethod(AccessTools.Method(t, nameof(GetEntryAssembly))),
                    null,
                    null,
                    null
                );
            }
            catch (Exception)
            {
                //ignore.
            }
        }

        /// <summary>
        /// Prefix that returns false, so the real lookup is skipped and callers receive
        /// gamePlayerAssembly.
        /// </summary>
        static bool GetEntryAssembly(ref Assembly __result)
        {
            __result = BakinPlayerWrapperMain.gamePlayerAssembly;
            return false;
        }

    }

    [HarmonyPatch()]
    class Yukar_Common_BinaryReader
    {
        public static void patch()
        {
            try
            {
                Type t = MethodBase.GetCurrentMethod().DeclaringType;
                
                MethodInfo mi = typeof(Yukar.Common.BinaryReaderWrapper).GetMethod("ReadString", BakinClass.allFlag | BindingFlags.NonPublic);
                // Registered in the postfix slot, so it runs after ReadString and sees the string
                // just read.
                BakinHook.harmony.Patch(
                    mi,
                    null,
                    new HarmonyMethod(AccessTools.Method(t, nameof(ReadString))),
                    null,
                    null
                );
            }
            catch (Exception)
            {
                //ignore.
            }
        }

        static void ReadString(object __instance, ref string __result)
        {
            BakinHook.allString.Add(__result);
        }

    }

}
