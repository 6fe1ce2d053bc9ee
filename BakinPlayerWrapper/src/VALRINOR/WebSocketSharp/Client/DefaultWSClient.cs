/*
 * Sends request objects over a WebSocket as JSON and blocks the caller until the matching reply
 * arrives or 3 seconds pass. Only one request is tracked at a time. DoExecute fills the shared
 * requestTask slot with a fresh id and polls it, while socket_OnMessage parses each incoming
 * package, matches its RequestId against the slot, converts the body to the type named by the
 * request's generic interface and stores it there, with both sides locking the slot object. The
 * URL constructor builds and connects its own socket and handles close events, the callback
 * constructor attaches a WebSocketAutoReConnector to a given socket, and the third only listens
 * for messages.
 */
using fastJSON;
using System;
using System.Threading;
using VALRINOR.WebSocketSharp;
using System.Dynamic;

namespace VALRINOR.WebSocketSharp.Client
{
    public class DefaultWSClient
    {
        /// <summary>
        /// A request package plus the reply slot that socket_OnMessage fills and DoExecute reads.
        /// </summary>
        public class WaittingInfo : WebsocketRequestPackage
        {
            public WebsocketResponsePackage ResponsePackage;
        }
        private WebSocketAutoReConnector reConnector;
        private Int32 connectorMaxReTryTime = 10;
        private TimeSpan connectorMaxReTryTimeSpan = new TimeSpan(0, 0, 0, 0, 321);

        /// <summary>
        /// Set only after a synchronous connect finds the socket open, and cleared on close.
        /// </summary>
        private bool initSuccess = false;
        public Action<DefaultWSClient> OnReady;

        public delegate void OnLostConnectEvnetHandler(DefaultWSClient sender);
        public delegate void OnReadyEventHandler(DefaultWSClient sender);
        public event OnLostConnectEvnetHandler OnLostConnect;
        /// <summary>
        /// 主动new websocket client
        /// </summary>
        public DefaultWSClient(string url, string path, bool syncInit, OnLostConnectEvnetHandler onClose, Action<DefaultWSClient> onOpen)
        {
            // A null url throws NotImplementedException. Otherwise exactly one slash joins url and
            // path: url "a/" with path "/b" gives "a/b", and a null path gives "a/".
            if (url != null)
            {
                url = url.TrimEnd('/');
                if (path != null)
                {
                    path = path.TrimStart('/');
                }
            }
            else
            {
                throw new NotImplementedException($"输入的url参数不正确");
            }
            string fullUrl = $"{url}/{path}";
            socket = new WebSocket(fullUrl);
            socket.OnOpen += socket_OnOpen;
            socket.OnClose += socket_OnClose;
            // OnLostConnect is raised only from socket_OnClose, which only this constructor
            // subscribes. Clients built by the other constructors never raise it.
            this.OnLostConnect += onClose;
            OnReady = onOpen;
            this.reConnector = new WebSocketAutoReConnector(ref socket, connectorMaxReTryTime, connectorMaxReTryTimeSpan);
            reConnector.OnConnected += this.reConnector_OnConnected;
            socket.OnMessage += socket_OnMessage;
            socket.Connect(true);
            // With syncInit, the constructor blocks for up to 5 seconds and calls OnReady itself
            // if the socket opened. Otherwise the reconnector is started, and OnReady comes from
            // reconnector_OnConnected.
            if (syncInit)
            {
                waitConnect();
                if (socket.ReadyState == WebSocketState.Open)
                {
                    initSuccess = true;
                    if (OnReady != null)
                    {
                        OnReady(this);
                    }
                }
            }
            else
            {
                reConnector.Start(false);
            }
        }

        private void reConnector_OnConnected(WebSocket socket)
        {
            if (OnReady != null)
            {
                OnReady(this);
            }
        }

        private void socket_OnClose(object sender, CloseEventArgs e)
        {
            if (this.OnLostConnect != null)
            {
                OnLostConnect(this);
            }
            initSuccess = false;
            // A fresh slot discards any request in flight. A DoExecute loop still polling this
            // field then finds no reply and times out.
            requestTask = new WaittingInfo();
        }

        private void socket_OnOpen(object sender, EventArgs e)
        {
        }

        public DefaultWSClient(ref WebSocket socket, System.Action<DefaultWSClient> onReady, bool syncInit = false)
        {
            Console.WriteLine($"DefaultWSClient初始化");
            // Unlike the URL constructor, this one connects the socket only when syncInit is set,
            // and it does not subscribe to OnClose.
            this.reConnector = new WebSocketAutoReConnector(ref socket, connectorMaxReTryTime, connectorMaxReTryTimeSpan);
            reConnector.OnConnected += this.reConnector_OnConnected;
            socket.OnMessage += this.socket_OnMessage;
            this.socket = socket;
            OnReady = onReady;
            if (syncInit)
            {
                socket.Connect(true);
                waitConnect();
                if (this.socket.ReadyState == WebSocketState.Open)
                {
                    initSuccess = true;
                    if (OnReady != null)
                    {
                        OnReady(this);
                    }
                }
            }
            else
            {
                reConnector.Start(false);
            }
        }

        /// <summary>
        /// Only hooks message handling. It does not connect the socket, create a reconnector or
        /// subscribe to close events.
        /// </summary>
        public DefaultWSClient(ref WebSocket serviceSocket)
        {
            this.socket = serviceSocket;
            this.socket.OnMessage += this.socket_OnMessage;
        }

        private void waitConnect()
        {
            var start = DateTime.Now;
            // Polls about every millisecond for up to 5 seconds and returns either way. Callers
            // check ReadyState afterwards.
            while ((DateTime.Now - start).TotalMilliseconds < 5000)
            {
                Thread.Sleep(1);
                if (socket.ReadyState == WebSocketState.Open)
                {
                    break;
                }
            }
        }
        protected WebSocket socket;
        /// <summary>
        /// Shared settings for serializing outgoing packages and for re-mapping reply bodies. Null
        /// values are not written.
        /// </summary>
        protected JSONParameters jpr = new JSONParameters()
        {
            UseExtensions = false,
            SerializeNullValues = false,
            EnableAnonymousTypes = false,
            UsingGlobalTypes = false,
            UseUTCDateTime = false
        };
        /// <summary>
        /// The single in-flight request slot. It is replaced after each answered call and on close,
        /// and set to null by Dispose.
        /// </summary>
        protected WaittingInfo requestTask = new WaittingInfo();
        private void socket_OnMessage(object sender, MessageEventArgs e)
        {
            var data = e.Data;
            if (data != null && data.Length > 0)
            {
                WebsocketResponsePackage p = null;
                try
                {
                    // A malformed message is logged and leaves p null, so it is dropped.
                    p = JSON.ToObject<WebsocketResponsePackage>(data);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }

                // Replies without a RequestId, or for a request other than the one waiting in the
                // slot (a reply that came after its request timed out), are ignored.
                if (p != null && !string.IsNullOrEmpty(p.RequestId))
                {
                    if (requestTask != null && requestTask.RequestId == p.RequestId)
                    {
                        var body = requestTask.Body;
                        // Body is the request object DoExecute stored. Without it, the reply type
                        // cannot be found.
                        if (body == null)
                        {
                            Console.ForegroundColor = ConsoleColor.Red;
                            Console.WriteLine($"在DefaultWsClient发现RequestTask的Body是空的,请求队列中有这个请求,但是在请求被加入到队列中的时候可能请求载体就是空的");
                            Console.ResetColor();
                            return;
                        }

                        var tp = body.GetType();
                        var inters = tp.GetInterfaces();
                        Type pt = null;
                        // The reply type comes from the request's own type. It must implement
                        // exactly one interface, generic with one type argument, and that argument
                        // is the target. Any other shape stores nothing, and the waiting call
                        // times out.
                        if (inters != null && inters.Length == 1 && inters[0].IsGenericType)
                        {
                            var genericType = inters[0].GetGenericArguments();
                            if (genericType != null && genericType.Length == 1)
                            {
                                pt = genericType[0];
                            }
                        }
                        if (pt != null)
                        {
                            // p.Body was parsed without a target type, so it is written back to
                            // JSON and parsed again as the target type.
                            object anoy = JSON.ToObject(JSON.ToJSON(p.Body, jpr), pt, jpr);
                            p.Body = anoy;
                            // The same object DoExecute locks before taking the reply.
                            lock (requestTask)
                            {
                                requestTask.ResponsePackage = p;
                            }
                        }
                    }
                }
            }
        }
        public virtual T Execute<T>(BaseWSRequest<T> request) where T : WebSocketResponse
        {
            return DoExecute(request, null, DateTime.Now);
        }
        public virtual T Execute<T>(BaseWSRequest<T> request, string session) where T : WebSocketResponse
        {
            return DoExecute(request, session, DateTime.Now);
        }
        private T DoExecute<T>(BaseWSRequest<T> request, string session, DateTime timestamp) where T : WebSocketResponse
        {
            // A socket that is not open throws NotImplementedException instead of returning an
            // error response.
            if (socket.ReadyState != WebSocketState.Open)
            {
                string err = "DefaultWSClient中 websocket未连接到服务器无法执行服务...";
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(err);
                Console.ResetColor();
                throw new NotImplementedException(err);
            }

            // T needs a public parameterless constructor. This instance is what a timed-out call
            // returns, with ErrMsg set.
            T responseResult = Activator.CreateInstance<T>();
            // The "N" format gives 32 hex digits without hyphens.
            var req_id = Guid.NewGuid().ToString("N");

            // Each call reuses the single slot. The reply read below is the one the message
            // handler stored there for this call's request id.
            requestTask.ApiName = request.GetApiName();
            requestTask.RequestId = req_id;
            requestTask.Body = request;
            requestTask.Session = session;

            // The whole slot is serialized, so id, API name, session and body travel in one
            // package.
            string Request = JSON.ToJSON(requestTask, jpr);

            socket.SendAsync(Request, null);
            var start = DateTime.Now;
            var exec = false;
            // Spins without sleeping for up to 3 seconds. The unlocked test avoids taking the lock
            // on every pass, and the same test is repeated inside the lock before the reply is
            // taken.
            while ((DateTime.Now - start).TotalMilliseconds < 3000)
            {
                if (requestTask.ResponsePackage != null && requestTask.ResponsePackage.RequestId == req_id && requestTask.ResponsePackage.Body != null)
                {
                    lock (requestTask)
                    {
                        if (requestTask.ResponsePackage == null || requestTask.ResponsePackage.RequestId != req_id || requestTask.ResponsePackage.Body == null)
                        {
                            continue;
                        }
                        // The reply is copied and the slot replaced, so the next call starts from
                        // an empty slot. If the copy is not a T, the caller receives null.
                        var data = JSON.DeepCopy(requestTask.ResponsePackage.Body);
                        requestTask = new WaittingInfo();
                        responseResult = data as T;
                        exec = true;
                    }
                    break;
                }
            }
            if (!exec)
            {
                responseResult.ErrMsg = "请求超时,发送请求后未接收到返回值";
            }
            req_id = null; Request = null;
            return responseResult;
        }

        public void Dispose()
        {
            this.socket.OnMessage -= this.socket_OnMessage;
            this.requestTask = null;
            // The reconnector is null for clients built by the message-only constructor, hence the
            // null-conditional call.
            this.reConnector?.Dispose();
        }
    }
}
