/*
 * Keeps the programs listed in PV2Monitor.txt, which sits beside this executable, running in the
 * monitor's own user session. Main exits if another copy of the monitor is already running in the
 * same session. Otherwise it reads the file into the shared static list aPrograms, runs one check
 * straight away, then repeats it on a Forms timer inside a message loop. Each check takes one
 * snapshot of all processes and, for each program, marks it running, records when it was first
 * seen stopped, or relaunches it. The fRunningAtLastCheck and dtLastRun fields carry that state
 * from one tick to the next.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace PV2HarnessMonitor
{
    class PV2HarnessMonitor
    {
        /// <summary>
        /// With 30-second ticks and a 15-second threshold, a program that stops is relaunched on
        /// the second tick in a row that finds it missing.
        /// </summary>
        public const int SLEEP_TIME_SECONDS = 30; // check every thirty seconds
        public const double RESTART_TIME_SECONDS = 15.0; // if off for fifteen seconds, restart

        /// <summary>
        /// The last two fields are rewritten on every tick and hold each program's state between
        /// ticks.
        /// </summary>
        public class ProgramDetails
        {
            public string ProcessName;        // The name in the Task Manager - Image Name
            public string ExeName;            // the relative path of the exe with the extension
            public string Args;               // The arguments                
            public bool fRunningAtLastCheck;  // the last check returned running
            public DateTime dtLastRun;        // The last time it was running
        }


        /// <summary>
        /// Filled once in Main before the timer starts; ticks only update the entries already in
        /// it.
        /// </summary>
        static public List<ProgramDetails> aPrograms = new List<ProgramDetails>();
        /// <summary>
        /// Both the config file and each ExeName are resolved against this directory.
        /// </summary>
        public static string inputDir;

        [STAThread]
        static void Main()
        {
            // first check to see if the monitor is already running
            // then check to see if harnesses are running
            //
            Process proc = Process.GetCurrentProcess();
            // Matching by name also finds copies of this monitor running in other sessions, which
            // the loop below ignores.
            Process[] processes = Process.GetProcessesByName(proc.ProcessName);
            if (processes.Length > 1)
            {
                foreach (Process p in processes)
                {
                    // Skip ourselves; only another instance in the same session counts.
                    if (p.Id != proc.Id && p.SessionId == proc.SessionId)
                    {
                        // Returning here ends Main before the timer or message loop starts, so the
                        // process exits.
                        MessageBox.Show("DorroTor Monitor is already running " + p.SessionId + " is equal to " + proc.SessionId);
                        return;
                    }
                }
            }
            inputDir = proc.MainModule.FileName;
            inputDir = Path.GetDirectoryName(inputDir);
            // Makes relative paths resolve against the executable's folder rather than the launch
            // folder.
            Directory.SetCurrentDirectory(inputDir);
            // now open the program file and get the programs
            //
            {
                string fileName = inputDir + "\\PV2Monitor.txt";
                using (StreamReader sr = new StreamReader(fileName))
                {
                    string sLine;
                    ProgramDetails pd;
                    while ((sLine = sr.ReadLine()) != null)
                    {
                        // get ProcessName
                        // Get ExeName
                        // Get Args

                        pd = new ProgramDetails();
                        // A line such as worker;bin\worker.exe;-q gives process name worker, exe
                        // bin\worker.exe and args -q; lines without a semicolon are skipped, and
                        // fields after the third are ignored.
                        string[] toks = sLine.Split(';');
                        if (toks.Length > 1)
                        {
                            pd.ProcessName = toks[0];
                            pd.ExeName = toks[1];
                            pd.fRunningAtLastCheck = false;
                            // Back-dating by an hour with the flag false makes the first tick
                            // treat a missing program as long stopped and start it at once.
                            pd.dtLastRun = System.DateTime.Now.AddHours(-1.0);
                            aPrograms.Add(pd);
                            if (toks.Length > 2)
                            {
                                // Args stays null when the line has no third field.
                                pd.Args = toks[2];
                            }                            
                        }
                    }
                }
            }
            //
            // Start a infinity loop
            //

            Timer MyTimer = new Timer();
            MyTimer.Interval = (SLEEP_TIME_SECONDS * 1000);  // 30 secs
            MyTimer.Tick += new EventHandler(PV2MonitorTick);
            // The first check runs now rather than waiting 30 seconds for the first tick.
            PV2MonitorTick(null, null);
            MyTimer.Start();

            // This message loop has no form; it keeps the thread alive so the Forms timer can
            // raise Tick on it.
            Application.Run();
        }

        public static void PV2MonitorTick(Object sender, EventArgs Args)
        {
            Process proc = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcesses();

            foreach (ProgramDetails pd in aPrograms)
            {
                if (IsProcessRunning(proc.SessionId, pd, processes))
                {
                    pd.fRunningAtLastCheck = true;
                }
                else
                {
                    DateTime dtNow = System.DateTime.Now;
                    // First miss after a running check: stamp the time, but do not restart yet.
                    if (pd.fRunningAtLastCheck == true)
                    {
                        pd.fRunningAtLastCheck = false;
                        pd.dtLastRun = dtNow; // start the timer now when it goes off
                    }
                    else
                    {
                        pd.fRunningAtLastCheck = false;
                        // For example, if a stop is stamped at t and the next tick comes at t+30
                        // s, 30 > 15 and the program is relaunched.
                        TimeSpan ts = dtNow - pd.dtLastRun;
                        if (ts.TotalSeconds > RESTART_TIME_SECONDS) // if last run is greater then X seconds restart
                        {
                            try
                            {
                                ProcessStartInfo procinfo = new ProcessStartInfo(inputDir + '\\' + pd.ExeName, pd.Args);
                                procinfo.WorkingDirectory = inputDir;
                                Process.Start(procinfo);
                            }
                            catch (System.ComponentModel.Win32Exception e)
                            {
                                System.Diagnostics.Debug.WriteLine(e.StackTrace);
                                // After a failed launch the flag stays false and dtLastRun is
                                // unchanged, so the next tick tries again.
                                continue;
                            }
                            catch (System.IO.FileLoadException exc)
                            {
                                System.Diagnostics.Debug.WriteLine(exc.StackTrace);
                                continue;
                            }
                            // Set without checking the new process, so one that exits at once goes
                            // through the stamp-then-wait cycle again before it is relaunched.
                            pd.fRunningAtLastCheck = true; // lets assume they are running good
                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Returns true at the first process in the given session whose name matches, ignoring
        /// case, and false if there is none.
        /// </summary>
        private static bool IsProcessRunning(int SessionId, ProgramDetails pd, Process[] processes)
        {
            bool ret = false;
            for (int i = 0; i < processes.Length; i++)
            {
                if (processes[i].SessionId == SessionId)
                {
                    string sName;
                    try
                    {
                        sName = processes[i].ProcessName;
                    }
                    catch (InvalidOperationException)
                    {
                        // Reading the name of a process that exited after the snapshot throws, so
                        // that process is skipped.
                        continue; // it ended after the snapshot was taken
                    }
                    if (sName.ToLower().Equals(pd.ProcessName.ToLower()))
                    {
                        ret = true;
                        break;
                    }
                }
            }
            return (ret);

        }
    }
}
