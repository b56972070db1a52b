// Stands in for SuperSocket.WebSocket (WebSocketServer, WebSocketSession): the members the
// briefcase service calls, handing on to WebSocketSharp-netstandard.
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SuperSocket.WebSocket
{
    /// <summary>One connected client.</summary>
    public class WebSocketSession
    {
        internal WebSocketSharp.WebSocket Socket;
        public string SessionID { get; internal set; }
        public IPEndPoint RemoteEndPoint { get; internal set; }
        public string Host { get; internal set; }
        public bool Connected { get { return Socket != null && Socket.ReadyState == WebSocketState.Open; } }
        public void Send(string message) { Socket.Send(message); }
        public void Send(byte[] data, int offset, int length)
        {
            byte[] buffer = new byte[length];
            Array.Copy(data, offset, buffer, 0, length);
            Socket.Send(buffer);
        }
        public void Close() { if (Socket != null) Socket.Close(); }
    }

    public delegate void SessionHandler(WebSocketSession session);
    public delegate void SessionHandler<T>(WebSocketSession session, T value);

    /// <summary>The server: raises an event per session opened/closed and per text or binary frame.</summary>
    public class WebSocketServer
    {
        private WebSocketSharp.Server.WebSocketServer _server;
        public event SessionHandler NewSessionConnected;
        public event SessionHandler SessionClosed;
        public event SessionHandler<string> NewMessageReceived;
        public event SessionHandler<byte[]> NewDataReceived;

        /// <summary>Listens on the port; with a certificate file (PFX) it is wss.</summary>
        public bool Setup(int port, string certificateFile = null, string certificatePassword = null)
        {
            _server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Any, port, certificateFile != null);
            if (certificateFile != null)
                _server.SslConfiguration.ServerCertificate = new X509Certificate2(certificateFile, certificatePassword);
            _server.AddWebSocketService<Endpoint>("/", () => new Endpoint { Owner = this });
            // Always returns true here, even though the constructor above may throw first.
            // SuperSocket's own Setup returns false when the server cannot be set up.
            return true;
        }

        public bool Start() { _server.Start(); return _server.IsListening; }
        public void Stop() { if (_server != null && _server.IsListening) _server.Stop(); }

        private class Endpoint : WebSocketBehavior
        {
            internal WebSocketServer Owner;
            private readonly WebSocketSession _session = new WebSocketSession();

            protected override void OnOpen()
            {
                _session.SessionID = ID;
                _session.Socket = Context.WebSocket;
                _session.RemoteEndPoint = Context.UserEndPoint;
                _session.Host = Context.Host;
                if (Owner.NewSessionConnected != null) Owner.NewSessionConnected(_session);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsBinary) { if (Owner.NewDataReceived != null) Owner.NewDataReceived(_session, e.RawData); }
                else if (Owner.NewMessageReceived != null) Owner.NewMessageReceived(_session, e.Data);
            }

            protected override void OnClose(CloseEventArgs e)
            {
                if (Owner.SessionClosed != null) Owner.SessionClosed(_session);
            }
        }
    }
}
