/*
 * Installs three Harmony prefixes on the engine: system font creation gets the font name and size
 * overrides, and MessageReader.setText and SpecialTextRenderer.Render have their text replaced by
 * Taltevia.instance.trs before the engine uses it. Each patch returns without patching, logging
 * the miss, when the font type, setText or Render is not found. Prefix parameter names match the
 * targets' parameter names, since Harmony binds them by name.
 */
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace BakinPlayerWrapper
{
    /// <summary>
    /// Applies the font overrides (BakinHook.fixFontName, BakinHook.fontSizeOff) to every
    /// system font the game creates.
    /// </summary>
    [HarmonyPatch]
    class GraphicsCoreHook
    {
        public static void patch()
        {
            var self = MethodInfo.GetCurrentMethod().DeclaringType;
            var fontType = SharpZalvabexCompat.GetFontType();
            if (fontType == null)
            {
                HookLogger.Log("GraphicsCoreHook: Font type not found");
                return;
            }
            var prefix = new HarmonyMethod(AccessTools.Method(self, "newSystemFontPrefix"));
            // Both static font constructors whose leading parameters are byte[] then uint get the
            // same prefix, so the GDI variant is overridden too.
            foreach (var mi in fontType.GetMethods(BakinClass.allFlag).Where(m =>
                (m.Name == "newSystemFont" || m.Name == "newSystemFontGdi") && m.IsStatic
                && SharpZalvabexCompat.HasLeadingParameters(m, typeof(byte[]), typeof(uint))))
            {
                BakinHook.harmony.Patch(mi, prefix);
                HookLogger.Log("GraphicsCoreHook: patched " + mi);
            }
        }

        /// <summary>
        /// The face name is UTF-16 as the engine takes it; the size never drops below 1.
        /// </summary>
        static void newSystemFontPrefix(ref byte[] faceName, ref uint height)
        {
            if (!String.IsNullOrEmpty(BakinHook.fixFontName))
                faceName = Encoding.Unicode.GetBytes(BakinHook.fixFontName);
            // Adding as int keeps a negative offset from wrapping the uint: height 12 with offset
            // -4 gives 8, and height 3 with -5 gives -2, then 1.
            height = (uint)Math.Max(1, (int)height + BakinHook.fontSizeOff);
        }
    }

    /// <summary>
    /// Translates the engine's messages before they are read out.
    /// </summary>
    [HarmonyPatch]
    class Yukar_Engine_MessageReader
    {
        public static void patch()
        {
            Type t = MethodBase.GetCurrentMethod().DeclaringType;
            // The lookup is by name alone; if setText had overloads, GetMethod would throw
            // AmbiguousMatchException rather than return null.
            MethodInfo mi = typeof(Yukar.Engine.MessageReader).GetMethod("setText", BakinClass.allFlag);
            if (mi == null)
            {
                HookLogger.Log("Yukar_Engine_MessageReader: setText not found");
                return;
            }
            BakinHook.harmony.Patch(mi, new HarmonyMethod(AccessTools.Method(t, nameof(setText))));
            HookLogger.Log("Yukar_Engine_MessageReader: patched " + mi);
        }

        static void setText(ref string text)
        {
            // Runs on the thread that calls setText and may block it for up to 2000 ms while
            // waiting for the companion; any failure returns the original text.
            text = Taltevia.instance.trs(text, 2000);
        }
    }

    /// <summary>
    /// Translates the engine's special texts before they are rendered.
    /// </summary>
    [HarmonyPatch]
    class Yukar_Engine_SpecialTextRenderer
    {
        public static void patch()
        {
            Type t = MethodBase.GetCurrentMethod().DeclaringType;
            MethodInfo mi = typeof(Yukar.Engine.SpecialTextRenderer).GetMethod("Render", BakinClass.allFlag);
            if (mi == null)
            {
                HookLogger.Log("Yukar_Engine_SpecialTextRenderer: Render not found");
                return;
            }
            BakinHook.harmony.Patch(mi, new HarmonyMethod(AccessTools.Method(t, nameof(Render))));
            HookLogger.Log("Yukar_Engine_SpecialTextRenderer: patched " + mi);
        }

        static void Render(ref string text)
        {
            // Same translation as MessageReader.setText, with the same wait of up to 2000 ms on
            // the rendering thread.
            text = Taltevia.instance.trs(text, 2000);
        }
    }
}
