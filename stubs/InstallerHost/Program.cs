// Stand-in for the installer's host (the setup program's custom action), which is not rebuilt here:
// it gives the [RunInstaller] classes of an installed QuavoNor.exe a Context holding the given
// KEY=VALUE parameters and assemblypath, and calls Install then Commit.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace InstallerHost
{
    public static class Program
    {
        /// <summary>InstallerHost.exe &lt;installed QuavoNor.exe&gt; [KEY=VALUE ...]</summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: InstallerHost.exe <installed QuavoNor.exe> [KEY=VALUE ...]");
                return 2;
            }
            string path = Path.GetFullPath(args[0]);
            foreach (Type type in Assembly.LoadFrom(path).GetTypes())
            {
                RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (run == null || !run.RunInstaller)
                {
                    continue;
                }
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = new InstallContext();
                foreach (string pair in args.Skip(1))
                {
                    int equal = pair.IndexOf('=');
                    installer.Context.Parameters[pair.Substring(0, equal)] = pair.Substring(equal + 1);
                }
                installer.Context.Parameters["assemblypath"] = path;
                IDictionary state = new Hashtable();
                installer.Install(state);
                installer.Commit(state);
            }
            return 0;
        }
    }
}
