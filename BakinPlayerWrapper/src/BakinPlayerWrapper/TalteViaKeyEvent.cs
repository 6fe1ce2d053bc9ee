using System;
using System.Windows.Forms;

namespace BakinPlayerWrapper
{
    /// <summary>
    /// Game speed keys on the game's window: F5 doubles the speed (up to 8x), F6 halves it
    /// (down to 1/8x), F7 sets it back to 1x.
    /// </summary>
    public static class TalteViaKeyEvent
    {
        /// <summary>
        /// False until the game's window exists and can take key events; then hooks them once.
        /// </summary>
        public static bool init()
        {
            if (Application.OpenForms.Count == 0)
                return false;
            Form form = Application.OpenForms[0];
            if (!form.IsHandleCreated)
                return false;
            form.BeginInvoke((Action)(() =>
            {
                form.KeyPreview = true;
                form.KeyDown += onKeyDown;
            }));
            HookLogger.Log("TalteViaKeyEvent: key events hooked on " + form.GetType().FullName);
            return true;
        }

        static void onKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.F5)
                HookGameMain.gameSpeed = Math.Min(8f, HookGameMain.gameSpeed * 2);
            else if (e.KeyCode == Keys.F6)
                HookGameMain.gameSpeed = Math.Max(0.125f, HookGameMain.gameSpeed / 2);
            else if (e.KeyCode == Keys.F7)
                HookGameMain.gameSpeed = 1;
            else
                return;
            HookLogger.Log("TalteViaKeyEvent: gameSpeed=" + HookGameMain.gameSpeed);
        }
    }
}
