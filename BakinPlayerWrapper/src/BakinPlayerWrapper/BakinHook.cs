/*
 * Reads two optional setting files from the loaders directory, logs their values, then installs
 * each patch group in a fixed order through one shared Harmony instance. The font name and size
 * offset stay in static fields so other hooks can read them. Only the last patch group is wrapped
 * in a try/catch, so an exception from an earlier patch call stops the groups after it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using Yukar.Engine;
using ralteZa;

namespace BakinPlayerWrapper
{
    public class BakinHook
    {
        public static int fontSizeOff = 0;
        public static string fixFontName = null;
        /// <summary>
        /// Every patch group registers through this single instance, so all their hooks share this
        /// Harmony id.
        /// </summary>
        public static Harmony harmony = new Harmony("app.Taltevia.patch");
        public static List<string> allString = new List<string>();
        public static void initHook() //初始化，被loadermain調用
        {
            if (File.Exists(BakinPlayerWrapperMain.loadersDir + "\\fixFontName"))
                fixFontName = File.ReadAllText(BakinPlayerWrapperMain.loadersDir + "\\fixFontName");
            if (File.Exists(BakinPlayerWrapperMain.loadersDir + "\\fixFontSizeOffBakin"))
                fontSizeOff = int.Parse(File.ReadAllText(BakinPlayerWrapperMain.loadersDir + "\\fixFontSizeOffBakin"));
            HookLogger.Log(String.Format("initHook start. fixFontName='{0}', fontSizeOff={1}", fixFontName, fontSizeOff));
            HookGameMain.patch();
            GraphicsCoreHook.patch();
            SharpZalvabexGfxSpriteBatchHook.patch();
            CommonSharpZalvabexGfxTextHook.patch();
            SharpZalvabexGfxFontFactoryHook.patch();
            EncodingHook.patch();
            Yukar_Common_BinaryReader.patch();
            Yukar_Engine_MessageReader.patch();
            Yukar_Engine_SpecialTextRenderer.patch();
            try { BattleSystemNetPatch.patch(); } catch (Exception ex) { HookLogger.Log("BattleSystemNetPatch failed: " + ex.Message); }
        }
    }
}
