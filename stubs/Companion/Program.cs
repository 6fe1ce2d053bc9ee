// Stand-in for the translation companion (a server that can't be had): sends typed commands, answers trs from a table.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Companion
{
    /// <summary>
    /// One wrapper connection. Commands from the wrapper (only trs) are answered from the table;
    /// replies to our commands are printed and release their waiter.
    /// </summary>
    class Link : WebSocketBehavior
    {
        // The wrapper's WsTaskType values.
        const int TYPE_CMD = 0, TYPE_RET = 1, TYPE_RET_ERROR = 2;

        public static Link current;
        public static readonly ManualResetEvent connected = new ManualResetEvent(false);
        public static readonly ConcurrentDictionary<int, ManualResetEvent> pending = new ConcurrentDictionary<int, ManualResetEvent>();
        public static Dictionary<string, string> table;

        protected override void OnOpen()
        {
            current = this;
            connected.Set();
            Program.Print("wrapper connected");
        }

        protected override void OnClose(CloseEventArgs e)
        {
            if (current == this)
            {
                connected.Reset();
                current = null;
            }
            Program.Print("wrapper disconnected");
        }

        protected override void OnMessage(MessageEventArgs e)
        {
            JObject msg = JObject.Parse(e.IsBinary ? Encoding.UTF8.GetString(e.RawData) : e.Data);
            int id = (int)msg["id"];
            if ((int)msg["type"] == TYPE_CMD)
            {
                string cmd = (string)msg["cmd"];
                JArray args = msg["args"] as JArray;
                string text = args != null && args.Count > 0 ? (string)args[0] : null;
                string answer = null;
                if (cmd == "trs" && text != null)
                {
                    table.TryGetValue(text, out answer);
                }
                Program.Print(cmd + "? " + Program.OneLine(text) + " -> " + (answer == null ? "error" : Program.OneLine(answer)));
                bool err = answer == null;
                Send(JsonConvert.SerializeObject(new { id = id, type = err ? TYPE_RET_ERROR : TYPE_RET, error = err, ret = err ? "no translation" : answer }));
                return;
            }
            Program.Print("reply " + id + " error=" + ((bool?)msg["error"] == true || (int)msg["type"] == TYPE_RET_ERROR) + ": " + Program.OneLine((string)msg["ret"]));
            ManualResetEvent done;
            if (pending.TryGetValue(id, out done))
            {
                done.Set();
            }
        }

        public void SendText(string text)
        {
            Send(text);
        }
    }

    static class Program
    {
        static readonly object outLock = new object();

        public static void Print(string line)
        {
            lock (outLock)
            {
                Console.WriteLine(line);
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Newlines as \n, so every printed item stays on one line (and matches the table's form).
        /// </summary>
        public static string OneLine(string s)
        {
            return s == null ? "null" : s.Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        static string Unescape(string s)
        {
            return s.Replace("\\\\", "\0").Replace("\\n", "\n").Replace("\\r", "\r").Replace("\\t", "\t").Replace("\0", "\\");
        }

        /// <summary>
        /// Splits a command line on spaces; "double quotes" keep spaces inside one argument.
        /// </summary>
        static List<string> Split(string line)
        {
            var parts = new List<string>();
            var cur = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line)
            {
                if (c == '"') { quoted = !quoted; any = true; }
                else if (c == ' ' && !quoted) { if (any) parts.Add(cur.ToString()); cur.Clear(); any = false; }
                else { cur.Append(c); any = true; }
            }
            if (any) parts.Add(cur.ToString());
            return parts;
        }

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono Companion.exe <loadersDir> <table.tsv>");
                return 2;
            }
            // Table lines are source<TAB>translation (\n \r \t \\ are escapes); lines without a tab are skipped.
            Link.table = new Dictionary<string, string>();
            foreach (string line in File.ReadAllLines(args[1]))
            {
                int tab = line.IndexOf('\t');
                if (tab > 0)
                {
                    Link.table[Unescape(line.Substring(0, tab))] = Unescape(line.Substring(tab + 1));
                }
            }

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new WebSocketServer(IPAddress.Loopback, port);
            server.Log.Output = (data, file) => { };
            server.AddWebSocketService<Link>("/");
            server.Start();
            string portFile = Path.Combine(args[0], "listenPort");
            File.WriteAllText(portFile, port.ToString());
            Console.CancelKeyPress += (s, e) => File.Delete(portFile);
            Print("listening on 127.0.0.1:" + port + ", wrote " + portFile + ", " + Link.table.Count + " translations");

            var sent = new List<int>();
            int nextId = 0;
            string input;
            while ((input = Console.ReadLine()) != null)
            {
                List<string> parts = Split(input);
                if (parts.Count == 0)
                {
                    continue;
                }
                if (!Link.connected.WaitOne(0))
                {
                    Print("waiting for the wrapper to connect");
                    Link.connected.WaitOne();
                }
                int id = ++nextId;
                Link.pending[id] = new ManualResetEvent(false);
                sent.Add(id);
                string cmd = JsonConvert.SerializeObject(new { id = id, type = 0, cmd = parts[0], args = parts.GetRange(1, parts.Count - 1) });
                Print("sent " + id + ": " + cmd);
                try
                {
                    Link.current.SendText(cmd);
                }
                catch (Exception ex)
                {
                    Print("send " + id + " failed: " + ex.Message);
                }
            }
            // Input ended: give each command up to 5 s for its reply, then stop.
            foreach (int id in sent)
            {
                if (!Link.pending[id].WaitOne(5000))
                {
                    Print("no reply " + id);
                }
            }
            server.Stop();
            File.Delete(portFile);
            return 0;
        }
    }
}
