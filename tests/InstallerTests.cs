using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CustomPVInstall;
using Microsoft.Win32;
using Xunit;

[Collection("processes")]
public class InstallerTests : IDisposable
{
    const string Server = "Server=.\\sqlexpress;Integrated Security=true";
    static readonly string Dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomPVInstall.dll");
    readonly List<string> boxes = new List<string>();
    DialogResult answer = DialogResult.OK;
    volatile bool done;
    readonly Thread answering;

    // The machine's side: a fresh copy of the registry seed, the SQL client's NTLM credentials and
    // the SQL Server stand-in, once per run.
    static InstallerTests()
    {
        string registry = Native.TempDir();
        foreach (string file in Directory.GetFiles(Path.Combine(Native.Root, "stubs/registry"), "*", SearchOption.AllDirectories))
        {
            string copy = registry + file.Substring(Path.Combine(Native.Root, "stubs/registry").Length);
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        Environment.SetEnvironmentVariable("NTLM_USER_FILE", Path.Combine(Native.Root, "stubs/ntlm_user"));
        // The server runs in this process on a background thread, so it ends with the test run;
        // the one-second sleep gives it time to open its ports, with no readiness check.
        new Thread(() => AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlExpress.exe"))) { IsBackground = true }.Start();
        Thread.Sleep(1000);
    }

    public InstallerTests()
    {
        answering = new Thread(Answer) { IsBackground = true };
        answering.Start();
        // Each test first calls RemoveDatabase with an empty connection, waits 300 ms so Answer
        // can note any box it raised, then clears those notes so asserts see only the test's own
        // boxes.
        new CreateDB().RemoveDatabase(new SqlConnection());
        Thread.Sleep(300);
        lock (boxes)
            boxes.Clear();
    }

    public void Dispose()
    {
        done = true;
        answering.Join();
        Native.KillAll("PV2Monitor", "Harness", "Sleeper");
    }

    // Answers every message box as a person would, noting what it said.
    void Answer()
    {
        // msgbox_text is a private field of Mono's nested MessageBoxForm; its declaring type also
        // picks the message boxes out of all open forms.
        FieldInfo text = typeof(MessageBox).GetNestedType("MessageBoxForm", BindingFlags.NonPublic).GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
        // A box stays in OpenForms until its close is handled, so this set keeps it from being
        // recorded and answered twice.
        var answered = new HashSet<Form>();
        while (!done)
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => text.DeclaringType.IsInstanceOfType(f) && answered.Add(f)).ToList())
            {
                lock (boxes)
                    boxes.Add((string)text.GetValue(box));
                // Setting DialogResult on the form's own thread closes the modal box, and the
                // installer's MessageBox.Show gets that result.
                box.BeginInvoke((Action)(() => box.DialogResult = answer));
            }
            Thread.Sleep(50);
        }
    }

    static int Host(params string[] args)
    {
        // The assembly path goes last because the host loads args.Last(); the host's 0 or 1 is the
        // exit code the tests assert.
        return AppDomain.CurrentDomain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InstallUtil.exe"), args.Concat(new[] { Dll }).ToArray());
    }

    static void Sql(string text)
    {
        using (SqlConnection con = new SqlConnection(Server))
        {
            con.Open();
            new SqlCommand(text, con).ExecuteNonQuery();
        }
    }

    static VersionCheck Version()
    {
        return new CreateDB().CheckVersion(new SqlConnection(), new Version());
    }

    [Fact]
    public void InstallCreatesDatabaseAndCommitStartsMonitor()
    {
        Assert.Equal(0, Host("/TargetDir=" + Native.Deploy() + "/"));
        Assert.Equal(VersionCheck.Equal, Version());
        // Error 2714 shows that an object named GetAppInfo already exists in VibeModel.
        Assert.Equal(2714, Assert.Throws<SqlException>(() => Sql("create procedure VibeModel..GetAppInfo as select 1")).Number);
        Assert.True(Native.WaitFor("PV2Monitor", 10));
        Assert.Empty(boxes);
    }

    [Fact]
    public void InstallOverEqualDatabaseKeepsTargetDir()
    {
        string dir = Native.TempDir() + "/";
        Assert.Equal(0, Host("/TargetDir=" + dir));
        CreateDB installer = new CreateDB { Context = new InstallContext(null, new string[0]) };
        installer.Context.Parameters["TargetDir"] = dir;
        IDictionary state = new Hashtable();
        // A second Install run directly over the equal database must still save the TargetDir it
        // was given.
        installer.Install(state);
        Assert.Equal(dir, state["TargetDir"]);
        Assert.Equal(VersionCheck.Equal, Version());
        Assert.Empty(boxes);
    }

    [Fact]
    public void TooOldDatabaseIsReplacedOnOkAndKeptOnCancel()
    {
        Sql("create database VibeModel");
        // An AppInfo table without rows reads as DatabaseTooOld; Cancel on the box ends the
        // install with 1 and keeps it, OK replaces it, and each run shows the box once.
        Sql("create table VibeModel..AppInfo (property nvarchar(50), value nvarchar(50))");
        Assert.Equal(VersionCheck.DatabaseTooOld, Version());
        answer = DialogResult.Cancel;
        Assert.Equal(1, Host("/TargetDir=" + Native.TempDir() + "/"));
        Assert.Equal(VersionCheck.DatabaseTooOld, Version());

        answer = DialogResult.OK;
        Assert.Equal(0, Host("/TargetDir=" + Native.TempDir() + "/"));
        Assert.Equal(VersionCheck.Equal, Version());
        Assert.Equal(2, boxes.Count(b => b.StartsWith("Database is too old")));
    }

    [Fact]
    public void InstallFailsWithoutSqlExpress()
    {
        // The copied registry lasts the whole run, so the edition is restored in finally even when
        // the assert fails.
        RegistryKey setup = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\MSSQL.1\\Setup", true);
        setup.SetValue("Edition", "Standard Edition");
        setup.Flush();
        try
        {
            Assert.Equal(1, Host("/TargetDir=" + Native.TempDir() + "/"));
        }
        finally
        {
            setup.SetValue("Edition", "Express Edition");
            setup.Flush();
        }
        Assert.Equal("Error SQL Express is not installed!", boxes.First());
        Assert.Equal(VersionCheck.DatabaseNotFound, Version());
    }

    [Fact]
    public void RollbackRemovesTheDatabaseThisInstallCreated()
    {
        RegistryKey names = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL", true);
        // A number in place of the instance's key name makes Host return 1; afterwards no database
        // and no box may remain.
        names.SetValue("SQLEXPRESS", 1);
        names.Flush();
        try
        {
            Assert.Equal(1, Host("/TargetDir=" + Native.TempDir() + "/"));
        }
        finally
        {
            names.SetValue("SQLEXPRESS", "MSSQL.1");
            names.Flush();
        }
        Assert.Equal(VersionCheck.DatabaseNotFound, Version());
        Assert.Empty(boxes);
    }

    [Fact]
    public void UninstallKillsMonitor()
    {
        Native.Start(Native.TempDir(), "PV2Monitor", "300");
        Assert.Equal(0, Host("/u"));
        Thread.Sleep(500);
        Assert.Empty(System.Diagnostics.Process.GetProcessesByName("PV2Monitor"));
    }

    [Fact]
    public void ScriptsAndChecksReportServerErrors()
    {
        CreateDB installer = new CreateDB();
        Sql("create database VibeModel");
        // An empty VibeModel gives error 208 for the object the check reads, so Version reports
        // Failed; creating it again gives 1801 and the second removal 3701.
        Assert.Equal(VersionCheck.Failed, Version());
        Assert.False(installer.RunScript(new SqlConnection(Server), Resources().GetString("CreateVibeModel")));
        Assert.True(installer.RunScript(new SqlConnection(Server), Resources().GetString("RemoveVibeModel")));
        Assert.False(installer.RunScript(new SqlConnection(Server), Resources().GetString("RemoveVibeModel")));
        Thread.Sleep(300);
        // Each box starts with the server's error number; the 300 ms sleep lets Answer record the
        // last box first.
        Assert.Equal(new[] { "208", "1801", "3701" }, boxes.Select(b => b.Split(' ')[0]));
    }

    static System.Resources.ResourceManager Resources()
    {
        return new System.Resources.ResourceManager("CustomPVInstall.Properties.Resources", typeof(CreateDB).Assembly);
    }
}
