/*
 * Drives the program, running in this test process, through one IC card's life from missing
 * definition file to exit. ByName sorts the tests by method name, so A_ to H_ run in letter order
 * and each relies on what the earlier ones leave: C loads the card library, D logs in, E and F
 * sign with that session, G closes it and H exits. The Card fixture is made once for the class: it
 * builds the token, points SOFTHSM2_CONF at it, starts the program and turns useICCard on. Its
 * Dispose unloads the card and sets the session data back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Xml;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace QuavoNor.Tests
{
    /// <summary>Runs a class's tests in the order of their names.</summary>
    public class ByName : ITestCaseOrderer
    {
        /// <summary>
        /// OrderBy uses the default string comparer; the single capital prefixes A_ to H_ keep the
        /// order.
        /// </summary>
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase => testCases.OrderBy(t => t.TestMethod.Method.Name);
    }

    /// <summary>
    /// IC card mode, with a SoftHSM2 token as the card: one card's life, step by step.
    /// </summary>
    [TestCaseOrderer("QuavoNor.Tests.ByName", "QuavoNor.Tests")]
    public class CardTests : IClassFixture<CardTests.Card>
    {
        private readonly Card card;

        public CardTests(Card card)
        {
            this.card = card;
        }

        /// <summary>
        /// A token with an RSA 2048 key and its certificate, the card's definition file, and the
        /// program in card mode. The PIN has multibyte characters.
        /// </summary>
        public sealed class Card : IDisposable
        {
            public const string Pin = "カード1234";
            public const string DefinitionFile = "/e-gov_app/load_path/default.dat";
            public const string Library = "/usr/lib/softhsm/libsofthsm2.so";

            /// <summary>
            /// Both configs get their own token folder, but only WithToken's is initialized below,
            /// so a library under WithoutToken finds no token.
            /// </summary>
            public readonly string WithToken = Config("token");
            public readonly string WithoutToken = Config("empty");
            public readonly X509Certificate2 Certificate;

            public Card()
            {
                // This dictionary reaches only the child processes; the test process's own
                // variable is set later by Use.
                Dictionary<string, string> environment = new Dictionary<string, string> { ["SOFTHSM2_CONF"] = WithToken };
                Keys.Run("softhsm2-util", $"--init-token --free --label QuavoNor --so-pin 5678 --pin {Pin}", environment);
                // P12 leaves card.key and card.crt in Keys.Dir, the working folder of every Run,
                // and the next two commands turn them into DER.
                Keys.P12("card", "critical,digitalSignature", 365);
                Keys.Run("openssl", "x509 -in card.crt -outform DER -out card.der");
                Keys.Run("openssl", "pkey -in card.key -outform DER -out card.key.der");
                // Key and certificate share id 01 and label card, which is how PKCS#11 pairs a
                // certificate with its private key.
                Keys.Run("pkcs11-tool", $"--module {Library} --login --pin {Pin} --write-object card.key.der --type privkey --id 01 --label card --usage-sign", environment);
                Keys.Run("pkcs11-tool", $"--module {Library} --login --pin {Pin} --write-object card.der --type cert --id 01 --label card", environment);
                Certificate = new X509Certificate2(Path.Combine(Keys.Dir, "card.der"));
                // Set before Start because the program runs in this process and the library reads
                // SOFTHSM2_CONF from its environment.
                Use(WithToken);

                TheProgram.Start();
                // Card mode and fresh session data are set after Start; Dispose turns both back so
                // later classes run without the card.
                Properties.Settings.Default.useICCard = true;
                AppServer.clientData = new ClientData();
            }

            /// <summary>
            /// For "token" it creates Keys.Dir/token and writes Keys.Dir/token.conf with the line
            /// "directories.tokendir = &lt;that folder&gt;", returning the .conf path.
            /// </summary>
            private static string Config(string name)
            {
                string tokens = Directory.CreateDirectory(Path.Combine(Keys.Dir, name)).FullName;
                File.WriteAllText(tokens + ".conf", "directories.tokendir = " + tokens + "\n");
                return tokens + ".conf";
            }

            public void Use(string config) => Environment.SetEnvironmentVariable("SOFTHSM2_CONF", config);

            /// <summary>
            /// The path is fixed and absolute, so writing it needs rights to create /e-gov_app; A
            /// deletes it and Dispose removes it again.
            /// </summary>
            public void WriteDefinitionFile()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DefinitionFile));
                File.WriteAllText(DefinitionFile, "name=SoftHSM2\npath=" + Library + "\n");
            }

            /// <summary>
            /// After H's Exit the program is no longer running, so UnLoad is skipped there and only
            /// the fields are reset.
            /// </summary>
            public void Dispose()
            {
                if (TheProgram.Running && AppServer.icCard != null)
                {
                    AppServer.icCard.UnLoad();
                }
                AppServer.icCard = null;
                Properties.Settings.Default.useICCard = false;
                AppServer.clientData = new ClientData();
                File.Delete(DefinitionFile);
            }
        }

        /// <summary>Types the PIN into the card's PIN dialog and presses 認証.</summary>
        private static Form EnterPin(Form dialog, string pin)
        {
            // The dialog is returned so that D can retry on the same open dialog after an error
            // message.
            TheProgram.SetText(dialog, "PinTextBox", pin);
            TheProgram.Click(dialog, "authenticationButton");
            return dialog;
        }

        /// <summary>
        /// Exit goes through the tray menu and then blocks until the program has stopped.
        /// </summary>
        private static void Exit()
        {
            TheProgram.Click(TheProgram.TrayItem("&終了"));
            TheProgram.Until(() => !TheProgram.Running);
        }

        /// <summary>
        /// Without the definition file initICCard fails with code 123001 and eSign stays
        /// unavailable.
        /// </summary>
        [Fact]
        public void A_InitICCard_WithoutDefinitionFile_AnswersError123001()
        {
            File.Delete(Card.DefinitionFile);
            using (Page page = new Page())
            {
                CallData reply = page.Call("initICCard", "");
                Assert.Equal(new[] { "error", "123001" }, new[] { reply.status, Page.Code(reply) });
                Assert.Equal("false", page.Call("isESignAvailable", "").status);
            }
        }

        [Fact]
        public void B_PinDialog_WithoutToken_ShowsTheCardsError()
        {
            card.WriteDefinitionFile();
            // The library loads (initICCard is true), but with no token the PIN gives the
            // card-not-found message and closing the dialog answers false.
            card.Use(card.WithoutToken);
            using (Page page = new Page())
            {
                Assert.Equal("true", page.Call("initICCard", "").status);
                page.Send("showPinDialog", new[] { "" });
                Form dialog = EnterPin(TheProgram.WaitForForm<PinDialogICForm>(), Card.Pin);
                Assert.Equal("ICカードが見つかりませんでした。ICカードを挿して下さい。", TheProgram.CloseMessageBox());
                TheProgram.Click(dialog, "CloseButton");
                Assert.Equal("false", page.Reply().status);
            }
            // The program that loaded the library under the empty config is ended, and WithToken
            // is set again before C.
            Exit();
            card.Use(card.WithToken);
        }

        [Fact]
        public void C_InitICCard_LoadsTheCardLibrary()
        {
            // C rewrites the definition file in case B left none; isESignAvailable turns true only
            // after initICCard.
            card.WriteDefinitionFile();
            using (Page page = new Page())
            {
                Assert.Equal("false", page.Call("isESignAvailable", "").status);
                Assert.Equal("true", page.Call("initICCard", "").status);
                Assert.Equal("true", page.Call("isESignAvailable", "").status);
            }
        }

        [Fact]
        public void D_PinDialog_LogsInToTheCard()
        {
            using (Page page = new Page())
            {
                page.Send("showPinDialog", new[] { "" });
                // An empty PIN and a wrong one each show a message and leave the dialog open; only
                // the right PIN answers true and reads the token's certificate into clientData.
                Form dialog = EnterPin(TheProgram.WaitForForm<PinDialogICForm>(), "");
                Assert.Equal("暗証番号を入力して下さい。", TheProgram.CloseMessageBox());
                EnterPin(dialog, "カード9999");
                Assert.Equal("PIN番号が不正です.", TheProgram.CloseMessageBox());
                EnterPin(dialog, Card.Pin);
                Assert.Equal("true", page.Reply().status);
                Assert.Equal("true", page.Call("hasPinNo", "").status);
                Assert.Equal(card.Certificate, AppServer.clientData.certificate);
            }
        }

        [Fact]
        public void E_Sign_IsMadeByTheCard()
        {
            using (Page page = new Page())
            {
                // The signature must carry the token's certificate, and the first two answers of
                // verifyGetMessage must be true.
                string signed = page.Call("sign", Keys.B64("<DOCUMENT><TITLE>入札書</TITLE></DOCUMENT>")).message[0];
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(Keys.Text(signed));
                Assert.Equal(Convert.ToBase64String(card.Certificate.RawData), doc.GetElementsByTagName("X509Certificate")[0].InnerText);
                Assert.Equal(new[] { "true", "true" }, Keys.Verify(page, signed).Take(2));
            }
        }

        [Fact]
        public void F_BidSignAndEncrypt_UsesTheCard()
        {
            using (Page page = new Page())
            {
                // clear runs before and after so bids of this test do not reach others.
                page.Call("clear", "");
                page.Call("addBid", "G1", "机", "1000", "2");
                string encrypted = page.Call("getBidEncryptedXML", Keys.B64("<DOCUMENT><BID /></DOCUMENT>")).message[0];
                // The encrypted bid is AES under the common key that getEncryptedKey hands out;
                // no="G1" shows the bid added just before is inside.
                string signed = Keys.AesDecrypt(encrypted, Keys.CommonKey(page));
                Assert.Contains("no=\"G1\"", signed);
                Assert.Equal(new[] { "true", "true" }, Keys.Verify(page, Keys.B64(signed)).Take(2));
                page.Call("clear", "");
            }
        }

        [Fact]
        public void G_ClearPinNo_ClosesTheCardSession()
        {
            using (Page page = new Page())
            {
                // clearPinNo must close the PKCS#11 session as well as make hasPinNo false.
                Assert.Equal("true", page.Call("clearPinNo", "").status);
                Assert.False(AppServer.icCard.IsValidSession());
                Assert.Equal("false", page.Call("hasPinNo", "").status);
            }
        }

        [Fact]
        public void H_Exit_FinalizesTheCardLibrary()
        {
            // The log box is found while the window still exists, and its text read after Exit.
            Control log = TheProgram.Find(TheProgram.Window, "txtMessage");
            Exit();
            Assert.Contains("[C_Finalize]CKR_OK", log.Text);
        }
    }
}
