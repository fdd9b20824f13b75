/*
 * Hosts the program under test inside the test process and lets tests drive it. TheProgram runs
 * the assembly's entry point on a background STA thread and waits for the main form and the
 * listening port. Its helpers find controls by name and act on them through Invoke, or BeginInvoke
 * where a modal box may open. Page is the web page's side: a WebSocket client that starts the
 * program if needed, sends each CallData as JSON and queues every incoming message for Reply in
 * arrival order. Parallel tests are turned off for the assembly because all tests share the one
 * program, its port and AppServer's static state.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using WebSocketSharp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavoNor.Tests
{
    /// <summary>
    /// The program as its start joins it: Program.Main on a UI thread of its own, serving
    /// wss://127.0.0.1:55443. Every test shares that one program, as the page does.
    /// </summary>
    public static class TheProgram
    {
        /// <summary>
        /// Null until the first Start, then kept so Start can tell a live program from one that has
        /// exited.
        /// </summary>
        private static Thread ui;

        public static AppServer Window => AppServer.frm;

        public static void Start()
        {
            // Already running: tests reuse it.
            if (ui != null && ui.IsAlive)
            {
                return;
            }
            // A thread that has ended means an earlier run was exited, so static state is reset
            // before the next one.
            if (ui != null)
            {
                // A new start is a new process: the card and the session's data went with the last.
                AppServer.icCard = null;
                AppServer.clientData = new ClientData();
            }
            ui = RunMain();
            // Ready only when the form has a handle, so Invoke works on it, and the port is
            // already taken.
            Until(() => AppServer.frm != null && AppServer.frm.IsHandleCreated && Listening());
        }

        public static bool Running => ui != null && ui.IsAlive;

        /// <summary>Runs Program.Main on a new UI thread.</summary>
        public static Thread RunMain()
        {
            // Background so a program still running doesn't keep the test process alive; STA as
            // Windows Forms requires.
            Thread thread = new Thread(() => typeof(AppServer).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        /// <summary>Whether something listens on the port: it can't be bound then.</summary>
        public static bool Listening(int port = 55443)
        {
            // Binding the port ourselves: success means it was free, so the probe is stopped at
            // once and false returned.
            TcpListener probe = new TcpListener(IPAddress.Loopback, port);
            try
            {
                probe.Start();
                probe.Stop();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }

        /// <summary>Waits for the condition; one that throws while a window changes counts as false.</summary>
        public static void Until(Func<bool> condition, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!Try(condition))
            {
                // Fails the test once the time is up; otherwise checks again every 50 ms.
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        private static bool Try(Func<bool> condition)
        {
            try
            {
                return condition();
            }
            catch (InvalidOperationException)
            {
                // Covers cases such as the open-forms collection changing while it is enumerated
                // off the UI thread.
                return false;
            }
        }

        /// <summary>
        /// Runs on the main form's thread and waits for the result, which Invoke returns boxed.
        /// </summary>
        public static T OnUi<T>(Func<T> func) => (T)Window.Invoke(func);

        public static T WaitForForm<T>() where T : Form => (T)WaitForForm(f => f is T);

        public static Form WaitForForm(Func<Form, bool> match)
        {
            Form found = null;
            // Only visible forms with a handle count, so one still being built or already hidden
            // is not returned.
            Until(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => match(f) && f.IsHandleCreated && f.Visible)) != null);
            return found;
        }

        /// <summary>
        /// Searches nested controls as well, and throws when no control has the name.
        /// </summary>
        public static Control Find(Form form, string name) => form.Controls.Find(name, true)[0];

        /// <summary>
        /// Invoke waits until the text is set, so a following Click sees it.
        /// </summary>
        public static void SetText(Form form, string name, string text) => form.Invoke((Action)(() => Find(form, name).Text = text));

        /// <summary>Clicks without waiting, since the click may open a modal box.</summary>
        public static void Click(Form form, string name) => form.BeginInvoke((Action)((Button)Find(form, name)).PerformClick);

        /// <summary>
        /// Tray items are clicked on the main form's thread, also without waiting.
        /// </summary>
        public static void Click(ToolStripItem item) => Window.BeginInvoke((Action)item.PerformClick);

        public static ToolStripItem TrayItem(string text)
        {
            // The tray icon is a private field read by reflection. No item with the text gives
            // null, which shows the entry has been removed.
            NotifyIcon tray = (NotifyIcon)typeof(AppServer).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window);
            return tray.ContextMenuStrip.Items.Cast<ToolStripItem>().FirstOrDefault(i => i.Text == text);
        }

        /// <summary>Waits for a message box, closes it and gives its text.</summary>
        public static string CloseMessageBox()
        {
            Form box = WaitForForm(f => f.GetType().Name == "MessageBoxForm");
            // The text is read from the box's private msgbox_text field before it closes.
            string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
            box.BeginInvoke((Action)box.Close);
            // Waits for the close so the next WaitForForm can't find the same box.
            Until(() => box.IsDisposed || !box.Visible);
            return text;
        }

        public static string Log => OnUi(() => Find(Window, "txtMessage").Text);
    }

    /// <summary>
    /// The bidding page's side of the WebSocket: one CallData a message, one reply for each.
    /// </summary>
    public sealed class Page : IDisposable
    {
        private readonly WebSocket socket;
        /// <summary>
        /// Filled from the socket's message event and drained by Reply. Broadcasts no call asked
        /// for land here too, ahead of later replies.
        /// </summary>
        private readonly BlockingCollection<CallData> replies = new BlockingCollection<CallData>();

        public Page(int port = 55443)
        {
            TheProgram.Start();
            socket = new WebSocket("wss://127.0.0.1:" + port + "/");
            socket.Log.Output = (data, file) => { };
            // Accepts whatever certificate the local server presents, so the wss connection opens.
            socket.SslConfiguration.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            // Each message is parsed as CallData as it arrives.
            socket.OnMessage += (sender, e) => replies.Add(JsonConvert.DeserializeObject<CallData>(e.Data));
            socket.Connect();
            Assert.Equal(WebSocketState.Open, socket.ReadyState);
        }

        public static CallDataList Item(string key, string val = null, string exp = null) => new CallDataList { key = key, val = val, exp = exp };

        /// <summary>
        /// Message strings only, with an empty list.
        /// </summary>
        public CallData Call(string command, params string[] message) => Call(command, message, new CallDataList[0]);

        public CallData Call(string command, string[] message, params CallDataList[] list)
        {
            Send(command, message, list);
            return Reply();
        }

        public void Send(string command, string[] message, params CallDataList[] list)
        {
            // Status is always "call", and time is local time as yyyy/MM/dd HH:mm:ss.
            SendRaw(JsonConvert.SerializeObject(new CallData { command = command, message = message, list = list, status = "call", time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss") }));
        }

        public void SendRaw(string json) => socket.Send(json);

        public CallData Reply(int seconds = 60)
        {
            // Fails the test if nothing arrives in time; the default is 60 seconds.
            Assert.True(replies.TryTake(out CallData reply, seconds * 1000), "no reply");
            return reply;
        }

        /// <summary>
        /// Single: a reply with no code item, or with two, fails.
        /// </summary>
        public static string Code(CallData reply) => reply.list.Single(i => i.key == "code").val;

        public void Dispose() => socket.Close();
    }
}
