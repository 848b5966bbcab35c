/*
 * Checks the harness monitor by giving it copies of sleep to watch, under the names it looks for.
 * One test runs the monitor as deploy.sh lays it out, one starts a second monitor beside one
 * already running, and one calls the timer handler directly on hand-built ProgramDetails to see
 * which programs it starts. Dispose kills every process name the tests use.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Monitor = PV2HarnessMonitor.PV2HarnessMonitor;

[Collection("processes")]
public class MonitorTests : IDisposable
{
    readonly string dir = Native.TempDir();

    public void Dispose()
    {
        Native.KillAll("Tick1", "Tick2", "Tick3", "Sleeper", "PV2Monitor");
    }

    [Fact]
    public void DeployedMonitorStartsListedProgramWithItsArgument()
    {
        string deploy = Native.Deploy();
        // The first line names an exe that does not exist and the second has no separator; neither
        // may stop the third, whose argument 300 must reach Sleeper.
        File.WriteAllText(Path.Combine(deploy, "PV2Monitor.txt"), "Missing;Nothing.exe\nno separator here\nSleeper;Sleeper.exe;300\n");
        File.Copy("/bin/sleep", Path.Combine(deploy, "Sleeper.exe"), true);
        using (Process monitor = Process.Start(Path.Combine(deploy, "PV2Monitor.exe")))
        {
            Assert.True(Native.WaitFor("Sleeper", 15));
            Assert.Equal("300", Native.Args(Process.GetProcessesByName("Sleeper").Single()));
            // A second later there is still one Sleeper, so a program already running is not
            // started again.
            Thread.Sleep(1000);
            Assert.Single(Process.GetProcessesByName("Sleeper"));
        }
    }

    [Fact]
    public void SecondMonitorStartsNothing()
    {
        Native.Start(Native.TempDir(), "PV2Monitor", "300");
        string exe = Path.Combine(dir, "PV2Monitor.exe");
        File.Copy(typeof(Monitor).Assembly.Location, exe);
        File.WriteAllText(Path.Combine(dir, "PV2Monitor.txt"), "Sleeper;Sleeper.exe;300\n");
        File.Copy("/bin/sleep", Path.Combine(dir, "Sleeper.exe"));
        using (Process second = Process.Start("mono", exe))
        {
            // It waits at its message box; without the check it would fail to find its list.
            Assert.False(Native.WaitFor("Sleeper", 5));
            Assert.False(second.HasExited);
            second.Kill();
            second.WaitForExit();
        }
    }

    [Fact]
    public void TickKeepsRestartRules()
    {
        Native.Start(dir, "Tick1", "300");
        File.Copy("/bin/sleep", Path.Combine(dir, "Tick2.exe"));
        File.Copy("/bin/sleep", Path.Combine(dir, "Tick3.exe"));
        // Each entry last ran one second longer ago than RESTART_TIME_SECONDS, so the restart wait
        // is over for all four.
        DateTime old = DateTime.Now.AddSeconds(-(Monitor.RESTART_TIME_SECONDS + 1));
        var running = new Monitor.ProgramDetails { ProcessName = "Tick1", ExeName = "Tick1.exe", Args = "300", dtLastRun = old };
        var missing = new Monitor.ProgramDetails { ProcessName = "Missing", ExeName = "Missing.exe", dtLastRun = old };
        var gone = new Monitor.ProgramDetails { ProcessName = "Tick2", ExeName = "Tick2.exe", Args = "300", dtLastRun = old };
        var vanished = new Monitor.ProgramDetails { ProcessName = "Tick3", ExeName = "Tick3.exe", Args = "300", fRunningAtLastCheck = true, dtLastRun = old };
        Monitor.inputDir = dir;
        Monitor.aPrograms.Clear();
        Monitor.aPrograms.AddRange(new[] { running, missing, gone, vanished });

        // Called as the timer would call it: Tick1 runs, Missing has no exe, Tick2 stopped before
        // the last check and Tick3 stopped since it; only Tick2 is started, and Tick3 gets a new
        // dtLastRun instead.
        Monitor.PV2MonitorTick(null, null);

        Assert.True(running.fRunningAtLastCheck);
        Assert.Single(Process.GetProcessesByName("Tick1"));
        Assert.False(missing.fRunningAtLastCheck);
        Assert.True(gone.fRunningAtLastCheck);
        Assert.True(Native.WaitFor("Tick2", 5));
        Assert.False(vanished.fRunningAtLastCheck);
        Assert.True(vanished.dtLastRun > old);
        Assert.Empty(Process.GetProcessesByName("Tick3"));
    }
}
