using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace QuavoNor
{
    /// <summary>
    /// サーバ証明書のインストール
    /// </summary>
    public static class InstallCertificate
    {
        /// <summary>
        /// Puts the server's certificate (selfserver.pfx beside the installed program) into the
        /// machine's trusted root store, so that the browser accepts the local wss server.
        /// </summary>
        public static void InstallRoot()
        {
            string path = Path.Combine(Path.GetDirectoryName(typeof(InstallCertificate).Assembly.Location), "selfserver.pfx");
            X509Certificate2 certificate = new X509Certificate2(path, AppServer.CERT_PASSWORD);
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                // Only the public certificate goes into the root store.
                store.Add(new X509Certificate2(certificate.RawData));
            }
            finally
            {
                store.Close();
            }
        }
    }
}
