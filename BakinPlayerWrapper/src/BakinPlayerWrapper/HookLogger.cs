/*
 * Appends timestamped UTF-8 lines to logs/fontHook.log and creates the directory on the first Log
 * call. The base path is the loaders directory if available, then the AppDomain base directory. If
 * setup fails, the file goes in the current directory. One lock guards both setup and writes.
 * Every exception is swallowed, so a logging failure never reaches the caller.
 */
using System;
using System.IO;
using System.Text;

namespace BakinPlayerWrapper
{
    /// <summary>
    /// 轻量级文件日志.
    /// 日志文件位置: loadersDir/logs/fontHook.log
    /// </summary>
    internal static class HookLogger
    {
        /// <summary>
        /// The same lock serialises the one-time setup and every file append.
        /// </summary>
        private static readonly object locker = new object();
        private static bool initialized = false;
        private static string logFilePath;
        private static bool enableLog = true;   // 设为false可全局关闭日志

        private static void EnsureInitialized()
        {
            if (!enableLog) return;
            // This unlocked check is a fast path. The check is repeated inside the lock so that
            // two threads racing here cannot both run setup.
            if (initialized) return;
            lock (locker)
            {
                if (initialized) return;
                try
                {
                    string baseDir = null;
                    // 1) 优先使用 BakinPlayerWrapperMain.loadersDir
                    try { baseDir = BakinPlayerWrapperMain.loadersDir; } catch {}
                    // 2) 取不到时回退到 AppDomain.CurrentDomain.BaseDirectory
                    if (String.IsNullOrEmpty(baseDir))
                    {
                        try { baseDir = AppDomain.CurrentDomain.BaseDirectory; } catch { baseDir = Environment.CurrentDirectory; }
                    }
                    string logsDir = Path.Combine(baseDir, "logs");
                    Directory.CreateDirectory(logsDir);
                    logFilePath = Path.Combine(logsDir, "fontHook.log");
                }
                catch
                {
                    // 创建日志目录失败时，写到 CurrentDirectory
                    logFilePath = Path.Combine(Environment.CurrentDirectory, "fontHook.log");
                }
                // This is set even after the fallback path, so a failed setup is not retried on
                // later calls.
                initialized = true;
            }
        }

        public static void Log(string message)
        {
            if (!enableLog) return;
            try
            {
                EnsureInitialized();
                // Each line is local time to the millisecond, a space, the message and a newline.
                string line = String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, message, Environment.NewLine);
                lock (locker)
                {
                    // Every call opens, appends to and closes the file, so nothing is lost if the
                    // process ends abruptly.
                    File.AppendAllText(logFilePath, line, Encoding.UTF8);
                }
            }
            catch
            {
                // 静默吞掉，避免日志失败影响游戏
            }
        }
    }
}
