/*
 * Runs as an installer custom action that prepares a local SQL Server Express instance for the
 * application. Install checks that an Express edition is registered, connects to .\sqlexpress with
 * Windows authentication, and compares the schema version stored in the VibeModel database with
 * this assembly's version. It then creates, replaces or keeps the database before running the
 * stored-procedure script, and sets the instance's LoginMode registry value, restarting its
 * service if that value changes. A DatabaseCreated entry in the saved state tells Rollback to drop
 * the database. A TargetDir entry lets Commit find and start the monitor executable.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.ComponentModel;
using System.Collections;
using System.Text.RegularExpressions;
using CustomPVInstall.Properties;
using Microsoft.Win32;
using System.ServiceProcess;
using System.Reflection;

namespace CustomPVInstall
{
    /// <summary>
    /// Outcome of comparing the VibeModel schema version with the assembly version; Install chooses
    /// a create, replace, keep or abort path from it.
    /// </summary>
    public enum VersionCheck
    {
        Failed,
        Equal,
        DatabaseIsMoreNew,
        DatabaseIsOlder,
        DatabaseTooOld,
        DatabaseNotFound
    }

	/// <summary>
	/// Lets installer tooling that scans this assembly find and run the class as a custom action.
	/// </summary>
	[RunInstaller(true)]
	public class CreateDB : System.Configuration.Install.Installer
	{
		private System.ComponentModel.IContainer components;

		public CreateDB()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Releases the designer container only on an explicit dispose, then lets the base
		/// installer release its own resources.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
        #endregion Component Designer generated code

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
            // TargetDir is stored by Install, so this key is absent if Install did not reach that
            // point. The file name is appended directly, so the value must already end in a path
            // separator.
            if (savedState.Contains("TargetDir"))
            {
                object oValue;
                string strPath = savedState["TargetDir"].ToString() + "PV2Monitor.exe";

                if (System.IO.File.Exists(strPath))
                {
                    RegistryKey pPolicySystem = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System");
                    oValue = pPolicySystem.GetValue("EnableLUA");
                    pPolicySystem.Close();

                    // The -1 default covers a missing or non-integer EnableLUA value, and in that
                    // case the executable is not started.
                    int nUAC = -1;
                    if (oValue != null && oValue is Int32)
                        nUAC = (int)oValue;
                    // The monitor starts only when the OS major version is 6 and EnableLUA reads
                    // exactly 0.
                    if (Environment.OSVersion.Version.Major == 6 && nUAC == 0)
                        System.Diagnostics.Process.Start(strPath);
                }
            }
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
            // Saved before any database work, so Commit can build the executable path even though
            // Install throws later.
            stateSaver.Add("TargetDir", Context.Parameters["TargetDir"].ToString());

            SqlConnection sqlCon = new SqlConnection();
            bool sqlServerExpressInstalled = IsSQLExpressInstalled();

            if (!sqlServerExpressInstalled)
            {
                MessageBox.Show("Error SQL Express is not installed!");
                throw new InstallException();
            }
            else
            {
                try
                {
                    // A new SqlConnection is never open here, so this check only matters if the
                    // code is moved to reuse a connection.
                    if (sqlCon.State == ConnectionState.Open)
                        sqlCon.Close();

                    sqlCon.ConnectionString = "Server=.\\sqlexpress;Integrated Security=true";
                    sqlCon.Open();
                }
                catch (SqlException e)
                {
                    MessageBox.Show("Failed to connect to SQL Server Express\n" + e.Number.ToString() + " " + e.Message);
                    throw new InstallException();
                }	
            }

            bool result = false;
            Version currentVersion = new Version();

            // CheckVersion opens and closes the connection itself, and the currentVersion argument
            // is not read afterwards.
            switch (CheckVersion(sqlCon, currentVersion))
            {
                case VersionCheck.Equal:
                    result = true;
                    break;

                case VersionCheck.Failed:
                    result = false;
                    break;

                case VersionCheck.DatabaseTooOld:
                    result = false;
                    // Choosing OK drops the whole database and recreates an empty schema, so
                    // existing data is lost.
                    DialogResult r = MessageBox.Show("Database is too old to upgrade. Select OK to removed old data or Cancel to end setup.", 
												"PersonalVibe Setup", MessageBoxButtons.OKCancel);					
				    if (r == DialogResult.OK)
				    {
					    result = RemoveDatabase(sqlCon);
					    if (result)
					    {
						    // The flag is recorded before the create script runs, so a Rollback
						    // after a partly failed script still drops the database.
						    stateSaver.Add("DatabaseCreated", true);
						    result = RunScript(sqlCon, Resources.CreateVibeModel);
					    }
				    }					
                    break;

                case VersionCheck.DatabaseIsMoreNew:
                    result = false;
                    MessageBox.Show("Setup program is older than database!");
                    break;

                case VersionCheck.DatabaseNotFound:
                    stateSaver.Add("DatabaseCreated", true);
                    result = RunScript(sqlCon, Resources.CreateVibeModel);
                    break;
                // For an older database, result stays false, so no stored procedures are created
                // and the method ends with InstallException after the login-mode step.
                case VersionCheck.DatabaseIsOlder:
                    break;
                default:
                    result = false;
                    break;
            }

            // Stored procedures are created only after the database is known to match or has just
            // been created.
            if (result)
            {
                result = RunScript(sqlCon, Resources.CreateSPs);
            }
            sqlCon.Close();

            RegistryKey pInstanceNames = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\Instance Names\\SQL");
            if (pInstanceNames == null)
                throw new InstallException();

            object oValue = pInstanceNames.GetValue("SQLEXPRESS");
            pInstanceNames.Close();
            // The instance name read here becomes part of the next registry path, for example
            // "...\<name>\MSSQLServer".
            if (oValue == null || !(oValue is string))
                throw new InstallException();
            string strInstance = (string) oValue;

            RegistryKey pLoginMode = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Microsoft SQL Server\\" + strInstance + "\\MSSQLServer", true); 
            oValue = pLoginMode.GetValue("LoginMode");
            if (oValue == null || !(oValue is Int32))
                throw new InstallException();

            int loginMode = (int)oValue;
            // A LoginMode change takes effect only after the service restarts, so the service is
            // stopped, waited on, and then started. Start is not waited on.
            if (loginMode != 2)
            {
                pLoginMode.SetValue("LoginMode", 2);

                ServiceController controller = new ServiceController();
                controller.MachineName = ".";
                controller.ServiceName = "MSSQL$SQLEXPRESS";
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped);
                controller.Start();
            }
            pLoginMode.Close();

            // The throw comes after the registry and service changes, so those changes stay in
            // place when the install fails.
            if (!result)
            {
                throw new InstallException();
            }
        }

        public override void Rollback(IDictionary savedState)
        {

            base.Rollback(savedState);
            // RemoveDatabase sets the connection string and opens this connection itself.
            SqlConnection sqlCon = new SqlConnection();
            // Only a database that this install created goes; one it found stays.
            if (savedState.Contains("DatabaseCreated"))
                RemoveDatabase(sqlCon);

        }
        /// <summary>
        /// Reopens the connection from scratch and runs the RemoveVibeModel script. It returns
        /// false on a connection failure or when any batch of the script fails.
        /// </summary>
        public bool RemoveDatabase(SqlConnection sqlCon)
        {
            try
            {
                if (sqlCon.State == ConnectionState.Open)
                    sqlCon.Close();
                sqlCon.ConnectionString = "Server=.\\sqlexpress;Integrated Security=true";
                sqlCon.Open();
            }
            catch (SqlException e)
            {
                MessageBox.Show("Fail to connect to SQL Server Express\n" + e.Number.ToString() + " " + e.Message);
                return false;
            }

            return RunScript(sqlCon, Resources.RemoveVibeModel);
        }
        /// <summary>
        /// Opens its own connection, counts VibeModel rows in master..sysdatabases, then reads the
        /// 'Schema Version' property from AppInfo. Any SQL or other exception is shown in a message
        /// box and reported as Failed.
        /// </summary>
        public VersionCheck CheckVersion(SqlConnection sqlCon, Version CurrentVersion)
        {

            SqlCommand sqlCom;

            try
            {
                if (sqlCon.State == ConnectionState.Open)
                    sqlCon.Close();

                sqlCon.ConnectionString = "Server=.\\sqlexpress;Integrated Security=true";
                sqlCon.Open();
            }
            catch (SqlException e)
            {
                MessageBox.Show("Fail to connect to SQL Server Express\n" + e.Number.ToString() + " " + e.Message);
                return VersionCheck.Failed;
            }

            AssemblyName assemblyName = Assembly.GetExecutingAssembly().GetName();

            try
            {
                // Count databases

                sqlCom = new SqlCommand("select count(*) from master..sysdatabases where name='VibeModel'", sqlCon);

                string count = sqlCom.ExecuteScalar().ToString();

                // ExecuteScalar returns the count as an int, so the text is compared with "0".
                if (count == "0")
                {
                    sqlCon.Close();
                    return VersionCheck.DatabaseNotFound;
                }

                // Get database version

                sqlCom = new SqlCommand("SELECT value from VibeModel..AppInfo where property='Schema Version'", sqlCon);

                string oValue = (string)sqlCom.ExecuteScalar();

                // No 'Schema Version' row in AppInfo means the database predates version tracking,
                // so it is reported as too old.
                if (oValue == null)
                {
                    return VersionCheck.DatabaseTooOld;
                }

                // The Version constructor throws on text that is not a version, such as "abc", and
                // the general catch reports that as Failed.
                Version DatabaseVersion = new Version(oValue);
                CurrentVersion = DatabaseVersion;

                sqlCon.Close();

                if (DatabaseVersion == assemblyName.Version)
                {
                    return VersionCheck.Equal;

                }
                else if (DatabaseVersion > assemblyName.Version)
                {
                    return VersionCheck.DatabaseIsMoreNew;
                }
                else if (DatabaseVersion < assemblyName.Version)
                {
                    return VersionCheck.DatabaseIsOlder;
                }
                else if (DatabaseVersion.Revision < 0)
                {
                    return VersionCheck.DatabaseTooOld;
                }
            }
            catch (SqlException e)
            {
                MessageBox.Show(e.Number.ToString() + " " + e.Message);
                return VersionCheck.Failed;
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
                return VersionCheck.Failed;
            }

            return VersionCheck.Failed;
        }
        /// <summary>
        /// Runs each GO-separated batch in order on one command object. The first SqlException
        /// stops the loop and returns false, and batches that already ran stay applied. Other
        /// exception types are not caught here.
        /// </summary>
        public bool RunScript(SqlConnection sqlCon, string strFile)
        {
            SqlCommand sqlCom = new SqlCommand();

            string[] commands = ParseScriptToCommands(strFile);

            try
            {
                // Unlike CheckVersion and RemoveDatabase, this method does not set a connection
                // string, so a closed connection must already have one.
                if (sqlCon.State != ConnectionState.Open)
                    sqlCon.Open();

                sqlCom.Connection = sqlCon;

                foreach (string command in commands)
                {
                    // Splitting leaves an empty final piece when the script ends with GO and a
                    // line break, and this check skips it.
                    if (command.Length > 0)
                    {
                        sqlCom.CommandText = command;
                        sqlCom.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException e)
            {
                MessageBox.Show(e.Number.ToString() + " " + e.Message);
                return false;
            }
            return true;
        }

        public string[] ParseScriptToCommands(string strScript)
        {
            // Example: "CREATE A\r\nGO\r\nCREATE B\r\nGO\r\n" splits into "CREATE A\r\n", "CREATE
            // B\r\n" and "". Only a GO directly followed by CR LF separates batches, in any letter
            // case.
            return Regex.Split(strScript, "GO\r\n", RegexOptions.IgnoreCase);
        }
        /// <summary>
        /// Scans the SQL Server registry key for subkeys whose names start with "MSSQL." and
        /// returns true on the first one whose Setup Edition value is exactly "Express Edition".
        /// </summary>
        public bool IsSQLExpressInstalled()
        {
            using (RegistryKey installedSqlInstances =
              Registry.LocalMachine.OpenSubKey("Software\\Microsoft\\Microsoft SQL Server\\", false))
            {
                if (installedSqlInstances == null)
                {
                    return false;
                }
                else
                {
                    string[] sqlInstanceNames = installedSqlInstances.GetSubKeyNames();

                    if (sqlInstanceNames.Length == 0)
                    {
                        return false;
                    }
                    else
                    {
                        foreach (string sqlInstance in sqlInstanceNames)
                        {
                            if (sqlInstance.StartsWith("MSSQL.", StringComparison.OrdinalIgnoreCase))
                            {
                                using (RegistryKey sqlInstalledVersion =
                                        installedSqlInstances.OpenSubKey(sqlInstance + "\\Setup\\", false))
                                {
                                    if (((string)sqlInstalledVersion.GetValue("Edition")) == "Express Edition")
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }
                // Reached when no MSSQL.-prefixed subkey reports the Express edition.
                return false;
            }
        }
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            //500233 - run uninstall at the same time as personal vibe 2 caused an error

            System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName("PV2Monitor");
            // Both processes are killed before the base uninstall runs, so their files are not in
            // use while they are removed.
            foreach (System.Diagnostics.Process p in processes)
            {
                p.Kill();
            }

            processes = System.Diagnostics.Process.GetProcessesByName("PersonalVibe2");
            foreach (System.Diagnostics.Process p in processes)
            {
                p.Kill();
            }

            base.OnBeforeUninstall(savedState);
        }
    }
}
