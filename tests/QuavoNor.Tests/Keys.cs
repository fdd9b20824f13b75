/*
 * Makes keys and certificates with openssl in a new temp folder for each test run and deletes that
 * folder when the domain unloads. The four PKCS#12 fields are created when the class is first
 * used, each with password Pin. Run executes tools in that folder and fails the test on a nonzero
 * exit or a timeout. The other helpers convert Base64 and UTF-8, decrypt AES, fetch the common
 * key, and drive the PIN dialog and verify calls through a Page as the page would.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace QuavoNor.Tests
{
    /// <summary>
    /// Keys and certificates made with openssl for the tests, and the steps the page and the
    /// user take with them.
    /// </summary>
    public static class Keys
    {
        public const string Pin = "test-pin";

        /// <summary>
        /// Static initializers run in textual order, so Dir must stay above Signer and the other
        /// P12 fields that run openssl in it.
        /// </summary>
        public static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "quavonor-tests-" + Guid.NewGuid().ToString("N"))).FullName;

        static Keys()
        {
            AppDomain.CurrentDomain.DomainUnload += (sender, e) => Directory.Delete(Dir, true);
        }

        /// <summary>An RSA 2048 signing certificate, valid for one day from now.</summary>
        public static readonly string Signer = P12("signer", "critical,digitalSignature,nonRepudiation", 1);

        public static readonly string Other = P12("other", "critical,digitalSignature", 365);

        public static readonly string NoSign = P12("nosign", "critical,keyEncipherment", 365);

        /// <summary>
        /// newKey makes this one an EC key on P-256 instead of RSA 2048.
        /// </summary>
        public static readonly string Ecdsa = P12("ecdsa", "critical,digitalSignature", 365, "ec -pkeyopt ec_paramgen_curve:prime256v1");

        public static string Run(string program, string arguments, Dictionary<string, string> environment = null)
        {
            // The working folder is Dir, so the bare file names the commands use, such as
            // signer.key, resolve there.
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (KeyValuePair<string, string> pair in environment ?? new Dictionary<string, string>())
            {
                start.EnvironmentVariables[pair.Key] = pair.Value;
            }
            using (Process process = Process.Start(start))
            {
                // Both pipes are read asynchronously before waiting, so a full output buffer
                // cannot block the tool.
                Task<string> output = process.StandardOutput.ReadToEndAsync(), errors = process.StandardError.ReadToEndAsync();
                // After two minutes the process is killed and the assertion below fails with its
                // output.
                bool exited = process.WaitForExit(120000);
                if (!exited)
                {
                    process.Kill();
                }
                Assert.True(exited && process.ExitCode == 0, program + " " + arguments + ": " + output.Result + errors.Result);
                return output.Result;
            }
        }

        /// <summary>Key, certificate and a PKCS#12 file with legacy algorithms, which Mono reads.</summary>
        public static string P12(string name, string keyUsage, int days, string newKey = "rsa:2048")
        {
            // For P12("signer", ..., 1) this writes signer.key (unencrypted, -nodes) and
            // signer.crt with CN=signer; the next line bundles them into signer.p12.
            Run("openssl", $"req -x509 -newkey {newKey} -nodes -keyout {name}.key -out {name}.crt -days {days} -subj /C=JP/O=QuavoNor/CN={name} -addext keyUsage={keyUsage}");
            Run("openssl", $"pkcs12 -export -legacy -in {name}.crt -inkey {name}.key -out {name}.p12 -passout pass:{Pin}");
            return Path.Combine(Dir, name + ".p12");
        }

        public static X509Certificate2 Certificate(string p12) => new X509Certificate2(p12, Pin, X509KeyStorageFlags.Exportable);

        /// <summary>The public key as the page sends it: Base64 of the DER SubjectPublicKeyInfo.</summary>
        public static string PublicKey(string name)
        {
            Run("openssl", $"pkey -in {name}.key -pubout -outform DER -out {name}.pub");
            return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Dir, name + ".pub")));
        }

        /// <summary>The RSA private-key operation with PKCS#1 v1.5 padding on raw data.</summary>
        public static string PrivateEncrypt(string name, byte[] data)
        {
            // data.bin and data.sig are overwritten on each call, so calls must not overlap.
            File.WriteAllBytes(Path.Combine(Dir, "data.bin"), data);
            Run("openssl", $"pkeyutl -sign -inkey {name}.key -in data.bin -out data.sig -pkeyopt rsa_padding_mode:pkcs1");
            return Convert.ToBase64String(File.ReadAllBytes(Path.Combine(Dir, "data.sig")));
        }

        public static string B64(string xml) => Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));

        public static string Text(string b64) => Encoding.UTF8.GetString(Convert.FromBase64String(b64));

        /// <summary>
        /// ECB with the given key and the default PKCS7 padding; a wrong key usually fails on that
        /// padding.
        /// </summary>
        public static string AesDecrypt(string b64, byte[] key)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Key = key;
                byte[] data = Convert.FromBase64String(b64);
                return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>The common key, as the page gets it: under RSA from getEncryptedKey.</summary>
        public static byte[] CommonKey(Page page)
        {
            // The signer's public key is sent, so only Signer's private key can open the reply;
            // Decrypt with false uses PKCS#1 v1.5 padding.
            CallData reply = page.Call("getEncryptedKey", new[] { "" }, Page.Item("pub", PublicKey("signer")));
            return ((RSACryptoServiceProvider)Certificate(Signer).PrivateKey).Decrypt(Convert.FromBase64String(reply.message[0]), false);
        }

        /// <summary>The user loads a PKCS#12 file in the PIN dialog, unless one is loaded.</summary>
        public static void LogIn(Page page, string p12 = null)
        {
            // When a certificate is already loaded the dialog is skipped and p12 is ignored.
            if (page.Call("hasPinNo", "").status == "true")
            {
                return;
            }
            page.Send("showPinDialog", new[] { "" });
            Form dialog = TheProgram.WaitForForm<PinDialogForm>();
            TheProgram.SetText(dialog, "FileNameTextBox", p12 ?? Signer);
            TheProgram.SetText(dialog, "PinTextBox", Pin);
            TheProgram.Click(dialog, "authenticationButton");
            Assert.Equal("true", page.Reply().status);
        }

        /// <summary>verify, then verifyGetMessage, as the page runs them.</summary>
        public static string[] Verify(Page page, string signedB64)
        {
            // verify's own answer is not used; the page reads the outcome from verifyGetMessage.
            page.Call("verify", signedB64);
            return page.Call("verifyGetMessage", "").message;
        }
    }
}
