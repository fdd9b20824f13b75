/*
 * Tests Installer1, mostly as the installer's host runs it. Install copies the build output, which
 * holds InstallerHost.exe and QuavoNor.exe, into a new folder under Keys.Dir and runs the host
 * there with mono. The tests then read the config file that Commit wrote and take the server
 * certificate back out of the machine root store. One test starts the installed program as its own
 * process to see it reads those settings; another runs Installer1 in process against a folder that
 * does not exist.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using Xunit;

namespace QuavoNor.Tests
{
    /// <summary>Installer1 run by the installer's host on a copy of the build output.</summary>
    public class InstallerTests
    {
        /// <summary>
        /// Only the top-level files are copied, and File.Copy throws on an existing name, so each
        /// folder name can be used once per run.
        /// </summary>
        private static string Install(string name, string parameters)
        {
            string folder = Directory.CreateDirectory(Path.Combine(Keys.Dir, name)).FullName;
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            Keys.Run("mono", $"{Path.Combine(folder, "InstallerHost.exe")} {Path.Combine(folder, "QuavoNor.exe")} {parameters}");
            return folder;
        }

        private static XmlDocument Config(string folder)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(folder, "QuavoNor.exe.config"));
            return config;
        }

        /// <summary>
        /// Returns the values in the order of the names; a missing setting makes SelectSingleNode
        /// give null and the lookup throw.
        /// </summary>
        private static string[] Settings(XmlDocument config, params string[] names) =>
            names.Select(n => config.SelectSingleNode($"//QuavoNor.Properties.Settings/setting[@name='{n}']/value").InnerText).ToArray();

        /// <summary>Takes the server's certificate out of the machine's root store; false if it was not there.</summary>
        private static bool RemoveRootCertificate(string folder)
        {
            // The thumbprint comes from the installed selfserver.pfx, which opens with
            // AppServer.CERT_PASSWORD.
            string thumbprint = new X509Certificate2(Path.Combine(folder, "selfserver.pfx"), AppServer.CERT_PASSWORD).Thumbprint;
            X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            // validOnly false finds the certificate even though it does not chain to a trusted
            // root.
            X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
            store.RemoveRange(found);
            store.Close();
            // All matches are removed, but the result is true only for exactly one, so a duplicate
            // added by Commit also fails the test.
            return found.Count == 1;
        }

        [Fact]
        public void Commit_WritesTheSettingsAndTheRootCertificate_AndTheProgramReadsThem()
        {
            // MODE=1 LEVEL=1 USEICCARD=1 must give admin, level 3 and card mode, with the icon and
            // certificate paths inside the install folder.
            string folder = Install("installed", "MODE=1 LEVEL=1 USEICCARD=1");
            XmlDocument config = Config(folder);
            Assert.Equal(new[] { "admin", "3", "True", "False", "False", folder + "/app.ico", folder + "/selfserver.pfx" },
                Settings(config, "mode", "level", "useICCard", "t_mode", "useDummyCert", "icon", "cert"));

            Assert.True(RemoveRootCertificate(folder));

            // Started from that folder (on a port of its own), the program is in card mode.
            config.SelectSingleNode("//setting[@name='s_port']/value").InnerText = "55444";
            config.Save(Path.Combine(folder, "QuavoNor.exe.config"));
            // Without the definition file, initICCard answers 123001 only in card mode, as in
            // CardTests A.
            File.Delete(CardTests.Card.DefinitionFile);
            using (Process program = Process.Start(new ProcessStartInfo("mono", Path.Combine(folder, "QuavoNor.exe")) { UseShellExecute = false }))
            {
                try
                {
                    // Connecting before the new process listens would fail, so the test waits for
                    // the port.
                    TheProgram.Until(() => TheProgram.Listening(55444));
                    using (Page page = new Page(55444))
                    {
                        Assert.Equal("123001", Page.Code(page.Call("initICCard", "")));
                    }
                }
                finally
                {
                    // Kill runs in finally so the second program does not outlive a failed
                    // assertion.
                    program.Kill();
                }
            }
        }

        [Fact]
        public void Commit_ThatCannotWriteTheSettings_ShowsWhyAndFails()
        {
            // assemblypath points into a folder that is never created, so Commit has no config
            // file to write.
            Installer1 installer = new Installer1 { Context = new InstallContext() };
            installer.Context.Parameters["assemblypath"] = Path.Combine(Keys.Dir, "not-installed", "QuavoNor.exe");
            Hashtable state = new Hashtable();
            installer.Install(state);
            Exception failure = null;
            // Commit blocks on its message box, so it runs on another thread while this one closes
            // the box and reads its text.
            Thread commit = new Thread(() => failure = Record.Exception(() => installer.Commit(state)));
            commit.Start();
            Assert.Contains("QuavoNor.exe.config", TheProgram.CloseMessageBox());
            // The commit thread must end within ten seconds of the box closing, and it must have
            // thrown.
            Assert.True(commit.Join(10000));
            Assert.NotNull(failure);
        }

        [Fact]
        public void Commit_WithNoParameters_WritesUserLevelOneAndNoCard()
        {
            string folder = Install("plain", "");
            Assert.Equal(new[] { "user", "1", "False" }, Settings(Config(folder), "mode", "level", "useICCard"));
            // The result is not checked here; the call only removes the certificate this install
            // added.
            RemoveRootCertificate(folder);
        }
    }
}
