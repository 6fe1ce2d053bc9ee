/*
 * Copies the built wrapper and game folders into a fresh temp folder, starts the wrapper, the game
 * and the companion under mono, and collects each line they print into shared lists. Output
 * handlers on other threads add to GameOut and CompanionOut while WaitFor, Text and Count read
 * them, so every access takes a lock on the list itself. Commands go into the companion's standard
 * input, and Command pairs each one with its reply through the number on the companion's "sent"
 * line. StartCompanion has to run before Command or StopCompanion, and Dispose kills whatever is
 * still running and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace TalteVia.Tests
{
    /// <summary>
    /// Runs the wrapper on the stand-in game and the companion stand-in, as a user starts them,
    /// each from its own copy of the built folders, and reads what they print.
    /// </summary>
    public sealed class GameRun : IDisposable
    {
        /// <summary>
        /// Static, so the walk up to the folder holding TalteVia.sln runs once for all runs.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly string LoadersDir, GameDir;
        /// <summary>
        /// Working directory of every started process, and the folder that Dispose deletes.
        /// </summary>
        readonly string dir;
        /// <summary>
        /// Every process started through Start, so that Dispose can stop the ones still running.
        /// </summary>
        readonly List<Process> processes = new List<Process>();
        /// <summary>
        /// Filled by process output handlers on other threads; read only under lock on the list.
        /// </summary>
        public readonly List<string> GameOut = new List<string>(), CompanionOut = new List<string>();
        Process companion;

        public GameRun()
        {
            // The "N" format gives the guid as bare hex digits, so each run gets a folder of its
            // own and runs share no files.
            dir = Path.Combine(Path.GetTempPath(), "talteviatest-" + Guid.NewGuid().ToString("N"));
            LoadersDir = Path.Combine(dir, "wrapper");
            GameDir = Path.Combine(dir, "game");
            // Copies from the Debug net48 output, so both projects must be built first; CopyDir
            // leaves out listenPort and logs, so no earlier port file or log comes along.
            CopyDir(Path.Combine(Root, "BakinPlayerWrapper", "bin", "Debug", "net48"), LoadersDir);
            CopyDir(Path.Combine(Root, "stubs", "GamePlayer", "bin", "Debug", "net48"), GameDir);
        }

        public string Log
        {
            get
            {
                string path = Path.Combine(LoadersDir, "logs", "fontHook.log");
                // An empty string when the wrapper has not written its log yet.
                return File.Exists(path) ? File.ReadAllText(path) : "";
            }
        }

        public void StartWrapper(params string[] gameArgs)
        {
            // The wrapper gets the game's exe path followed by gameArgs on its command line;
            // everything the wrapper prints lands in GameOut.
            Start(Path.Combine(LoadersDir, "BakinPlayerWrapper.exe"), Path.Combine(GameDir, "GamePlayer.exe") + " " + string.Join(" ", gameArgs), GameOut);
        }

        public void StartCompanion(string tablePath = null)
        {
            string table = tablePath ?? Path.Combine(Root, "stubs", "Companion", "sample", "table.tsv");
            // Both paths are quoted so they reach the companion as two arguments; the process is
            // kept so Command can write to its input and StopCompanion can kill it.
            companion = Start(Path.Combine(Root, "stubs", "Companion", "bin", "Debug", "net48", "Companion.exe"), "\"" + LoadersDir + "\" \"" + table + "\"", CompanionOut);
            // Blocks until the companion reports it is listening, throwing TimeoutException after
            // 30 s.
            WaitFor(CompanionOut, "^listening on");
        }

        public void StopCompanion()
        {
            companion.Kill();
            companion.WaitForExit();
            // Removes the port file the companion left in the wrapper's folder.
            File.Delete(Path.Combine(LoadersDir, "listenPort"));
        }

        /// <summary>
        /// Types one command line into the companion and returns its reply: the text, and
        /// whether the wrapper flagged it an error.
        /// </summary>
        public string Command(string line, out bool error, int timeoutMs = 20000)
        {
            // Only lines printed after this point count, so replies to earlier commands are not
            // matched.
            int from = Count(CompanionOut);
            companion.StandardInput.WriteLine(line);
            companion.StandardInput.Flush();
            string cmd = line.Split(' ')[0];
            // For "money 5", cmd is "money": this waits for a line like sent 3 with "cmd":"money"
            // in its JSON, and then for "reply 3 error=False: 5", giving false and "5".
            Match sent = Regex.Match(WaitFor(CompanionOut, "^sent \\d+: .*\"cmd\":\"" + Regex.Escape(cmd) + "\"", timeoutMs, from), "^sent (\\d+)");
            Match reply = Regex.Match(WaitFor(CompanionOut, "^reply " + sent.Groups[1].Value + " error=", timeoutMs, from), "^reply \\d+ error=(\\w+): ?(.*)$");
            // Any value other than "True" is taken as no error.
            error = reply.Groups[1].Value == "True";
            return reply.Groups[2].Value;
        }

        /// <summary>
        /// Same as the overload above, but an error reply becomes an exception carrying the line
        /// and the reply.
        /// </summary>
        public string Command(string line)
        {
            bool error;
            string ret = Command(line, out error);
            if (error)
                throw new Exception(line + " -> error: " + ret);
            return ret;
        }

        /// <summary>
        /// The first line from index 'from' on that matches, waiting for it up to the timeout.
        /// </summary>
        public static string WaitFor(List<string> lines, string pattern, int timeoutMs = 30000, int from = 0)
        {
            var regex = new Regex(pattern);
            var watch = Stopwatch.StartNew();
            while (true)
            {
                // The lock is held only while scanning, so the handlers can add lines between
                // polls; each poll scans again from 'from'.
                lock (lines)
                {
                    for (int i = from; i < lines.Count; i++)
                        if (regex.IsMatch(lines[i]))
                            return lines[i];
                }
                if (watch.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("no line matching " + pattern + " in:\n" + Text(lines));
                Thread.Sleep(50);
            }
        }

        public static string Text(List<string> lines)
        {
            lock (lines) return string.Join("\n", lines);
        }

        public static int Count(List<string> lines)
        {
            lock (lines) return lines.Count;
        }

        Process Start(string exe, string args, List<string> output)
        {
            // UseShellExecute must be false for the three streams to be redirected.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = dir
            };
            // Makes mono ignore differences in case and slash direction in file paths.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            var process = new Process { StartInfo = info };
            // One handler for both streams, so stdout and stderr lines go into one list in arrival
            // order; a null Data marks the end of a stream and is skipped.
            DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.Start();
            // Asynchronous reading can only begin after Start.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
            return process;
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                // Each process gets up to 5 s to exit; errors are swallowed so one process cannot
                // stop the others or the folder deletion.
                try { if (!process.HasExited) process.Kill(); process.WaitForExit(5000); } catch { }
            }
            try { Directory.Delete(dir, true); } catch { }
        }

        static void CopyDir(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                if (Path.GetFileName(file) != "listenPort")
                    File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string sub in Directory.GetDirectories(from))
                if (Path.GetFileName(sub) != "logs")
                    CopyDir(sub, Path.Combine(to, Path.GetFileName(sub)));
        }

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "TalteVia.sln")))
                d = Path.GetDirectoryName(d.TrimEnd('/', '\\'));
            return d;
        }
    }
}
