/*
 * Starts the AppServer form only when no other instance is running, judged by a named mutex and by
 * whether the loopback server port can still be bound.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace QuavoNor {
    static class Program {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main() {
            string mutexName = "ObvimexEbClient";
            bool createdNew = false;
            Mutex mutex = new Mutex(false, mutexName);

            try {
                try {
                    // WaitOne(0) tests ownership without blocking. An abandoned mutex means the
                    // previous instance ended without releasing it, and ownership passes to this
                    // process.
                    createdNew = mutex.WaitOne(0, false);
                } catch (AbandonedMutexException) {
                    createdNew = true;
                    MessageBox.Show("前回正しく終了されませんでした。\r\n通常起動を行います。");
                }
                // Mono keeps a named mutex within one process, so a running instance is also known
                // by the server port being taken.
                bool portInUse = false;
                // The listener is started and stopped at once, so the port is free again before
                // AppServer starts.
                TcpListener probe = new TcpListener(IPAddress.Loopback, AppServer.s_port);
                try {
                    probe.Start();
                    probe.Stop();
                } catch (SocketException) {
                    portInUse = true;
                }
                if (createdNew == false || portInUse) {
                    System.Windows.Forms.MessageBox.Show("  既に実行中のクライアントプログラムが存在します。\r\n　　　  (" + mutexName + "(code:120999))");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new AppServer());
            }
            finally {
                // Only the owner may release the mutex, and the early return for a second instance
                // also passes through here.
                if (createdNew) {
                    mutex.ReleaseMutex();
                }
                mutex.Close();
            }
        }
    }
}
