// Stand-in for SuperSocket.SocketBase: the configuration that AppServer fills in before Setup.
namespace SuperSocket.SocketBase
{
    /// <summary>
    /// No Udp, which SuperSocket's SocketMode also has.
    /// </summary>
    public enum SocketMode
    {
        Tcp,
    }

    public enum CloseReason
    {
        ServerShutdown,
        ClientClosing,
    }

    public delegate void SessionHandler<TAppSession>(TAppSession session);

    public delegate void SessionHandler<TAppSession, TParam>(TAppSession session, TParam value);
}

namespace SuperSocket.SocketBase.Config
{
    /// <summary>
    /// Empty, unlike SuperSocket's RootConfig, which holds settings.
    /// </summary>
    public class RootConfig
    {
    }

    public class CertificateConfig
    {
        public string FilePath { get; set; }
        public string Password { get; set; }
    }

    public class ServerConfig
    {
        public int Port { get; set; }
        public string Ip { get; set; }
        public int MaxConnectionNumber { get; set; }
        public SocketMode Mode { get; set; }
        public string Name { get; set; }
        public int MaxRequestLength { get; set; }
        /// <summary>The SslProtocols names, comma separated, as SslProtocols.ToString() gives them.</summary>
        public string Security { get; set; }
        public CertificateConfig Certificate { get; set; }
    }
}
