/*
 * Connects the game process to a local companion over a loopback socket, answers the companion's
 * commands, and asks it to translate text. Init creates the single instance, whose init installs
 * BakinHook once and starts a thread that waits for BakinClass.CheckInit, then starts key-event
 * setup and calls doConnect. doConnect reads the port from the listenPort file under loadersDir. A
 * missing file, a failed connect or a Closed event all go through ScheduleReconnect, which allows
 * only one delayed retry to be pending at a time. Incoming text goes to TalteViaRpcDispatcher with
 * the shared rpcState, and deQueueTask drains commands into GotTask, which builds one WsTaskRet
 * per command and replies. Outgoing requests, such as trs translating a string, go through
 * sendTask over the same rpcState and socket, and trs keeps its answers in trsCache.
 */
using fastJSON;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using static BakinPlayerWrapper.BakinClass;
using static BakinPlayerWrapper.BakinPlayerWrapperMain;

namespace BakinPlayerWrapper
{
    public class Taltevia
    {
        private const bool TransportLogEnabled = false;
        /// <summary>
        /// Prefers loadersDir and falls back to the application base directory when loadersDir is
        /// null or empty, or when combining the path throws, for example on invalid path
        /// characters. The file name is the same in both cases.
        /// </summary>
        private static string GetTransportLogPath()
        {
            try
            {
                if (!string.IsNullOrEmpty(loadersDir))
                {
                    return Path.Combine(loadersDir, "bakin-mtoolsocket.log");
                }
            }
            catch
            {
            }
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bakin-mtoolsocket.log");
        }

        /// <summary>
        /// Every transport message built in this class passes through here, including reconnect
        /// reasons and exception text.
        /// </summary>
        private static void LogTransport(string message)
        {
        }

        // Cache for translations
        private TalteVia.TranslationCache trsCache = new TalteVia.TranslationCache(10, 500, 50);

        /// <summary>
        /// Single instance created by Init.
        /// </summary>
        public static Taltevia instance;
        /// <summary>
        /// Shared request counter, passed by reference to TalteViaRpcDispatcher.SendTask so that
        /// call can read and change it. Because it is static, every instance shares it.
        /// </summary>
        public static int taskId = 0;
        Uri wsUrl;
        /// <summary>
        /// Current socket client. doConnect replaces it, and GotTask, sendTask and the reconnect
        /// path all use whichever client it holds at that moment. It stays null until doConnect has
        /// read a valid port.
        /// </summary>
        public TalteViaClient ws;
        
        /// <summary>
        /// Only one reconnect thread may be pending at a time. The CompareExchange claims the flag,
        /// and any later call returns at once until the thread clears it after its delay.
        /// </summary>
        void ScheduleReconnect(string reason, int delayMs = 1000)
        {
            LogTransport("schedule reconnect: " + reason + ", delay=" + delayMs.ToString());
            if (Interlocked.CompareExchange(ref reconnectPending, 1, 0) != 0)
            {
                return;
            }

            // A dedicated thread does the wait so the caller, which may be doConnect or a socket
            // Closed handler, is not blocked. IsBackground keeps this thread from holding the
            // process open on exit.
            new Thread(() =>
            {
                try
                {
                    // With the default of 1000 ms, a Closed event leads to a new connect attempt
                    // about a second later. A missing listenPort file uses 1500 ms.
                    Thread.Sleep(delayMs);
                    // The flag is released before connecting, so a retry that doConnect or a
                    // Closed event schedules is not dropped.
                    Interlocked.Exchange(ref reconnectPending, 0);
                    doConnect();
                }
                catch (Exception ex)
                {
                    // Exceptions that escape doConnect's own catch end here, so a failed retry
                    // does not become an unhandled thread exception.
                    LogTransport("reconnect thread failed: " + ex);
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// JSON text of BakinClass.getFullList once prepareFullList has succeeded. It is null
        /// before that or after a failed build, and getFullList replies report this state as "0" or
        /// "1".
        /// </summary>
        public string allListDump;
        /// <summary>
        /// True while prepareFullList is building. It is set under lock(this), so two threads
        /// cannot both start a build.
        /// </summary>
        private bool allListDumpInProgress = false;
        /// <summary>
        /// Startup thread. A non-null value is what makes init run its body only once per instance.
        /// </summary>
        Thread thread = null;
        /// <summary>
        /// Shared by onMessage, deQueueTask and sendTask. Every call from this class into
        /// TalteViaRpcDispatcher passes this same object.
        /// </summary>
        TalteViaRpcPendingState rpcState = new TalteViaRpcPendingState();
        /// <summary>
        /// 0 when no reconnect thread is waiting and 1 while one is. It is changed only through
        /// Interlocked, so socket threads and reconnect threads see a consistent value.
        /// </summary>
        private int reconnectPending = 0;

        /// <summary>
        /// Guarded by the thread field. The first call installs the hooks and starts CheckAndInit,
        /// and later calls on the same instance do nothing.
        /// </summary>
        void init()
        {
            if (thread == null)
            {
                // Hooks are installed before the wait thread starts, so they are already in place
                // when the connection can first deliver a command.
                BakinHook.initHook();
                thread = new Thread(CheckAndInit);
                thread.Start();
            }
        }

        /// <summary>
        /// Runs on its own thread and polls BakinClass.CheckInit every 100 ms with no time limit.
        /// Nothing below starts until it reports true.
        /// </summary>
        void CheckAndInit()
        {
            while (!BakinClass.CheckInit())
            {
                Thread.Sleep(100);
            }

            setIcon();
            // Key-event setup gets its own thread so that its 500 ms polling does not delay the
            // first connect attempt.
            new Thread(initKeyEv).Start();
            // First connect attempt. Every later attempt comes from a ScheduleReconnect thread.
            doConnect();
        }

        /// <summary>
        /// Retries TalteViaKeyEvent.init every 500 ms until it returns true, with no limit on the
        /// number of attempts.
        /// </summary>
        void initKeyEv()
        {
            while (!TalteViaKeyEvent.init())
            {
                Thread.Sleep(500);
            }
        }

        void setIcon()
        {
        }

        /// <summary>
        /// Runs first on the startup thread and later on reconnect threads. It returns early when
        /// the current client reports isConnected. Every failure below ends in ScheduleReconnect,
        /// so attempts continue until a client connects.
        /// </summary>
        private void doConnect()
        {
            LogTransport("doConnect enter");

            if (ws != null)
            {
                if (ws.isConnected)
                {
                    LogTransport("skip doConnect because socket is already connected");
                    return;
                }

                try
                {
                    LogTransport("dispose stale disconnected client");
                    // Dropping the reference lets a new client be built below for the fresh
                    // attempt.
                    ws = null;
                }
                catch (Exception ex)
                {
                    LogTransport("dispose stale client failed: " + ex);
                }
            }

            // The port number is read from the file listenPort in loadersDir; the path is joined
            // here with a backslash.
            string lpPath = loadersDir + @"\listenPort";
            if (!File.Exists(lpPath))
            {
                LogTransport("listenPort file missing: " + lpPath);
                // A missing file is retried after 1500 ms rather than treated as fatal, so this
                // code can start before the file exists.
                ScheduleReconnect("listenPort missing", 1500);
                return;
            }

            try
            {
                // Trim removes surrounding whitespace and line breaks, so a file holding "51234"
                // followed by a newline parses to port 51234. Non-numeric content makes int.Parse
                // throw into the catch below.
                string raw = File.ReadAllText(lpPath).Trim();
                LogTransport("listenPort raw value: " + raw);
                int lp = int.Parse(raw);
                // The client targets loopback only, on the port just read, with path "/".
                ws = new TalteViaClient("127.0.0.1", lp, "/");
                ws.MessageReceived += onMessage;
                ws.Connected += (sender, e) =>
                {
                    LogTransport("socket connected");
                };
                ws.ErrorOccurred += (sender, e) =>
                {
                    LogTransport("socket error: " + e);
                };
                // A closed socket schedules a retry after 1000 ms. The reconnectPending flag keeps
                // repeated Closed events from stacking up waiting threads.
                ws.Closed += (sender, e) =>
                {
                    LogTransport("socket closed");
                    ScheduleReconnect("closed", 1000);
                };

                LogTransport("calling ws.Connect()");
                ws.Connect();
                LogTransport("ws.Connect() returned successfully");
            }
            catch (Exception ex)
            {
                LogTransport("connect failed: " + ex);
                // Parse failures, constructor errors and Connect exceptions all lead to one retry
                // after 1000 ms.
                ScheduleReconnect("connect failed", 1000);
            }
        }

        /// <summary>
        /// Hands GotTask to TalteViaRpcDispatcher.DequeueTasks together with rpcState. Any command
        /// run there therefore executes on the thread that calls deQueueTask.
        /// </summary>
        public void deQueueTask()
        {
            TalteViaRpcDispatcher.DequeueTasks(rpcState, GotTask);
        }

        /// <summary>
        /// Subscribed to ws.MessageReceived in doConnect. It only passes the raw text on to the
        /// dispatcher with the shared rpcState.
        /// </summary>
        public void onMessage(object sender, string messageText)
        {
            LogTransport("incoming message: " + messageText);
            TalteViaRpcDispatcher.OnMessage(rpcState, messageText);
        }

        /// <summary>
        /// Compares message.cmd against each name in turn in separate if blocks. Since the names
        /// differ, at most one block sets ret, and an unknown name leaves ret null for the fallback
        /// at the end. Only some blocks check argument counts; elsewhere a missing argument or a
        /// bad int, Guid or number throws into the catch, which replies with the error text.
        /// </summary>
        private void GotTask(WsTaskCmd message)
        {
            WsTaskRet ret = null;
            try
            {
                // Identifies the host to the companion with a fixed string.
                if (message.cmd == "whoareyou")
                {
                    ret = new WsTaskRet(message.id, "Bakin");
                }

                if (message.cmd == "getGameDir")
                {
                    ret = new WsTaskRet(message.id, gamePlayerDir);
                }

                // Reports the process's current working directory, which can differ from
                // gamePlayerDir.
                if (message.cmd == "getRealCWD")
                {
                    ret = new WsTaskRet(message.id, Directory.GetCurrentDirectory());
                }

                if (message.cmd == "descrambleDataFile")
                {
                    ret = new WsTaskRet(message.id, "ok");
                }

                if (message.cmd == "gameName")
                {
                    ret = new WsTaskRet(message.id, gameName());
                }

                // List-returning helpers reply with the list serialized by fastJSON, so the
                // companion receives a JSON array of strings.
                if (message.cmd == "getAllName")
                {
                    List<string> r = getAllName();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getGameSettingString")
                {
                    // Each of the ...String commands from here on calls the imported static helper
                    // of the same name and returns its list as JSON.
                    List<string> r = getGameSettingStrings();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getCommonEventsString")
                {
                    List<string> r = getCommonEventsString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getMapsString")
                {
                    List<string> r = getMapsString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getSkillsString")
                {
                    List<string> r = getSkillsString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getMonstersString")
                {
                    List<string> r = getMonstersString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getItemsString")
                {
                    List<string> r = getItemsString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getIgnoreItemsString")
                {
                    List<string> r = getIgnoreItemsString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getHerosString")
                {
                    List<string> r = getHerosString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getScriptsString")
                {
                    List<string> r = getScriptsString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getEventsString")
                {
                    List<string> r = getEventsString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getResourceItemString")
                {
                    List<string> r = getResourceItemString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getMapObjectString")
                {
                    List<string> r = getMapObjectString();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getMapObjects")
                {
                    // getMapObjects and the similar object getters further down serialize whatever
                    // the helper returns, not only string lists.
                    var r = getMapObjects();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                // The cache is cleared whenever translation is switched on or off, so strings
                // cached under the previous setting are not reused.
                if (message.cmd == "enableTranslate")
                {
                    trsCache.Clear();
                    BakinPlayerWrapper.TranslateHook.setTranslate(true);
                    ret = new WsTaskRet(message.id, "0");
                }

                if (message.cmd == "disableTranslate")
                {
                    trsCache.Clear();
                    BakinPlayerWrapper.TranslateHook.setTranslate(false);
                    ret = new WsTaskRet(message.id, "0");
                }

                if (message.cmd == "clearOldTrsCache")
                {
                    clearOldTrsCache();
                    ret = new WsTaskRet(message.id, "0");
                }

                // Takes the first argument as the font name. Without arguments the index throws,
                // and the catch reports it.
                if (message.cmd == "setFontName")
                {
                    BakinPlayerWrapper.BakinHook.fixFontName = message.args[0];
                    ret = new WsTaskRet(message.id, "0");
                }

                if (message.cmd == "setFontSizeOff")
                {
                    // int.Parse throws on a non-integer argument, and the catch turns that into an
                    // error reply. A value such as "-2" is stored as -2.
                    BakinPlayerWrapper.BakinHook.fontSizeOff = int.Parse(message.args[0]);
                    ret = new WsTaskRet(message.id, "0");
                }

                // Has the same effect as clearOldTrsCache.
                if (message.cmd == "trsCacheGC")
                {
                    clearOldTrsCache();
                    ret = new WsTaskRet(message.id, "0");
                }

                if (message.cmd == "setGameDataVal")
                {
                    // The set and get commands for data, gameSettings, HookGameMain.instance,
                    // mapScene and the camera manager all go through BakinClass.setValue. Each
                    // passes a target object, a member path from args[0] and a value, and the
                    // result is serialized as JSON.
                    var list = BakinClass.setValue(data, message.args[0], message.args[1]);
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                if (message.cmd == "getGameDataVal")
                {
                    // The get variants pass the literal "getValueh" in place of a value, which is
                    // how they share BakinClass.setValue with the set commands.
                    var list = BakinClass.setValue(data, message.args[0], "getValueh");
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                if (message.cmd == "setGameSettingsVal")
                {
                    var list = BakinClass.setValue(gameSettings, message.args[0], message.args[1]);
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                if (message.cmd == "getGameSettingsVal")
                {
                    var list = BakinClass.setValue(gameSettings, message.args[0], "getValueh");
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                if (message.cmd == "setGameMainVal")
                {
                    var list = BakinClass.setValue(HookGameMain.instance, message.args[0], message.args[1]);
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                if (message.cmd == "getGameMainVal")
                {
                    var list = BakinClass.setValue(HookGameMain.instance, message.args[0], "getValueh");
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                if (message.cmd == "setMapSceneVal")
                {
                    var list = BakinClass.setValue(mapScene, message.args[0], message.args[1]);
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                if (message.cmd == "getMapSceneVal")
                {
                    var list = BakinClass.setValue(mapScene, message.args[0], "getValueh");
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                if (message.cmd == "getCameraManagerVal")
                {
                    // The camera commands target camManager on HookGameMain.instance instead of
                    // the game-main object itself.
                    var list = BakinClass.setValue(HookGameMain.instance.camManager, message.args[0], "getValueh");
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                if (message.cmd == "setCameraManagerVal")
                {
                    var list = BakinClass.setValue(HookGameMain.instance.camManager, message.args[0], message.args[1]);
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                // Starts a build thread and answers at once. "0" means allListDump is not ready
                // yet and "1" that it is, so the companion asks again until it gets "1". Repeat
                // requests during a build start threads that return immediately through
                // prepareFullList's guard.
                if (message.cmd == "getFullList")
                {
                    new Thread(prepareFullList).Start();
                    ret = new WsTaskRet(message.id, allListDump == null ? "0" : "1");
                }

                // Both path arguments go straight to BakinClass.getFileList; with fewer than two
                // arguments the index throws into the catch.
                if (message.cmd == "getFileList")
                {
                    ret = new WsTaskRet(message.id, JSON.ToJSON(BakinClass.getFileList(message.args[0], message.args[1])));
                }

                if (message.cmd == "getDirectoriesList")
                {
                    ret = new WsTaskRet(message.id, JSON.ToJSON(BakinClass.getDirectoriesList(message.args[0], message.args[1])));
                }

                if (message.cmd == "fixFontDefault")
                {
                    BakinClass.fixFontDefault();
                    ret = new WsTaskRet(message.id, "0");
                }

                if (message.cmd == "getItems")
                {
                    var r = getItems();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getItemsDefinition")
                {
                    var r = getItemsDefinition();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getItemsAmount")
                {
                    var r = getItemsAmount();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getItemsWithAmount")
                {
                    var r = getItemsWithAmount();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getMaps")
                {
                    var r = getMaps();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getMapBasicList")
                {
                    var r = getMapBasicList();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getMapInfo")
                {
                    // Guid.Parse throws on a malformed id, which ends in the catch's error reply.
                    var r = getMapInfo(Guid.Parse(message.args[0]));
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getMapInfos")
                {
                    var r = getMapInfos();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getMoney")
                {
                    // getMoney and getSpeed each serialize a single value. getSpeed reads the
                    // static HookGameMain.gameSpeed directly.
                    ret = new WsTaskRet(message.id, JSON.ToJSON(BakinClass.getMoney()));
                }

                if (message.cmd == "getSpeed")
                {
                    ret = new WsTaskRet(message.id, JSON.ToJSON(HookGameMain.gameSpeed));
                }

                if (message.cmd == "getSkillsRom")
                {
                    var r = BakinClass.getSkillsRom();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getHerosRom")
                {
                    var r = BakinClass.getHerosRom();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getCurrentWalkAbleMap")
                {
                    var r = BakinClass.getCurrentWalkAbleMap();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                if (message.cmd == "getMapEvPos")
                {
                    var r = BakinClass.getMapEvPos();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(r));
                }

                // The switch and variable commands from here on check argument counts first. A
                // short argument list gets an error reply flagged true instead of an exception.
                if (message.cmd == "getSwitch")
                {
                    if (message.args != null && message.args.Length >= 1)
                    {
                        bool switchValue = BakinClass.data.system.GetSwitch(message.args[0]);
                        ret = new WsTaskRet(message.id, JSON.ToJSON(switchValue));
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name", true);
                    }
                }

                if (message.cmd == "setSwitch")
                {
                    if (message.args != null && message.args.Length >= 2)
                    {
                        // Only the text true, in any letter case, turns the switch on. Every other
                        // value, including "1", turns it off.
                        BakinClass.data.system.SetSwitch(message.args[0], message.args[1].ToLower() == "true");
                        ret = new WsTaskRet(message.id, "0");
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name and value", true);
                    }
                }

                if (message.cmd == "getVariable")
                {
                    if (message.args != null && message.args.Length >= 1)
                    {
                        double variableValue = BakinClass.data.system.GetVariable(message.args[0]);
                        ret = new WsTaskRet(message.id, JSON.ToJSON(variableValue));
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name", true);
                    }
                }

                if (message.cmd == "setVariable")
                {
                    if (message.args != null && message.args.Length >= 2)
                    {
                        // double.TryParse uses the current culture, so the decimal separator in
                        // args[1] must match it. A failed parse gives an error reply and leaves
                        // the variable unchanged.
                        if (double.TryParse(message.args[1], out double value))
                        {
                            BakinClass.data.system.SetVariable(message.args[0], value);
                            ret = new WsTaskRet(message.id, "0");
                        }
                        else
                        {
                            ret = new WsTaskRet(message.id, "Invalid number format", true);
                        }
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name and value", true);
                    }
                }

                if (message.cmd == "getStrVariable")
                {
                    if (message.args != null && message.args.Length >= 1)
                    {
                        string strValue = BakinClass.data.system.GetStrVariable(message.args[0], Guid.Empty, false);
                        // ToJSON encodes the string, so it reaches the companion as a quoted JSON
                        // string rather than bare text.
                        ret = new WsTaskRet(message.id, JSON.ToJSON(strValue));
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name", true);
                    }
                }

                if (message.cmd == "setStrVariable")
                {
                    if (message.args != null && message.args.Length >= 2)
                    {
                        // args[1] is passed as text without parsing, which selects the string
                        // overload of SetVariable.
                        BakinClass.data.system.SetVariable(message.args[0], message.args[1], Guid.Empty, false);
                        ret = new WsTaskRet(message.id, "0");
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name and value", true);
                    }
                }

                if (message.cmd == "getVariableArray")
                {
                    if (message.args != null && message.args.Length >= 2)
                    {
                        // The index is parsed with int.Parse before any lookup. A non-integer
                        // index therefore throws into the catch rather than producing the message
                        // in the else branch.
                        int index = int.Parse(message.args[1]);
                        double arrayValue = BakinClass.data.system.GetFromArray(message.args[0], index);
                        ret = new WsTaskRet(message.id, JSON.ToJSON(arrayValue));
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires array name and index", true);
                    }
                }

                if (message.cmd == "setVariableArray")
                {
                    if (message.args != null && message.args.Length >= 3)
                    {
                        int index = int.Parse(message.args[1]);
                        if (double.TryParse(message.args[2], out double value))
                        {
                            BakinClass.data.system.SetToArray(message.args[0], index, value);
                            ret = new WsTaskRet(message.id, "0");
                        }
                        else
                        {
                            ret = new WsTaskRet(message.id, "Invalid number format", true);
                        }
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires array name, index and value", true);
                    }
                }

                if (message.cmd == "getStrVariableArray")
                {
                    if (message.args != null && message.args.Length >= 2)
                    {
                        int index = int.Parse(message.args[1]);
                        string strArrayValue = BakinClass.data.system.GetStrFromArray(message.args[0], index);
                        ret = new WsTaskRet(message.id, JSON.ToJSON(strArrayValue));
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires array name and index", true);
                    }
                }

                if (message.cmd == "setStrVariableArray")
                {
                    if (message.args != null && message.args.Length >= 3)
                    {
                        int index = int.Parse(message.args[1]);
                        // args[2] is stored as text, which selects the string overload of
                        // SetToArray.
                        BakinClass.data.system.SetToArray(message.args[0], index, message.args[2]);
                        ret = new WsTaskRet(message.id, "0");
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires array name, index and value", true);
                    }
                }

                // Each variable is emitted as a number when its type is NUMBER and as a string
                // otherwise, so the resulting JSON object mixes both kinds of value.
                if (message.cmd == "getAllVariables")
                {
                    var result = new System.Collections.Generic.Dictionary<string, object>();
                    foreach (var variable in BakinClass.data.system.Variables)
                    {
                        if (variable.Value.getType() == Yukar.Common.GameData.VariableType.NUMBER)
                        {
                            result[variable.Key] = variable.Value.getDouble();
                        }
                        else
                        {
                            result[variable.Key] = variable.Value.getString();
                        }
                    }
                    ret = new WsTaskRet(message.id, JSON.ToJSON(result));
                }

                if (message.cmd == "getAllVariableArrays")
                {
                    // Arrays become nested objects mapping array name to index to value, with the
                    // same NUMBER-or-string rule for each entry. Only indexes present in values
                    // are emitted.
                    var result = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<int, object>>();
                    foreach (var array in BakinClass.data.system.VariableArrays)
                    {
                        var arrayValues = new System.Collections.Generic.Dictionary<int, object>();
                        foreach (var kvp in array.Value.values)
                        {
                            if (kvp.Value.getType() == Yukar.Common.GameData.VariableType.NUMBER)
                            {
                                arrayValues[kvp.Key] = kvp.Value.getDouble();
                            }
                            else
                            {
                                arrayValues[kvp.Key] = kvp.Value.getString();
                            }
                        }
                        result[array.Key] = arrayValues;
                    }
                    ret = new WsTaskRet(message.id, JSON.ToJSON(result));
                }

                if (message.cmd == "getLocalVariable")
                {
                    if (message.args != null && message.args.Length >= 2)
                    {
                        // new Guid throws on a malformed GUID, which ends in the catch. Here
                        // args[0] is the event and args[1] the variable name, unlike the global
                        // commands.
                        Guid targetEvent = new Guid(message.args[0]);
                        double value = BakinClass.data.system.GetVariable(message.args[1], targetEvent, false);
                        ret = new WsTaskRet(message.id, JSON.ToJSON(value));
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires event GUID and variable name", true);
                    }
                }

                if (message.cmd == "setLocalVariable")
                {
                    if (message.args != null && message.args.Length >= 3)
                    {
                        Guid targetEvent = new Guid(message.args[0]);
                        if (double.TryParse(message.args[2], out double value))
                        {
                            BakinClass.data.system.SetVariable(message.args[1], value, targetEvent, false);
                            ret = new WsTaskRet(message.id, "0");
                        }
                        else
                        {
                            ret = new WsTaskRet(message.id, "Invalid number format", true);
                        }
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires event GUID, variable name and value", true);
                    }
                }

                if (message.cmd == "getHeroesRuntimeData")
                {
                    var list = BakinClass.getHeroesRuntimeData();
                    ret = new WsTaskRet(message.id, JSON.ToJSON(list));
                }

                if (message.cmd == "getVariablesDefinition")
                {
                    // An empty type is passed on when no argument is given.
                    string type = "";
                    if (message.args != null && message.args.Length >= 1)
                    {
                        type = message.args[0];
                    }
                    var definitions = BakinClass.getVariablesDefinition(type);
                    ret = new WsTaskRet(message.id, JSON.ToJSON(definitions));
                }

                if (message.cmd == "getVariablesData")
                {
                    string type = "";
                    if (message.args != null && message.args.Length >= 1)
                    {
                        type = message.args[0];
                    }
                    var data = BakinClass.getVariablesData(type);
                    ret = new WsTaskRet(message.id, JSON.ToJSON(data));
                }

                if (message.cmd == "setSwitchValue")
                {
                    if (message.args != null && message.args.Length >= 2)
                    {
                        string name = message.args[0];
                        // Accepts true in any letter case, or exactly "1", as on. For example
                        // "TRUE" and "1" give true, while "yes" gives false. The optional third
                        // argument is the group name, and it is empty when absent.
                        bool value = message.args[1].ToLower() == "true" || message.args[1] == "1";
                        string groupName = message.args.Length >= 3 ? message.args[2] : "";
                        bool success = BakinClass.setSwitchValue(name, value, groupName);
                        // A false result from BakinClass is sent as an error reply carrying the
                        // failure message; success replies "0".
                        ret = new WsTaskRet(message.id, success ? "0" : "Failed to set switch value", !success);
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name and boolean value", true);
                    }
                }

                if (message.cmd == "setVariableValue")
                {
                    if (message.args != null && message.args.Length >= 2)
                    {
                        string name = message.args[0];
                        if (double.TryParse(message.args[1], out double value))
                        {
                            string groupName = message.args.Length >= 3 ? message.args[2] : "";
                            bool success = BakinClass.setVariableValue(name, value, groupName);
                            ret = new WsTaskRet(message.id, success ? "0" : "Failed to set variable value", !success);
                        }
                        else
                        {
                            ret = new WsTaskRet(message.id, "Invalid number format", true);
                        }
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name and numeric value", true);
                    }
                }

                if (message.cmd == "setStrVariableValue")
                {
                    if (message.args != null && message.args.Length >= 2)
                    {
                        string name = message.args[0];
                        string value = message.args[1];
                        string groupName = message.args.Length >= 3 ? message.args[2] : "";
                        bool success = BakinClass.setStrVariableValue(name, value, groupName);
                        ret = new WsTaskRet(message.id, success ? "0" : "Failed to set string variable value", !success);
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name and string value", true);
                    }
                }

                if (message.cmd == "getSwitchValue")
                {
                    if (message.args != null && message.args.Length >= 1)
                    {
                        string name = message.args[0];
                        // For the getters the optional group name is the second argument, since
                        // they take no value.
                        string groupName = message.args.Length >= 2 ? message.args[1] : "";
                        bool value = BakinClass.getSwitchValue(name, groupName);
                        ret = new WsTaskRet(message.id, JSON.ToJSON(value));
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name", true);
                    }
                }

                if (message.cmd == "getVariableValue")
                {
                    if (message.args != null && message.args.Length >= 1)
                    {
                        string name = message.args[0];
                        string groupName = message.args.Length >= 2 ? message.args[1] : "";
                        double value = BakinClass.getVariableValue(name, groupName);
                        ret = new WsTaskRet(message.id, JSON.ToJSON(value));
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name", true);
                    }
                }

                if (message.cmd == "getStrVariableValue")
                {
                    if (message.args != null && message.args.Length >= 1)
                    {
                        string name = message.args[0];
                        string groupName = message.args.Length >= 2 ? message.args[1] : "";
                        string value = BakinClass.getStrVariableValue(name, groupName);
                        ret = new WsTaskRet(message.id, JSON.ToJSON(value));
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires variable name", true);
                    }
                }

                if (message.cmd == "getVariableArrayValue")
                {
                    if (message.args != null && message.args.Length >= 2)
                    {
                        string name = message.args[0];
                        // This block uses TryParse, so a bad index gives an error reply instead of
                        // an exception.
                        if (int.TryParse(message.args[1], out int index))
                        {
                            double value = BakinClass.getVariableArrayValue(name, index);
                            ret = new WsTaskRet(message.id, JSON.ToJSON(value));
                        }
                        else
                        {
                            ret = new WsTaskRet(message.id, "Invalid index format", true);
                        }
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires array name and index", true);
                    }
                }

                if (message.cmd == "setVariableArrayValue")
                {
                    if (message.args != null && message.args.Length >= 3)
                    {
                        string name = message.args[0];
                        // Both the index and the value must parse. If either fails, a single
                        // message covers both cases.
                        if (int.TryParse(message.args[1], out int index) && double.TryParse(message.args[2], out double value))
                        {
                            bool success = BakinClass.setVariableArrayValue(name, index, value);
                            ret = new WsTaskRet(message.id, success ? "0" : "Failed to set array value", !success);
                        }
                        else
                        {
                            ret = new WsTaskRet(message.id, "Invalid number format", true);
                        }
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires array name, index and value", true);
                    }
                }

                if (message.cmd == "getVariableArrayAllValues")
                {
                    if (message.args != null && message.args.Length >= 1)
                    {
                        string name = message.args[0];
                        var values = BakinClass.getVariableArrayAllValues(name);
                        ret = new WsTaskRet(message.id, JSON.ToJSON(values));
                    }
                    else
                    {
                        ret = new WsTaskRet(message.id, "Invalid arguments: requires array name", true);
                    }
                }

                if (message.cmd == "allString")
                {
                    ret = new WsTaskRet(message.id, JSON.ToJSON(BakinPlayerWrapper.BakinHook.allString));
                }

                // No block matched, so the command name is unknown, and the reply is flagged as an
                // error.
                if (ret == null)
                {
                    ret = new WsTaskRet(message.id, "No Such Cmd", true);
                }

                // Normal replies go through TalteViaBinaryReply. The exception path below sends plain
                // JSON text with SendAsync instead.
                TalteViaBinaryReply.SendReply(ws, ret);
            }
            catch (Exception e)
            {
                // The reply carries the exception message and stack trace, flagged as an error, so
                // the companion can show why a command failed, including argument parse errors.
                ret = new WsTaskRet(message.id, "Err: " + e.Message + "\n" + e.StackTrace, true);
                ws.SendAsync(JSON.ToJSON(ret));
            }
        }

        /// <summary>
        /// Builds the full list until one build succeeds. Later calls return at once while a build
        /// is running or after allListDump is set; a failed build clears both, so a later call tries again.
        /// </summary>
        public void prepareFullList()
        {
            lock (this)
            {
                if (allListDumpInProgress)
                {
                    return;
                }
                if (allListDump != null)
                {
                    return;
                }
                allListDumpInProgress = true;
            }

            try
            {
                // getFullList runs outside the lock, so other callers are not held while it
                // builds; they see allListDumpInProgress and return.
                allListDump = JSON.ToJSON(BakinClass.getFullList());
                // The dump is also written to allListDump.json in gamePlayerDir. If that write
                // fails, the catch nulls allListDump even though the JSON was built, so the next
                // getFullList request rebuilds it.
                File.WriteAllText(gamePlayerDir+ @"\allListDump.json", allListDump);
            }
            catch (Exception ex)
            {
                allListDump = null;
                LogTransport("getFullList failed: " + ex);
            }
            finally
            {
                // Cleared in finally so an exception cannot leave the flag stuck at true, which
                // would block every later build.
                allListDumpInProgress = false;
            }
        }

        // Send a task to the connected client and return its result
        string sendTask(string cmd, string[] args, int millisecondsTimeout = 0)
        {
            // The timeout is forwarded unchanged; it is 0 when the caller gives none.
            return TalteViaRpcDispatcher.SendTask(rpcState, ws, ref taskId, cmd, args, millisecondsTimeout);
        }

        /// <summary>
        /// Returns text itself on every path that does not produce a translation: translation off,
        /// null or empty input, input shorter than two characters after trimming, a null reply, or
        /// any exception. Otherwise the reply is padded, cached under the original text and
        /// returned.
        /// </summary>
        public string trs(string text, int timeout = 2000)
        {
            try
            {
                if (!BakinPlayerWrapper.TranslateHook.enableTranslate)
                {
                    return text;
                }

                if (String.IsNullOrEmpty(text))
                {
                    return text;
                }
                // For example, " a " trims to "a", whose length is 1, so it is returned
                // untranslated without any request.
                if (text.Trim().Length < 2)
                {
                    return text;
                }

                // Check cache first
                var cachedStr = trsCache.Get(text);
                if (cachedStr != null)
                {
                    return cachedStr;
                }

                // Sends the trs command to the companion with the given timeout, which is 2000 ms
                // unless the caller passes another.
                var retStr = sendTask("trs", new string[] { text }, timeout);
                if (retStr == null)
                {
                    return text;
                }

                // Pad to at least the original length
                if (retStr.Length < text.Length)
                {
                    // Example: text "Hello" (5 characters) with reply "Hi" becomes "Hi" followed
                    // by three spaces. Longer replies are kept as they are.
                    retStr = retStr.PadRight(text.Length, ' ');
                }

                // Cache the translation
                if (retStr.Length > 0)
                {
                    // The padded form is what is cached, so a later cache hit returns the same
                    // string as this call.
                    trsCache.Put(text, retStr);
                }
                return retStr;

            }
            catch (Exception)
            {
            }
            // Reached only when an exception was swallowed, so a translation failure never
            // propagates to the caller.
            return text;
        }


        /// <summary>
        /// Empties trsCache; the clearOldTrsCache and trsCacheGC commands call this.
        /// </summary>
        public void clearOldTrsCache()
        {
            trsCache.Clear();
        }

        /// <summary>
        /// Resolves assemblies from byte arrays stored as resources in the executing assembly. The
        /// requested name is reduced to its simple name with dots turned into underscores, used as
        /// a resource key, and loaded with Assembly.Load. Any miss or exception returns null so
        /// other resolvers can try.
        /// </summary>
        internal static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                // Example: "Foo.Bar, Culture=neutral" becomes "Foo.Bar", the text before the first
                // comma, while a bare "Foo.Bar.dll" loses its ".dll" instead. Either way, the next
                // step gives the key "Foo_Bar".
                string assemblyName = args.Name.Contains(",") ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");

                // Replace dots with underscores for resource key
                assemblyName = assemblyName.Replace(".", "_");

                // Skip _resources references (resource files handled separately)
                if (assemblyName.EndsWith("_resources"))
                {
                    return null;
                }

                var rm = new System.Resources.ResourceManager("ralteZa.Properties.Resources", System.Reflection.Assembly.GetExecutingAssembly());
                if (rm == null) return null;

                // GetObject returns null for an unknown key. A resource that is not a byte array
                // makes the cast throw, and the catch turns that into null as well.
                var dllData = (byte[])rm.GetObject(assemblyName);
                if (dllData == null) return null;

                return System.Reflection.Assembly.Load(dllData);
            }
            catch (Exception)
            {
                // Don't throw, just return null to allow fallback to other resolution methods
                return null;
            }
        }

        /// <summary>
        /// Replaces instance with a new object and runs its init. Each call creates a fresh
        /// instance whose thread field is null, so each one starts its own startup thread.
        /// </summary>
        public static void Init()
        {
            instance = new Taltevia();
            instance.init();
        }
    }
}
