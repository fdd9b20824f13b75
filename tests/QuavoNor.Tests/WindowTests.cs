/*
 * Checks the program's own window and wiring through the shared instance: the reply framing, the
 * refusal of a second start, the protocol error codes, the console window opened from the tray
 * menu, the settings form and exit. Tests that change global state put it back: the console is
 * hidden again, and the settings return to admin mode and level 9. The exit test ends the program,
 * so the next Page or Start launches a fresh one with reset state.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace QuavoNor.Tests
{
    /// <summary>Starting, the protocol, the tray, the console and the settings window.</summary>
    public class WindowTests
    {
        [Fact]
        public void Start_ServesThePageHidesItsWindowAndRefusesASecondStart()
        {
            using (Page page = new Page())
            {
                CallData reply = page.Call("add_message_to_app", "hi");
                // The reply echoes the command and the message, with status norman_end.
                Assert.Equal(new[] { "add_message_to_app", "hi", "norman_end" }, new[] { reply.command, reply.message[0], reply.status });
                // The console window stays hidden after the program starts.
                Assert.False(TheProgram.OnUi(() => TheProgram.Window.Visible));

                // A second run of the entry point in the same process shows a message box and ends
                // within ten seconds, while the first keeps serving.
                Thread second = TheProgram.RunMain();
                Assert.StartsWith("  既に実行中のクライアントプログラムが存在します。", TheProgram.CloseMessageBox());
                Assert.True(second.Join(10000));
                Assert.Equal("norman_end", page.Call("add_message_to_app", "still").status);
            }
        }

        [Fact]
        public void ProtocolErrors_AnswerWithTheirCodes()
        {
            using (Page page = new Page())
            {
                // Text that isn't JSON gives e99, and a message that is an object instead of an
                // array gives e01.
                page.SendRaw("{not json");
                Assert.Equal("e99", Page.Code(page.Reply()));
                page.SendRaw("{\"command\":\"add_message_to_app\",\"message\":{\"a\":1}}");
                Assert.Equal("e01", Page.Code(page.Reply()));
                CallData unknown = page.Call("noSuchCommand", "");
                // An unknown command gives status error, echoes the command and gives code e11.
                Assert.Equal(new[] { "error", "noSuchCommand", "e11" }, new[] { unknown.status, unknown.command, Page.Code(unknown) });
            }
        }

        [Fact]
        public void Console_ShowsTheLogByLevel_SendsToEverySession_AndHides()
        {
            using (Page first = new Page())
            using (Page second = new Page())
            {
                TheProgram.Click(TheProgram.TrayItem("&コンソールウィンド表示"));
                TheProgram.Until(() => TheProgram.OnUi(() => TheProgram.Window.Visible));
                first.Call("add_message_to_app", "logged");
                // At the default level, each received command is written to the console log.
                Assert.Contains("受信: [add_message_to_app]", TheProgram.Log);

                TheProgram.SetText(TheProgram.Window, "txtSendMessage", "お知らせ");
                TheProgram.Click(TheProgram.Window, "btnSend");
                // btnSend broadcasts to every session, so both pages get an unrequested message
                // carrying the text in message[0] and in the message list item.
                foreach (Page page in new[] { first, second })
                {
                    CallData sent = page.Reply();
                    Assert.Equal(new[] { "btnSend_Click_Event", "お知らせ", "お知らせ" }, new[] { sent.command, sent.message[0], sent.list.Single(i => i.key == "message").val });
                }

                TheProgram.Click(TheProgram.Window, "btnClose");
                TheProgram.Until(() => !TheProgram.OnUi(() => TheProgram.Window.Visible));
            }
        }

        [Fact]
        public void Console_SendWithNoSession_LogsAnError()
        {
            TheProgram.Start();
            // Waits until the sessions of earlier tests have closed on the server side, since
            // Page.Dispose only closes the client.
            TheProgram.Until(() => TheProgram.OnUi(() => TheProgram.Window.session_ary.Count == 0));
            TheProgram.Click(TheProgram.TrayItem("&コンソールウィンド表示"));
            TheProgram.Until(() => TheProgram.OnUi(() => TheProgram.Window.Visible));
            TheProgram.Click(TheProgram.Window, "btnSend");
            // With no sessions open, btnSend only logs an error.
            TheProgram.Until(() => TheProgram.Log.Contains("Error: 接続セッションが存在しないため送信できません。"));
            TheProgram.Click(TheProgram.Window, "btnClose");
        }

        [Fact]
        public void SettingForm_Save_AppliesModeAndLevel()
        {
            using (Page page = new Page())
            {
                try
                {
                    TheProgram.Click(TheProgram.TrayItem("&詳細設定"));
                    Form form = TheProgram.WaitForForm<SettingForm>();
                    // Selects user mode and unchecks checkBox1 on the form's own thread.
                    form.Invoke((MethodInvoker)(() =>
                    {
                        ((RadioButton)TheProgram.Find(form, "rbMode_user")).Checked = true;
                        ((CheckBox)TheProgram.Find(form, "checkBox1")).Checked = false;
                    }));
                    TheProgram.Click(form, "btnSave");
                    Assert.Equal("設定を変更しました。", TheProgram.CloseMessageBox());

                    // Saving gives mode user and level 1. In user mode the console entry leaves
                    // the tray menu, and at level 1 a received command is not logged.
                    Assert.Equal(new object[] { "user", 1 }, new object[] { Properties.Settings.Default.mode, Properties.Settings.Default.level });
                    Assert.Null(TheProgram.TrayItem("&コンソールウィンド表示"));
                    string log = TheProgram.Log;
                    page.Call("add_message_to_app", "not logged at level 1");
                    Assert.Equal(log, TheProgram.Log);
                }
                finally
                {
                    // Restored even on failure, then applied with ChangeSetting on the UI thread
                    // so that later tests run in admin mode at level 9.
                    Properties.Settings.Default.mode = "admin";
                    Properties.Settings.Default.level = 9;
                    TheProgram.OnUi(() => { AppServer.ChangeSetting(); return 0; });
                }
            }
        }

        [Fact]
        public void Exit_StopsTheServerAndEndsTheProgram()
        {
            TheProgram.Start();
            TheProgram.Click(TheProgram.TrayItem("&終了"));
            TheProgram.Until(() => !TheProgram.Running);
            // After exit the port is free and AppServer.frm is null, so the next Start launches a
            // new run.
            Assert.False(TheProgram.Listening());
            Assert.Null(AppServer.frm);
        }
    }
}
