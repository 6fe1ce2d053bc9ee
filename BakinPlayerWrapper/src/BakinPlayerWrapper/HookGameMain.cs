using HarmonyLib;
using System;
using System.Reflection;
using Yukar.Engine;

namespace BakinPlayerWrapper
{
    /// <summary>
    /// Hooks the engine's per-frame update: keeps the running GameMain, runs the companion's
    /// commands on the game thread and applies the game speed.
    /// </summary>
    [HarmonyPatch]
    public class HookGameMain
    {
        public static GameMain instance;
        public static float gameSpeed = 1;

        public static void patch()
        {
            var self = MethodInfo.GetCurrentMethod().DeclaringType;
            var fn = typeof(GameMain).GetMethod("Update", BakinClass.allFlag);
            if (fn == null)
            {
                HookLogger.Log("HookGameMain: GameMain.Update not found");
                return;
            }
            BakinHook.harmony.Patch(fn, new HarmonyMethod(AccessTools.Method(self, "Update")));
            HookLogger.Log("HookGameMain: patched " + fn);
        }

        static void Update(GameMain __instance, ref float elapsed)
        {
            if (instance != __instance)
                HookLogger.Log("HookGameMain: GameMain instance captured");
            instance = __instance;
            Taltevia.instance.deQueueTask();
            elapsed *= gameSpeed;
        }
    }
}
