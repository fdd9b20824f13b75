/*
 * A tray-resident WinForms window that hosts a local TLS WebSocket server and passes incoming JSON
 * requests to command objects. Startup builds the ServerConfig and the server once. Each received
 * message is deserialized into CallData and given to the IPeldavikCommand that ComConfig returns
 * for its command name. The first resulting CallData is then serialized back to the sending
 * session. Socket events are marshalled onto the UI thread through the static frm reference, which
 * also owns the session table and the log text box. The mode and level settings control the send
 * box, the tray console menu item and which log calls are written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.Windows.Forms;

using Newtonsoft.Json;

using SuperSocket.WebSocket;
using SuperSocket.SocketBase.Config;
using SuperSocket.SocketBase;
using CloseReason = SuperSocket.SocketBase.CloseReason;
using System.Security;
using System.Security.Cryptography;
using System.Net.Sockets;

using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Drawing;

namespace QuavoNor
{
    public partial class AppServer : Form
    {
        // 仮の証明書使用FLG
        public static bool t_mode = Properties.Settings.Default.t_mode;
        public static bool dummyCert = Properties.Settings.Default.useDummyCert;
        public static int s_port = Properties.Settings.Default.s_port;
        // サーバ証明書(cert)のパスワード
        public const string CERT_PASSWORD = "CERT_PASSWORD_PLACEHOLDER";
        /// <summary>
        /// Shared, process-wide state that commands such as BidInfoAdd add to across requests.
        /// </summary>
        public static ClientData clientData { get; set; } = new ClientData();
        public static Form pinDialogForm { get; set; } = null;
        public static SettingForm settingForm { get; set; } = null;

        public static ICCard icCard { get; set; } = null;

        private WebSocketServer server_ssl;
        private ServerConfig server_config_ssl;

        /// <summary>
        /// The one live form. Static event handlers and log methods reach the UI through it, and
        /// the close handlers set it to null.
        /// </summary>
        public static AppServer frm;
        private NotifyIcon trayIcon;
        public Icon mIcon;

        private bool console;
        private bool admin;
        /// <summary>
        /// Log threshold: 1 enables errors, 3 info, 5 trace and 9 debug output.
        /// </summary>
        private int level = Properties.Settings.Default.level;

        public List<string> log_ary = new List<string>();
        /// <summary>
        /// Open sessions keyed by SessionID. Entries are added and removed only on the UI thread,
        /// inside Invoke.
        /// </summary>
        public Dictionary<string, WebSocketSession> session_ary = new Dictionary<string, WebSocketSession>();

        public  AppServer()
        {
            // frm is set before anything else, because the server handlers and log methods started
            // below go through it.
            frm = this;
            InitializeComponent();
            this.ShowInTaskbar = false;
            
            // Runs after InitializeComponent because it shows or hides the send box and button. It
            // runs before setComponents because it sets console, which decides the tray console
            // item.
            modeCheck();

            setComponents();

            // アイコンのセット
            this.Icon = frm.mIcon;

            // 最大化禁
            frm.MaximizeBox = false;
            // 手動によるリサイズ禁
            frm.FormBorderStyle = FormBorderStyle.FixedSingle;

            // 自動サーバー起動
            try
            {
                // A failure in setup or start is thrown from setup_server. The handler then shows
                // a message and restarts the application.
                StartupServer(ref server_ssl, server_config_ssl);
            }
            catch(Exception e)
            {
                MessageBox.Show("起動時エラーが発生しました。\nクライアントプログラムを再起動します。");
                System.Windows.Forms.Application.Restart();
            }

        }




        private void setup_config(ref ServerConfig serverConfig)
        {
            this.server_config_ssl
                    = new ServerConfig
                    {
                        Port = s_port,
                        Ip = "127.0.0.1",
                        MaxConnectionNumber = 100,
                        Mode = SocketMode.Tcp,
                        Name = "ClientApp Server",
                        MaxRequestLength = 1024 * 1024 * 10,
                        Security = (SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12).ToString(),
                        Certificate = new CertificateConfig()
                        {
                            FilePath = Properties.Settings.Default.cert,
                            Password = CERT_PASSWORD,
                        }
                    };
        }

        private void Form1_Load(object sender, EventArgs e)
        {

            frm = this;
            // ウィンドウ表示
            frm.Visible = true;

            // The constructor set ShowInTaskbar to false, so at load time the tray branch is taken
            // and the window is hidden.
            if (!this.ShowInTaskbar)
            {
                // トレイ表示
                this.trayIcon.Visible = true;
                this.Visible = false;
            }
            else
            {
                // ウィンドウ表示
                this.trayIcon.Visible = false;
                this.Visible = true;
            }

            // 自動サーバー起動
            try
            {
                // This call is normally a no-op, because the constructor has already created the
                // config and server and StartupServer skips whatever is not null.
                StartupServer(ref server_ssl, server_config_ssl);
            }
            catch (Exception exc)
            {
                MessageBox.Show("起動時エラーが発生しました。\nクライアントプログラムを再起動します。");
                System.Windows.Forms.Application.Restart();
            }
        }

        /// <summary>
        /// Idempotent: the config and the server are each created only while still null, so
        /// repeated calls do not bind the port twice.
        /// </summary>
        private void StartupServer(ref WebSocketServer server, ServerConfig serverConfig)
        {
            if (server_config_ssl == null)
            {
                this.setup_config(ref server_config_ssl);
            }

            // WebSocketのインスタンスを生成し、
            // 受信時のイベントメソッドを登録して起動する
            if (server_ssl == null)
            {
                this.setup_server(ref server_ssl, server_config_ssl);
            }
        }

        /// <summary>
        /// Handlers are attached before Start so that no early connection or message is missed.
        /// </summary>
        private void setup_server(ref WebSocketServer server, ServerConfig serverConfig)
        {
            RootConfig root = new RootConfig();
            server = new WebSocketServer();
            // 設定・起動の失敗は例外にして、起動時エラーの処理に渡す
            if (!server.Setup(root, serverConfig))
            {
                throw new Exception("WebSocketサーバの設定に失敗しました。");
            }

            server.NewSessionConnected += HandleServerNewSessionConnected;
            server.NewMessageReceived += HandleServerNewMessageReceived;
            server.SessionClosed += HandleServerSessionClosed;
            if (!server.Start())
            {
                throw new Exception("WebSocketサーバの起動に失敗しました。");
            }
        }

        // 新規セッション開始イベント
        private static void HandleServerNewSessionConnected(WebSocketSession session)
        {
            // Invoke runs the body on the form's UI thread, where session_ary and the log box may
            // be touched. Dictionary.Add throws if the same SessionID is added twice.
            frm.Invoke(new MethodInvoker(() =>
            {
                // 新規セッションの開始はログにだけ表示する
                // クライアントへの送信はしない
                frm.session_ary.Add(session.SessionID, session);

                TraceLog(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), "接続");
            }));
        }

        // メッセージ受信イベント
        private static void HandleServerNewMessageReceived(WebSocketSession session, string e)
        {
            // Whatever happens in the body, only resDatas[0] is sent back, and only to the session
            // that sent the message.
            frm.Invoke(new MethodInvoker(() =>
            {
                // 空の アイテム要素を作成する
                CallData resData = null;
                List<CallData> resDatas = null;
                // Stays empty if deserialization fails, so the error response then carries an
                // empty command.
                string cmd = "";

                try
                {
                    // 受信時の処理
                    resData = JsonConvert.DeserializeObject<CallData>(e);
                    cmd = resData.command;

                    TraceLog(resData.time, "受信: [" + resData.command + "]: " + resData.message);

                    ComConfig comConfig = new ComConfig();
                    // An unknown command name gives no instance. resDatas then stays null and
                    // becomes the e11 error below.
                    IPeldavikCommand iPeldavikCommand = comConfig.getComInstance(resData.command);
                    if( iPeldavikCommand != null )
                    {
                        resDatas = iPeldavikCommand.exec(resData);
                    }

                    if( resDatas == null )
                    {
                        resDatas = new List<CallData>();
                        resDatas.Add(createErrorResponse(cmd, "Command Execute Failure", "e11", "応答データが生成できませんでした。"));
                    }

                }
                catch (JsonSerializationException ex)        //例外が起きたときに実行する処理
                {
                    if (resDatas == null)
                    {
                        resDatas = new List<CallData>();
                    }

                    // Error codes: e01 for JSON that does not fit CallData, e99 for any other
                    // exception, e11 for a command that produced no response.
                    resDatas.Add(createErrorResponse(cmd, "Invalid Argument Type", "e01", ex.Message));

                    // コンソール出力
                    InfoLog(ex.Message + System.Environment.NewLine + ex.StackTrace);

                }
                catch (Exception ex)         //その他の例外が起きたときに実行する処理
                {
                    if (resDatas == null)
                    {
                        resDatas = new List<CallData>();
                    }
                    resDatas.Add(createErrorResponse(cmd, "Undefined Error", "e99", ex.Message));

                    // コンソール出力
                    InfoLog(ex.Message + System.Environment.NewLine + ex.StackTrace);

                }

                // メッセージを送信する
                frm.send_message_to_sessions(resDatas.ElementAt(0), session.SessionID);
            }));
        }

        // セッション終了イベント
        private static void HandleServerSessionClosed(WebSocketSession session, CloseReason e)
        {
            // The close handlers set frm to null before stopping the server, so a close event
            // arriving afterwards is skipped rather than dereferencing null.
            if (frm != null)
            {
                frm.Invoke(new MethodInvoker(() =>
                {
                    frm.session_ary.Remove(session.SessionID);
                    TraceLog(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), "切断");
                }));
            }
        }

#region "通信用の共通的なプロトコル"

        // エラー応答作成
        public static CallData createErrorResponse(string cmd, string msg, string code, string reason)
        {
            // Example: ("x", "Undefined Error", "e99", "boom") gives message ["Undefined Error"],
            // list [{code: e99}, {reason: boom}] and status "error".
            CallData resData = new CallData { command = cmd };
            resData.message = new string[] { msg };
            List<CallDataList> callDataLists = new List<CallDataList>();
            CallDataList codeCallDataList = new CallDataList();
            codeCallDataList.key = "code";
            codeCallDataList.val = code;
            callDataLists.Add(codeCallDataList);

            CallDataList reasonCallDataList = new CallDataList();
            reasonCallDataList.key  = "reason";
            reasonCallDataList.val = reason;
            callDataLists.Add(reasonCallDataList);
            resData.list = callDataLists.ToArray();
            resData.status = "error";

            return resData;
        }

#endregion

#region "ウィンドウ操作系イベント"

        private void Form1_HandleCreated(object sender, EventArgs e)
        {
            return;
        }

        private void Form1_VisibleChanged(object sender, EventArgs e)
        {
            return;
        }

        private void Form1_Activated(object sender, EventArgs e)
        {
            return;
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            // Hides the form as soon as it is first shown, so the application starts with only the
            // tray icon.
            this.Visible = false;
            return;
        }

        private void Form1_FormClosed(object sender, FormClosedEventArgs e)
        {
            trayIcon.Visible = false;
            // Clearing frm first makes the static session-close handler ignore events raised while
            // the server stops.
            frm = null;
            server_ssl.Stop();
            System.Windows.Forms.Application.Exit();
        }

        public void add_log(string time, string log)
        {
            // Each entry becomes one line such as "[2000/01/01 12:00:00] 接続".
            log = "[" + time + "] " + log + "\r\n";
            this.txtMessage.AppendText(log);
        }

        //////////////////////////// ウィンドウ操作系 ファンクション ////////////////////////////
        /// <summary>
        /// セッション伝達用メソッド
        /// SessionIDを配列に持たせることで特定のセッションにのみメッセージを送信"""可能""";
        /// 配列に含まれないセッションにメッセージは伝達しません。
        /// </summary>
        private void send_message_to_sessions(CallData resData, string SessionID)
        {
            foreach (WebSocketSession session in session_ary.Values)
            {
                // The literal "btnSend_Session" matches every session, which turns this into a
                // broadcast. Any other value reaches only the session with that ID.
                if(session.SessionID.Equals(SessionID) || "btnSend_Session".Equals(SessionID))
                {

                    // The response is copied with a fresh timestamp, so the outgoing time is the
                    // send time, not the request time.
                    CallData res = new CallData { 
                        command     = resData.command,
                        message     = resData.message,
                        list        = resData.list,
                        status      = resData.status,
                        time        = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")
                    };
                    string json = JsonConvert.SerializeObject(res);
                    session.Send(json);
                    TraceLog(res.time, "送信:" + json);
                }
            }
        }

        private void btnSend_Click(object sender, EventArgs e)
        {
            CallData resData = new CallData
            {
                command = "btnSend_Click_Event",
                message = new string[] { txtSendMessage.Text },
                list = new List<CallDataList>()
                {
                    new CallDataList { key = "message" , val = txtSendMessage.Text }
                }.ToArray(),
                status = "call",
                time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")
            };

            // With no sessions the loop would send nothing, so the failure is logged instead.
            if(session_ary.Values.Count != 0)
            {
                send_message_to_sessions(resData, "btnSend_Session");
            } 
            else 
            {
                TraceLog(resData.time, "Error: 接続セッションが存在しないため送信できません。");
            }
        }
        #endregion

        #region "ウィンドウ操作系メソッド"
        private void Form1_Resize(object sender, EventArgs e)
        {
            // リサイズイベント
            switch (this.WindowState)
            {
                case FormWindowState.Normal:    // 通常（最小化・最大化されていない）
                    break;
                // Minimizing restores the normal state and then hides the window to the tray, so
                // no minimized window stays in the taskbar.
                case FormWindowState.Minimized: // 最小化中
                    Form1_Minimum(sender, e);
                    break;
                // The maximize box is disabled, but a maximized state is still reset to normal
                // here.
                case FormWindowState.Maximized: // 最大化中
                    Form1_Maximum(sender, e);
                    break;
            }
        }

        private void Form1_Maximum(object sender, EventArgs e)
        {
            // フォームが最大化した時に通常サイズに戻す
            WindowState = FormWindowState.Normal;
        }

        private void Form1_Minimum(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Normal;
            Form1_Hidden(sender, e);
        }

        private void Form1_Hidden(object sender, EventArgs e)
        {
            // トレイ表示
            this.ShowInTaskbar = false;
            // The tray icon becomes visible so the user can bring the window back.
            this.Visible = false;
            this.trayIcon.Visible = true;
        }

        //////////////////////////// タスクトレイ操作系 ////////////////////////////
        private void notifyIcon1_DoubleClick(object sender, EventArgs e)
        {
            // ウィンドウ表示
            this.Visible = true;
            // The tray icon stays visible while the window is shown.
            this.ShowInTaskbar = true;
            this.Activate();
            this.trayIcon.Visible = true;
        }

        private void notifyIcon1_Click(object sender, EventArgs e)
        {
            return;
        }

        private void Close_Click(object sender, EventArgs e)
        {
            // ウィンドウを閉じる
            this.trayIcon.Visible = false;
            // Unloads the IC card only if one was created.
            if (icCard != null)
            {
                icCard.UnLoad();
            }

            frm = null;
            server_ssl.Stop();
            System.Windows.Forms.Application.Exit();
        }

        public void SetTrayIconConsole()
        {
            // A new item is built on each call. Only its Name is used to check, insert or remove
            // the menu entry, so the menu never holds two copies.
            var item = new ToolStripMenuItem();
            item.Name = "item_console";
            item.Text = "&コンソールウィンド表示";
            item.Click += new System.EventHandler(notifyIcon1_DoubleClick);

            if (frm.console)
            {

                // Inserted at index 0, above the settings and exit items. The double-click handler
                // is attached only together with the item.
                if (!frm.trayIcon.ContextMenuStrip.Items.ContainsKey(item.Name))
                {
                    frm.trayIcon.ContextMenuStrip.Items.Insert(0, item);
                    frm.trayIcon.DoubleClick += new System.EventHandler(notifyIcon1_DoubleClick);
                }
            }
            else
            {
                if (frm.trayIcon.ContextMenuStrip.Items.ContainsKey(item.Name))
                {
                    frm.trayIcon.ContextMenuStrip.Items.RemoveByKey(item.Name);
                    // Removing with a new delegate works because delegates compare equal by target
                    // and method.
                    frm.trayIcon.DoubleClick -= new System.EventHandler(notifyIcon1_DoubleClick);
                }
            }
        }

        #endregion

        private void setComponents()
        {
            // This local variable shadows the field until it is assigned to this.trayIcon below,
            // once the menu is built.
            NotifyIcon trayIcon = new NotifyIcon();

            // アイコンのセット
            try
            {
                // Loads the icon file path from settings. Any failure falls back to the embedded
                // resource icon.
                var icon = new System.Drawing.Icon(Properties.Settings.Default.icon);
                trayIcon.Icon = icon;
                mIcon = icon;
            }
            catch (Exception e)
            {
                // アイコンが読めなければJDA推奨アイコンにする
                Icon jc = Properties.Resources.jc;
                trayIcon.Icon = jc;
                mIcon = jc;
            }

            // アイコンを表示する
            trayIcon.Visible = true;

            // アイコンのヒント文を設定
            trayIcon.Text = "Obvimex eb Client アプリケーション";

            // コンテキストメニューをセット
            System.Windows.Forms.ContextMenuStrip contextMenu1 = new System.Windows.Forms.ContextMenuStrip();

            // 設定画面表示
            var showSettingForm = new ToolStripMenuItem();
            showSettingForm.Text = "&詳細設定";
            showSettingForm.Click += new System.EventHandler(ShowSettingForm);
   
            // 終了ボタン
            var closeItem = new ToolStripMenuItem();
            closeItem.Text = "&終了";
            closeItem.Click += new System.EventHandler(Close_Click);
 
            // コンテキストメニューの構成
            contextMenu1.Items.Add(showSettingForm);
            contextMenu1.Items.Add(closeItem);

            // コンテキストメニューを登録
            trayIcon.ContextMenuStrip = contextMenu1;
            // The field must be set before SetTrayIconConsole, which reaches the icon through
            // frm.trayIcon.
            this.trayIcon = trayIcon;

            // 管理者権限であればコンソールボタンを設置
            if (console)
            {
                this.SetTrayIconConsole();
            }
        }

        private void modeCheck()
        {
            // 管理者権限？
            if (Properties.Settings.Default.mode == "admin")
            {
                // トレイにコンソール表示ボタン設置
                console = true;
                // Admin mode turns console on. The non-admin path below leaves console as it was,
                // and ChangeSetting resets it by level.
                admin = true;
                txtSendMessage.Visible = true;
                btnSend.Visible = true;
                return;
            }
            admin = false;
            txtSendMessage.Visible = false;
            btnSend.Visible = false;
        }

        private void ShowSettingForm(object sender, EventArgs e)
        {
            // A new dialog is opened only when none exists or the previous one is disposed.
            // ShowDialog blocks until it closes.
            if (settingForm == null || settingForm.IsDisposed)
            {
                using (SettingForm form = new SettingForm())
                {
                    settingForm = form;

                    settingForm.ShowDialog();
                }
            }
        }

        /// <summary>
        /// 設定変更
        /// </summary>
        public static void ChangeSetting()
        {
            // Re-reads the mode from settings. In admin mode this also turns console on.
            frm.modeCheck();

            frm.level = QuavoNor.Properties.Settings.Default.level;

            // Example: level 3 or higher enables the console item. Below 3, a non-admin loses it
            // and the window is hidden to the tray, while an admin keeps it.
            if (frm.level >= 3)
            {
                frm.console = true;
            }
            else
            {
                if (frm.admin == false)
                {
                    frm.console = false;
                    frm.ShowInTaskbar = false;
                    frm.Visible = false;
                    frm.trayIcon.Visible = true;
                }
            }

            // Applies the final console flag by adding or removing the tray menu item.
            frm.SetTrayIconConsole();
        }

#region ログ出力メソッド

        // デバッグログ
        public static void DebugLog(string log)
        {
            if (frm.level >= 9)
            {
                frm.add_log(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), "◆[DEBUG] " + log);
            }
        }

        // エラーログ
        public static void ErrorLog(string log, string stackTrace)
        {
            if (frm.level >= 1)
            {
                frm.add_log(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), "◆[ERROR] " + log + System.Environment.NewLine + stackTrace);
            }
        }

        // 情報ログ
        public static void InfoLog(string log)
        {
            if (frm.level >= 3)
            {
                frm.add_log(DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), "◆[INFO] " + log);
            }
        }

        // トレースログ
        public static void TraceLog(string time, string log)
        {
            // With level 5, error, info and trace entries are written, but not debug ones.
            if (frm.level >= 5)
            {
                // A request without a time still gets a timestamp.
                if (time == null)
                {
                    time = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
                }
                frm.add_log(time, log);
            }
        }

#endregion
    }
}
