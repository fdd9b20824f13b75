// Stand-in for SuperSocket.WebSocket's server and session, handing the work on to WebSocketSharp.
using System;
using System.IO;
using System.Net;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace SuperSocket.WebSocket
{
    public class WebSocketSession
    {
        private readonly Action<string> send;

        internal WebSocketSession(string sessionID, Action<string> send)
        {
            SessionID = sessionID;
            this.send = send;
        }

        public string SessionID { get; }

        /// <summary>Sends one text frame.</summary>
        public void Send(string message)
        {
            send(message);
        }
    }

    public class WebSocketServer
    {
        private WebSocketSharp.Server.WebSocketServer server;

        public event SessionHandler<WebSocketSession> NewSessionConnected;
        public event SessionHandler<WebSocketSession, string> NewMessageReceived;
        public event SessionHandler<WebSocketSession, CloseReason> SessionClosed;

        /// <summary>
        /// Always returns true: a bad address, certificate file or protocol name throws here
        /// instead, whereas SuperSocket's Setup returns false. Mode, Name, MaxConnectionNumber and
        /// MaxRequestLength are ignored.
        /// </summary>
        public bool Setup(RootConfig rootConfig, ServerConfig config)
        {
            bool secure = config.Certificate != null;
            server = new WebSocketSharp.Server.WebSocketServer(IPAddress.Parse(config.Ip), config.Port, secure);
            if (secure)
            {
                // A relative certificate path is taken from the program's own folder.
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, config.Certificate.FilePath);
                server.SslConfiguration.ServerCertificate = new X509Certificate2(path, config.Certificate.Password);
                server.SslConfiguration.EnabledSslProtocols = (SslProtocols)Enum.Parse(typeof(SslProtocols), config.Security);
            }
            server.AddWebSocketService<Connection>("/", connection => connection.Server = this);
            return true;
        }

        public bool Start()
        {
            server.Start();
            return server.IsListening;
        }

        public void Stop()
        {
            if (server.IsListening)
            {
                server.Stop();
            }
        }

        private class Connection : WebSocketBehavior
        {
            internal WebSocketServer Server;
            private WebSocketSession session;

            protected override void OnOpen()
            {
                session = new WebSocketSession(ID, Send);
                Server.NewSessionConnected?.Invoke(session);
            }

            protected override void OnMessage(MessageEventArgs e)
            {
                if (e.IsText)
                {
                    Server.NewMessageReceived?.Invoke(session, e.Data);
                }
            }

            protected override void OnClose(CloseEventArgs e)
            {
                // Only two reasons are given, chosen by whether the server still listens;
                // SuperSocket reports others too.
                Server.SessionClosed?.Invoke(session, Server.server.IsListening ? CloseReason.ClientClosing : CloseReason.ServerShutdown);
            }
        }
    }
}
