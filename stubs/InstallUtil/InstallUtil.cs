// Stand-in for the setup host (InstallUtil), which Mono cannot be: InstallUtil.exe [/u] [/Name=Value ...] Assembly.dll
// creates each [RunInstaller(true)] Installer in the assembly with a Context holding the /Name=Value
// pairs, then installs and commits (rolling back when the install throws) or, with /u, uninstalls.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.Reflection;

class InstallUtil
{
    static int Main(string[] args)
    {
        bool uninstall = args.Contains("/u", StringComparer.OrdinalIgnoreCase);
        InstallContext context = new InstallContext(null, new string[0]);
        foreach (string arg in args.Where(a => a.StartsWith("/") && a.Contains("=")))
            context.Parameters[arg.Substring(1, arg.IndexOf('=') - 1)] = arg.Substring(arg.IndexOf('=') + 1);
        foreach (Type type in Assembly.LoadFrom(args.Last()).GetTypes().Where(t => typeof(Installer).IsAssignableFrom(t)
            && t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(r => r.RunInstaller)))
        {
            Installer installer = (Installer)Activator.CreateInstance(type);
            installer.Context = context;
            IDictionary state = new Hashtable();
            if (uninstall)
            {
                // Mono's Installer.Uninstall does not raise BeforeUninstall itself.
                typeof(Installer).GetMethod("OnBeforeUninstall", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state });
                installer.Uninstall(state);
                continue;
            }
            try
            {
                installer.Install(state);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(type.FullName + ": install failed: " + e);
                installer.Rollback(state);
                return 1;
            }
            installer.Commit(state);
        }
        return 0;
    }
}
