// Stand-in for the installutil host: InstallUtil.exe [/u] [/name=value ...] assembly
// Creates each public installer of the assembly marked RunInstaller(true) and runs Install then
// Commit (on a failure: Rollback and exit code 1), or Uninstall with /u.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;

namespace InstallUtil
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            bool uninstall = args.Contains("/u") || args.Contains("-u");
            string assemblyPath = Path.GetFullPath(args.Last());
            InstallContext context = new InstallContext(args);
            context.Parameters["assemblypath"] = assemblyPath;
            foreach (Type type in Assembly.LoadFrom(assemblyPath).GetExportedTypes())
            {
                RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
                if (!typeof(Installer).IsAssignableFrom(type) || runInstaller == null || !runInstaller.RunInstaller) continue;
                Installer installer = (Installer)Activator.CreateInstance(type);
                installer.Context = context;
                // Each installer gets a fresh, empty state that is never saved, so Uninstall
                // receives none of what Install stored, unlike installutil, which keeps that state
                // in an .InstallState file beside the assembly.
                IDictionary savedState = new Hashtable();
                if (uninstall)
                {
                    installer.Uninstall(savedState);
                    Console.WriteLine("{0}: uninstalled.", type.FullName);
                    continue;
                }
                try
                {
                    installer.Install(savedState);
                    installer.Commit(savedState);
                    Console.WriteLine("{0}: installed.", type.FullName);
                }
                catch (Exception e)
                {
                    Console.WriteLine("{0}: {1} Rolling back.", type.FullName, e.Message);
                    installer.Rollback(savedState);
                    return 1;
                }
            }
            return 0;
        }
    }
}
