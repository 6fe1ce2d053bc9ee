using System;
using System.Text;
using WebSocketSharp;

namespace BakinPlayerWrapper
{
    /// <summary>
    /// WebSocket client of the link to the translation companion. Text and binary frames both
    /// reach MessageReceived as text (binary frames are UTF-8).
    /// </summary>
    public class TalteViaClient
    {
        private readonly WebSocket socket;

        public event EventHandler<string> MessageReceived;
        public event EventHandler Connected;
        public event EventHandler<string> ErrorOccurred;
        public event EventHandler Closed;

        public TalteViaClient(string host, int port, string path)
        {
            socket = new WebSocket("ws://" + host + ":" + port + path);
            // The library's own log would print every failed retry to the game's console; errors
            // are reported through ErrorOccurred instead.
            socket.Log.Output = (data, file) => { };
            socket.OnOpen += (sender, e) => Connected?.Invoke(this, EventArgs.Empty);
            socket.OnMessage += (sender, e) =>
                MessageReceived?.Invoke(this, e.IsBinary ? Encoding.UTF8.GetString(e.RawData) : e.Data);
            socket.OnError += (sender, e) => ErrorOccurred?.Invoke(this, e.Message);
            socket.OnClose += (sender, e) => Closed?.Invoke(this, EventArgs.Empty);
        }

        public bool isConnected
        {
            get { return socket.ReadyState == WebSocketState.Open; }
        }

        /// <summary>
        /// Connects synchronously. A failed connect raises Closed and then throws, so the caller's
        /// catch can schedule a retry.
        /// </summary>
        public void Connect()
        {
            socket.Connect();
            if (!isConnected)
            {
                throw new InvalidOperationException("cannot connect to " + socket.Url);
            }
        }

        /// <summary>
        /// Sends a text frame without waiting. A link that is not open is reported through
        /// ErrorOccurred instead of throwing into the game thread.
        /// </summary>
        public void SendAsync(string text)
        {
            if (check())
            {
                socket.SendAsync(text, null);
            }
        }

        /// <summary>
        /// Sends a binary frame without waiting, like SendAsync(string).
        /// </summary>
        public void SendAsync(byte[] data)
        {
            if (check())
            {
                socket.SendAsync(data, null);
            }
        }

        private bool check()
        {
            if (isConnected)
            {
                return true;
            }
            ErrorOccurred?.Invoke(this, "send while not connected");
            return false;
        }
    }
}
