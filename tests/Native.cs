/*
 * Helpers the test classes share for paths, a single deploy.sh run and processes found by name,
 * along with the collection that runs those classes one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

// Native processes for the tests: copies of /bin/sleep under the names that the code looks for.
static class Native
{
    static string deploy;

    public static string Root
    {
        get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../..")); }
    }

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // The monitor deployed the way the README deploys it, made once per run.
    public static string Deploy()
    {
        // The deployed folder is cached in a static field, so every test in the run shares one
        // deployment.
        if (deploy == null)
        {
            string dir = TempDir();
            using (Process p = Process.Start("sh", "\"" + Path.Combine(Root, "deploy.sh") + "\" " + dir))
            {
                p.WaitForExit();
                if (p.ExitCode != 0)
                    throw new Exception("deploy.sh failed");
            }
            deploy = dir;
        }
        return deploy;
    }

    public static Process Start(string dir, string name, string args)
    {
        string exe = Path.Combine(dir, name + ".exe");
        File.Copy("/bin/sleep", exe, true);
        Process p = Process.Start(exe, args);
        WaitFor(name, 5);
        return p;
    }

    public static bool WaitFor(string name, int seconds)
    {
        // Polls ten times a second, so WaitFor(name, 5) tries 50 times, about five seconds, before
        // giving false.
        for (int i = 0; i < seconds * 10; i++)
        {
            if (Process.GetProcessesByName(name).Length > 0)
                return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public static string Args(Process p)
    {
        // Linux only: cmdline holds the arguments split by NUL bytes, and entry 1 is the first one
        // after the program path.
        return File.ReadAllText("/proc/" + p.Id + "/cmdline").Split('\0')[1];
    }

    public static void KillAll(params string[] names)
    {
        foreach (Process p in names.SelectMany(Process.GetProcessesByName))
        {
            // A process that exits between the lookup and Kill throws InvalidOperationException,
            // which is ignored.
            try { p.Kill(); p.WaitForExit(); } catch (InvalidOperationException) { }
        }
    }
}

[Xunit.CollectionDefinition("processes", DisableParallelization = true)]
public class ProcessCollection { }
