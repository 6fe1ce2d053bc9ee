using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ralteZa;

namespace BakinPlayerWrapper
{
    /// <summary>
    /// The start: runs the game's player inside this process with the hooks installed.
    /// Usage: BakinPlayerWrapper.exe &lt;game player exe&gt; [game args...]
    /// </summary>
    public static class BakinPlayerWrapperMain
    {
        /// <summary>
        /// The wrapper's own folder: listenPort, fixFontName, fixFontSizeOffBakin, disableBakinEmitPatch, logs/.
        /// </summary>
        public static string loadersDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
        public static string gamePlayerDir;
        public static Assembly gamePlayerAssembly;

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 1 || !File.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: BakinPlayerWrapper.exe <game player exe> [game args...]");
                return 1;
            }
            string gameExe = Path.GetFullPath(args[0]);
            gamePlayerDir = Path.GetDirectoryName(gameExe);

            AppDomain.CurrentDomain.AssemblyResolve += Taltevia.CurrentDomain_AssemblyResolve;
            AppDomain.CurrentDomain.AssemblyResolve += ResolveFromGameDir;
            gamePlayerAssembly = Assembly.LoadFrom(gameExe);

            // StartupPath is patched only once System.Windows.Forms is loaded.
            HookLogger.Log("wrapper start: game=" + gameExe + ", forms=" + typeof(System.Windows.Forms.Application).Assembly.GetName().Name);
            Application_StartupPath.patch();
            System_Reflection_Assembly_GetEntryAssembly.patch();
            // A failed initHook (such as a non-numeric fixFontSizeOffBakin) aborts the hooking and
            // the companion link; the game still runs, unhooked.
            try
            {
                Taltevia.Init();
            }
            catch (Exception ex)
            {
                HookLogger.Log("initHook aborted: " + ex.Message);
            }

            MethodInfo entry = gamePlayerAssembly.EntryPoint;
            object[] entryArgs = entry.GetParameters().Length == 0 ? null : new object[] { args.Skip(1).ToArray() };
            object ret = entry.Invoke(null, entryArgs);
            return ret is int ? (int)ret : 0;
        }

        /// <summary>
        /// The game's engine and libraries are loaded from the game's folder.
        /// </summary>
        static Assembly ResolveFromGameDir(object sender, ResolveEventArgs args)
        {
            string name = new AssemblyName(args.Name).Name;
            foreach (string ext in new[] { ".dll", ".exe" })
            {
                string path = Path.Combine(gamePlayerDir, name + ext);
                if (File.Exists(path))
                    return Assembly.LoadFrom(path);
            }
            return null;
        }
    }
}
