/*
 * Drives the running program over a Page WebSocket and checks its signer commands. The PIN dialog
 * loads a PKCS#12 file into AppServer.clientData.certificate. The other tests cover XML signing
 * and verification, the attachment ZIP, bid and price encryption under the session's common key,
 * the RSA-encrypted common key, and moving between current, old and new certificates. Tests that
 * sign call Keys.LogIn first. Every test shares one program and one ClientData, so tests that
 * change the attachment list, the clock or the loaded signer reset them with clear, setTime or
 * clearPinNo before they leave. Replies carry "true" or "false" in status and their results in
 * message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Xunit;

namespace QuavoNor.Tests
{
    /// <summary>The PKCS#12 signer: PIN dialog, signing, encryption, bids, keys and verification.</summary>
    public class SignerTests
    {
        /// <summary>
        /// Input for sign and the encrypted-XML commands. The Verify test edits its TITLE, the
        /// attachment ZIP goes into ATTACHFILE/DATA, and the BIDGOODS placeholder must not survive,
        /// since the bid test expects only the goods it added.
        /// </summary>
        private const string Document = "<DOCUMENT><TITLE>入札書</TITLE><ATTACHFILE><DATA></DATA></ATTACHFILE><BID><BIDGOODS no=\"old\" /></BID></DOCUMENT>";

        private static XmlDocument Load(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            return doc;
        }

        [Fact]
        public void PinDialog_RefusesBadFilesAndPins_AndLoadsTheSigner()
        {
            using (Page page = new Page())
            {
                // Starts with no signer loaded, which the Assert.Null after the failed attempts
                // relies on.
                page.Call("clearPinNo", "");
                // Send rather than Call: showPinDialog answers only once the dialog is closed, so
                // the reply is read later with page.Reply.
                page.Send("showPinDialog", new[] { "" });
                Form dialog = TheProgram.WaitForForm<PinDialogForm>();
                // Each failed attempt must raise a message box starting with the given text and
                // leave the dialog open. The attempts are an empty name, a missing file, a wrong
                // PIN, the NoSign file and the Ecdsa file.
                foreach (string[] attempt in new[]
                {
                    new[] { "", Keys.Pin, "ファイル名を指定して下さい。" },
                    new[] { Keys.Signer + ".none", Keys.Pin, "ファイルが存在しません。" },
                    new[] { Keys.Signer, "wrong", "証明書の読込みに失敗しました。" },
                    new[] { Keys.NoSign, Keys.Pin, "署名用の公開鍵ではありません。" },
                    new[] { Keys.Ecdsa, Keys.Pin, "ECDSAは使用できません。" },
                })
                {
                    TheProgram.SetText(dialog, "FileNameTextBox", attempt[0]);
                    TheProgram.SetText(dialog, "PinTextBox", attempt[1]);
                    TheProgram.Click(dialog, "authenticationButton");
                    Assert.StartsWith(attempt[2], TheProgram.CloseMessageBox());
                }
                // After all five failures the dialog is still shown and no certificate has been
                // set.
                Assert.True(TheProgram.OnUi(() => dialog.Visible));
                Assert.Null(AppServer.clientData.certificate);

                TheProgram.SetText(dialog, "FileNameTextBox", Keys.Signer);
                TheProgram.SetText(dialog, "PinTextBox", Keys.Pin);
                TheProgram.Click(dialog, "authenticationButton");
                // The showPinDialog sent earlier is answered only now, once the right file and PIN
                // are accepted.
                Assert.Equal("true", page.Reply().status);
                Assert.Equal("true", page.Call("hasPinNo", "").status);
                // Comparing thumbprints shows that the certificate loaded is the one in
                // Keys.Signer.
                Assert.Equal(Keys.Certificate(Keys.Signer).Thumbprint, AppServer.clientData.certificate.Thumbprint);
            }
        }

        [Fact]
        public void PinDialog_CloseButtonAndClosePinDialog_AnswerFalse()
        {
            using (Page page = new Page())
            using (Page other = new Page())
            {
                page.Call("clearPinNo", "");
                page.Send("showPinDialog", new[] { "" });
                // CloseButton ends the dialog, and the waiting showPinDialog is answered with
                // false.
                TheProgram.Click(TheProgram.WaitForForm<PinDialogForm>(), "CloseButton");
                Assert.Equal("false", page.Reply().status);

                page.Send("showPinDialog", new[] { "" });
                TheProgram.WaitForForm<PinDialogForm>();
                // A second session's closePinDialog closes the first session's dialog: the caller
                // gets true, the pending showPinDialog gets false and no PIN is kept.
                Assert.Equal("true", other.Call("closePinDialog", "").status);
                Assert.Equal("false", page.Reply().status);
                Assert.Equal("false", page.Call("hasPinNo", "").status);
            }
        }

        [Fact]
        public void ClearPinNo_DropsTheSigner()
        {
            using (Page page = new Page())
            {
                Keys.LogIn(page);
                Assert.Equal("true", page.Call("clearPinNo", "").status);
                Assert.Equal("false", page.Call("hasPinNo", "").status);
                Assert.Null(AppServer.clientData.certificate);
            }
        }

        [Fact]
        public void Sign_SignsEachDocument_AndVerifyAcceptsThem()
        {
            using (Page page = new Page())
            {
                Keys.LogIn(page);
                // sign takes base64 documents and answers with one signed document per argument,
                // in the same order in message.
                CallData reply = page.Call("sign", Keys.B64(Document), Keys.B64("<PRICE>100</PRICE>"));
                XmlDocument signed = Load(Keys.Text(reply.message[0]));
                // The signed form wraps the original DOCUMENT in an Object with Id Res0 under
                // SignedDocument.
                Assert.Equal("入札書", signed.SelectSingleNode("/SignedDocument/Object[@Id='Res0']/DOCUMENT/TITLE").InnerText);
                Assert.Contains("<PRICE>100</PRICE>", Keys.Text(reply.message[1]));

                string subject = Keys.Certificate(Keys.Signer).Subject;
                // For a document signed with Keys.Signer, Keys.Verify gives two trues, the
                // signer's subject four times and an empty last entry.
                Assert.Equal(new[] { "true", "true", subject, subject, subject, subject, "" }, Keys.Verify(page, reply.message[0]));
                Assert.Equal(new[] { "true", "true" }, Keys.Verify(page, reply.message[1]).Take(2));
            }
        }

        [Fact]
        public void Verify_RefusesAChangedDocumentAndAnUnsignedOne()
        {
            using (Page page = new Page())
            {
                Keys.LogIn(page);
                string signed = Keys.Text(page.Call("sign", Keys.B64(Document)).message[0]);
                // Changing one character of the signed title keeps the first entry true but turns
                // the second false.
                Assert.Equal(new[] { "true", "false" }, Keys.Verify(page, Keys.B64(signed.Replace("入札書", "入札者"))).Take(2));

                // A document that was never signed makes verify answer false, and verifyGetMessage
                // then gives false for both entries.
                Assert.Equal("false", page.Call("verify", Keys.B64(Document)).status);
                Assert.Equal(new[] { "false", "false" }, page.Call("verifyGetMessage", "").message.Take(2));
            }
        }

        [Fact]
        public void PresentSignAndEncrypt_ZipsTheAttachments_SignsAndEncrypts()
        {
            using (Page page = new Page())
            {
                Keys.LogIn(page);
                // Empties the attachment list so that only the files added here end up in the ZIP.
                page.Call("clear", "");
                string first = Path.Combine(Keys.Dir, "見積書.txt"), second = Path.Combine(Keys.Dir, "b.docx");
                File.WriteAllText(first, "見積");
                // A .docx is a ZIP itself: stored as it is, its own header signature stays in the data.
                byte[] docx = new byte[5000];
                // Seed 1 gives the same 5000 bytes on every run, and the ZIP signature written at
                // offset 1000 must come back unchanged.
                new Random(1).NextBytes(docx);
                new byte[] { 0x50, 0x4B, 0x03, 0x04 }.CopyTo(docx, 1000);
                File.WriteAllBytes(second, docx);
                page.Call("addFile", first, second);

                // The result is the signed document encrypted with AES under the key
                // Keys.CommonKey gives for this session.
                string encrypted = page.Call("getPresentEncryptedXML", Keys.B64(Document)).message[0];
                string signed = Keys.AesDecrypt(encrypted, Keys.CommonKey(page));
                Assert.Equal(new[] { "true", "true" }, Keys.Verify(page, Keys.B64(signed)).Take(2));

                using (ZipArchive zip = Attachments(signed))
                {
                    // Entries keep the order of addFile. The non-ASCII name survives because the
                    // archive is opened with UTF-8 names.
                    Assert.Equal(new[] { "見積書.txt", "b.docx" }, zip.Entries.Select(e => e.FullName));
                    Assert.Equal("見積", new StreamReader(zip.Entries[0].Open()).ReadToEnd());
                    // ReadBytes asks for 10000 of the 5000 bytes, so equality proves the content
                    // came back with nothing added or cut.
                    Assert.Equal(docx, new BinaryReader(zip.Entries[1].Open()).ReadBytes(10000));
                }

                // More than twenty attachments.
                page.Call("clear", "");
                // The same file 21 times gives 21 entries: duplicate names are not merged and
                // there is no cap at twenty.
                page.Call("addFile", Enumerable.Repeat(first, 21).ToArray());
                using (ZipArchive zip = Attachments(Keys.AesDecrypt(page.Call("getPresentEncryptedXML", Keys.B64(Document)).message[0], Keys.CommonKey(page))))
                {
                    Assert.Equal(21, zip.Entries.Count);
                }
                // Leaves no attachments behind for later tests.
                page.Call("clear", "");
            }
        }

        /// <summary>The ZIP of the attachments in a signed document.</summary>
        private static ZipArchive Attachments(string signed) =>
            new ZipArchive(new MemoryStream(Convert.FromBase64String(Load(signed).SelectSingleNode("/SignedDocument/Object/DOCUMENT/ATTACHFILE/DATA").InnerText)), ZipArchiveMode.Read, false, Encoding.UTF8);

        [Fact]
        public void Bid_AddsGoods_SignsTheBidAndGivesItsHash()
        {
            using (Page page = new Page())
            {
                Keys.LogIn(page);
                page.Call("clear", "");
                // A zero shift on the clock, so the bid is signed while the signer is in validity,
                // which IsInCertificateValidity shows a shift can end.
                page.Call("setTime", SessionTests.ServerTime(TimeSpan.Zero));
                // Goods come in groups of four fields (number, name, price, count). The second
                // good has an empty count.
                Assert.Equal("true", page.Call("addBid", "G1", "机", "1000", "2", "G2", "椅子", "500", "").status);

                string signed = Keys.AesDecrypt(page.Call("getBidEncryptedXML", Keys.B64(Document)).message[0], Keys.CommonKey(page));
                Assert.Equal(new[] { "true", "true" }, Keys.Verify(page, Keys.B64(signed)).Take(2));
                XmlNode bid = Load(signed).SelectSingleNode("/SignedDocument/Object/DOCUMENT/BID");
                // Fields are joined as no:name:price:count, so G2's missing count reads as an
                // empty string; only the two added goods remain under BID.
                Assert.Equal(new[] { "G1:机:1000:2", "G2:椅子:500:" }, bid.SelectNodes("BIDGOODS").Cast<XmlElement>().Select(g => string.Join(":", g.GetAttribute("no"), g.GetAttribute("name"), g.GetAttribute("price"), g.GetAttribute("count"))));

                byte[] hashKey = Convert.FromBase64String(bid.SelectSingleNode("HASHKEYDATA").InnerText);
                // The expected hash is HMAC-SHA512 keyed with the base64 HASHKEYDATA of the signed
                // bid, over number,price,count lines each ended by a newline. An empty count drops
                // along with its comma, giving "G2,500", and the hex is lowercase, two digits per
                // byte.
                string expected = string.Concat(new HMACSHA512(hashKey).ComputeHash(Encoding.UTF8.GetBytes("G1,1000,2\nG2,500\n")).Select(b => b.ToString("x2")));
                Assert.Equal(expected, page.Call("getHashValue", "").message[0]);
                page.Call("clear", "");
            }
        }

        [Fact]
        public void Bid_Errors_HaveTheirCodes()
        {
            using (Page page = new Page())
            {
                // No arguments gives 102001 and an incomplete group of three fields gives 102002;
                // an empty document for getBidEncryptedXML gives 103001.
                Assert.Equal("102001", Page.Code(page.Call("addBid")));
                Assert.Equal("102002", Page.Code(page.Call("addBid", "G1", "机", "1000")));
                Assert.Equal("103001", Page.Code(page.Call("getBidEncryptedXML", "")));
            }
        }

        [Fact]
        public void PriceSignAndEncrypt_EncryptsBothAmounts()
        {
            using (Page page = new Page())
            {
                // Both amounts come back as a single message that decrypts to PRICE, with
                // PROVISIONALPRICE and STANDARDPRICE in argument order.
                string encrypted = page.Call("getPriceEncryptedXML", "1000000", "900000").message.Single();
                XmlDocument price = Load(Keys.AesDecrypt(encrypted, Keys.CommonKey(page)));
                Assert.Equal(new[] { "1000000", "900000" }, new[] { price.SelectSingleNode("/PRICE/PROVISIONALPRICE").InnerText, price.SelectSingleNode("/PRICE/STANDARDPRICE").InnerText });
            }
        }

        [Fact]
        public void EncryptedKey_IsRecoveredByTheMatchingKey_AndCheckedWithThePublicKey()
        {
            using (Page page = new Page())
            {
                page.Call("getPriceEncryptedXML", "1", "1");
                // The session's common key after the price call; all the checks below compare
                // against it.
                byte[] commonKey = Keys.CommonKey(page);

                string signerKey = Keys.PublicKey("signer");
                // checkEncryptedKey reads the public key and the encrypted common key from the pub
                // and comkey list items, not from message.
                CallData check(string pub, string comkey) => page.Call("checkEncryptedKey", new[] { "" }, Page.Item("pub", pub), Page.Item("comkey", comkey));
                // true only when comkey is the session's common key encrypted with the private key
                // matching pub. Another public key, or 32 zero bytes instead of the key, gives
                // false.
                Assert.Equal("true", check(signerKey, Keys.PrivateEncrypt("signer", commonKey)).status);
                Assert.Equal("false", check(Keys.PublicKey("other"), Keys.PrivateEncrypt("signer", commonKey)).status);
                Assert.Equal("false", check(signerKey, Keys.PrivateEncrypt("signer", new byte[32])).status);

                // The key in the message, with no list.
                CallData inMessage = page.Call("getEncryptedKey", signerKey);
                // With pub in the message, the common key comes back RSA-encrypted with PKCS#1
                // v1.5 padding (fOAEP false) to that key, so the signer's private key recovers it.
                Assert.Equal(commonKey, ((RSACryptoServiceProvider)Keys.Certificate(Keys.Signer).PrivateKey).Decrypt(Convert.FromBase64String(inMessage.message[0]), false));
            }
        }

        [Fact]
        public void PublicKeyInfo_IsTheDerOfTheKey_AlsoForA4096BitKey()
        {
            // openssl creates a self-signed certificate with a 4096-bit RSA key, named big, next
            // to the signer's.
            Keys.Run("openssl", "req -x509 -newkey rsa:4096 -nodes -keyout big.key -out big.crt -days 1 -subj /CN=big");
            foreach (string name in new[] { "signer", "big" })
            {
                Keys.Run("openssl", $"x509 -in {name}.crt -outform DER -out {name}.der");
                X509Certificate2 certificate = new X509Certificate2(Path.Combine(Keys.Dir, name + ".der"));
                // The DER built from each certificate's public key, in base64, must equal
                // Keys.PublicKey for the same name.
                Assert.Equal(Keys.PublicKey(name), Convert.ToBase64String(new AsnUtil().CreateASN1PublicKeyInfo(certificate.PublicKey)));
            }
        }

        [Fact]
        public void EncryptedKey_Errors_HaveTheirCodes()
        {
            using (Page page = new Page())
            {
                CallData get(string pub) => page.Call("getEncryptedKey", new[] { "" }, Page.Item("pub", pub));
                // Text that is not base64 gives e21-003, and base64 that holds no key gives
                // e21-004.
                Assert.Equal("e21-003", Page.Code(get("not base64!")));
                Assert.Equal("e21-004", Page.Code(get(Keys.B64("not a key"))));
                // t_mode is static and shared by every test. It is set back in finally even if the
                // assert fails, and the e21-002 answer to an empty pub is checked only while it is
                // false.
                AppServer.t_mode = false;
                try
                {
                    Assert.Equal("e21-002", Page.Code(get("")));
                }
                finally
                {
                    AppServer.t_mode = true;
                }
                // A pub with no comkey gives e22-002; a pub and comkey that are not base64 give
                // e22-003.
                Assert.Equal("e22-002", Page.Code(page.Call("checkEncryptedKey", new[] { "" }, Page.Item("pub", Keys.PublicKey("signer")))));
                Assert.Equal("e22-003", Page.Code(page.Call("checkEncryptedKey", new[] { "" }, Page.Item("pub", "!"), Page.Item("comkey", "!"))));
            }
        }

        [Fact]
        public void SignerChange_MovesTheCertificates()
        {
            using (Page page = new Page())
            {
                Keys.LogIn(page);
                // The shared ClientData: its three certificate fields show the effect of each
                // command.
                ClientData data = AppServer.clientData;
                string first = data.certificate.Thumbprint, second = Keys.Certificate(Keys.Other).Thumbprint;

                // The current certificate moves to oldCertificate and the current one is cleared.
                page.Call("createAndSetNewSigner", "");
                Assert.Equal(new[] { first, null }, new[] { data.oldCertificate?.Thumbprint, data.certificate?.Thumbprint });
                Keys.LogIn(page, Keys.Other);
                // After the other signer logs in, setOldSigner makes the old certificate current
                // again, keeps the newly loaded one as newCertificate and leaves oldCertificate
                // set.
                page.Call("setOldSigner", "");
                Assert.Equal(new[] { first, second, first }, new[] { data.certificate.Thumbprint, data.newCertificate.Thumbprint, data.oldCertificate.Thumbprint });
                // Discarding the new signer keeps the restored current one and clears both new and
                // old.
                page.Call("discardNewSigner", "");
                Assert.Equal(new[] { first, null, null }, new[] { data.certificate.Thumbprint, data.newCertificate?.Thumbprint, data.oldCertificate?.Thumbprint });

                page.Call("createAndSetNewSigner", "");
                Keys.LogIn(page, Keys.Other);
                page.Call("setOldSigner", "");
                // Makes the new certificate current and clears both new and old.
                page.Call("discardOldAndSetNewSigner", "");
                Assert.Equal(new[] { second, null, null }, new[] { data.certificate.Thumbprint, data.newCertificate?.Thumbprint, data.oldCertificate?.Thumbprint });
                // Unloads the other signer so later tests don't start with it.
                page.Call("clearPinNo", "");
            }
        }

        [Fact]
        public void InitICCard_WithoutTheCard_MakesESignAvailable()
        {
            using (Page page = new Page())
            {
                Assert.Equal("false", page.Call("isESignAvailable", "").status);
                // initICCard answers false with no card, yet isESignAvailable is true afterwards.
                Assert.Equal("false", page.Call("initICCard", "").status);
                Assert.Equal("true", page.Call("isESignAvailable", "").status);
            }
        }

        [Fact]
        public void IsInCertificateValidity_FollowsTheShiftedTime()
        {
            using (Page page = new Page())
            {
                page.Call("clearPinNo", "");
                // With no certificate loaded, the answer is false.
                Assert.Equal("false", page.Call("isInCertificateValidity", "").status);
                Keys.LogIn(page);
                Assert.Equal("true", page.Call("isInCertificateValidity", "").status);
                // A two-day shift puts the signer's certificate out of validity. The shift is
                // removed again so that later tests run on the unshifted clock.
                page.Call("setTime", SessionTests.ServerTime(TimeSpan.FromDays(2)));
                Assert.Equal("false", page.Call("isInCertificateValidity", "").status);
                page.Call("setTime", SessionTests.ServerTime(TimeSpan.Zero));
            }
        }
    }
}
