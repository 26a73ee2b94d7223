/*
 * Runs a backup loop in a console process and watches it from a timer. Main sets up a daily
 * rolling log file, can hide the console, removes a leftover kill file, and creates the SQLite
 * files table when the database file is missing. It then starts a 2.5-second timer and waits on
 * DoBackup(true). Each timer tick reads status times from the same static fsafeBackup instance. It
 * exits when the kill file exists, and when work is overdue but nothing ran recently it writes the
 * restart file and exits.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Timers;
using System.Security.AccessControl;
using System.Data.SQLite;
using System.Linq;


namespace mbackupschworker20
{
    class Program
    {                
        // Consts
        const int SW_HIDE = 0;
        const int SW_SHOW = 5;

        // Singletons
        static string mbackupschworker20KillFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20", "muertembackupschworker20.ob");
        /// <summary>
        /// The timer callback appends to this file just before exiting when the backup looks
        /// stalled.
        /// </summary>
        static string mbackupschworker20RestartFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20", "initmbackupschworker20.ob");                                                                    
        /// <summary>
        /// The schema is created only when this file does not exist yet, so an existing database is
        /// never altered here.
        /// </summary>
        static string db = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20") + Path.DirectorySeparatorChar.ToString() + "files.db";
        /// <summary>
        /// Shared by the main thread, which runs DoBackup, and the timer threads, which call
        /// backupstatusTimes.
        /// </summary>
        static RalriNex.MelveRex fsafeBackup = new RalriNex.MelveRex();

        //Thread singleton
        static object thisLock = new object();

        // Externals
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        static void Main(string[] args)
        {
            // Start the logging to a log file
            string pathfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20") + Path.DirectorySeparatorChar.ToString() + "log.txt";
            // Logs at Information and above, rolling daily and keeping 20 files. Because
            // rollOnFileSizeLimit is false, a day's file stops growing at the 1 GiB limit instead
            // of rolling to a new file.
            Serilog.Log.Logger = new Serilog.LoggerConfiguration().MinimumLevel.Information().WriteTo.File(pathfile, Serilog.Events.LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", rollOnFileSizeLimit: false, encoding: null, shared: false, flushToDiskInterval: null, rollingInterval: Serilog.RollingInterval.Day, fileSizeLimitBytes: 1073741824, retainedFileCountLimit: 20).CreateLogger();                                    
            Serilog.Log.Information("Worker Launched");

            // iHandle
            IntPtr consoleHandle = GetConsoleWindow();

            // Program Arguments
            if (args.Length > 0 && args[0] == "-hide")
            {
                // The console is hidden only when the first argument is exactly "-hide".
                ShowWindow(consoleHandle, SW_HIDE);
            }

            // Remove the kill file if it exists.
            if (File.Exists(mbackupschworker20KillFile))
            {
                // A kill file left from an earlier run must go first, or the first timer tick
                // would exit at once.
                try
                {
                    File.Delete(mbackupschworker20KillFile);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Information("The kill file could not be removed: " + ex.Message);
                }
            }

            // Create a new database if required
            if (!File.Exists(db))
            {                
                // busy_timeout 60000 makes SQLite wait up to 60 seconds on a locked database
                // before failing.
                SQLiteConnection conn = new SQLiteConnection("Data Source=" + db + ";busy_timeout = 60000;");
                conn.Open();
                using (SQLiteCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS files (\"fname\" TEXT, \"btime\" INTEGER DEFAULT (0),\"backedup\" INTEGER DEFAULT (0),\"size\" REAL,\"md5\" TEXT,\"failures\" INTEGER DEFAULT (0),\"deletefile\" INTEGER DEFAULT (0),\"deleteposted\" INTEGER DEFAULT (0),\"warnuploaded\" INTEGER DEFAULT (0),\"errortext\" TEXT)";
                    cmd.ExecuteNonQuery();
                    // The unique index on fname keeps one row per file name. A second insert with
                    // the same name fails unless the statement handles conflicts.
                    cmd.CommandText = "CREATE UNIQUE INDEX \"filesindx\" on files (fname ASC)";
                    cmd.ExecuteNonQuery();
                }
                conn.Close();

                // The Administrators need full access to this db file; the service and the workers it starts run as LocalSystem.
                try
                {
                    // Any failure to change the ACL is swallowed, and the worker carries on.
                    AddFileSecurity(db, @"BUILTIN\Administrators", FileSystemRights.FullControl, AccessControlType.Allow);
                }
                catch{ }                
            }                        

            // Create a timer with a two and a half second interval.
            System.Timers.Timer aTimer = new System.Timers.Timer();
            // Elapsed fires on thread-pool threads every 2500 ms, so ticks can overlap. The lock
            // in OnTimedEvent serialises them.
            aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
            aTimer.Interval = 2500;
            aTimer.Start();

            // Let's start
            fsafeBackup.DoBackup(true).Wait();
        }

        /// <summary>
        /// Reads the file's current ACL, adds an entry for the account with the given rights, and
        /// writes it back. Errors propagate to the caller.
        /// </summary>
        public static void AddFileSecurity(string fileName, string account,FileSystemRights rights, AccessControlType controlType)
        {
            var fSecurity = FileSystemAclExtensions.GetAccessControl(new FileInfo(fileName));
            fSecurity.AddAccessRule(new FileSystemAccessRule(account,rights,controlType));
            fSecurity.SetAccessRule(new FileSystemAccessRule(account,rights,controlType));
            FileSystemAclExtensions.SetAccessControl(new FileInfo(fileName), fSecurity);
        }

        // Thread Killer
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            // Stop this thing if the kill file gets created.
            if (File.Exists(mbackupschworker20KillFile))
            {                
                // This check runs before the lock, so a kill file ends the process even while
                // another tick holds the lock.
                Environment.Exit(0);
            }                                    

            // Only one thread..
            lock (thisLock)
            {
                try
                {
                    var timeouts = fsafeBackup.backupstatusTimes();
                    if (timeouts != null)
                    {
                        int totalActionsRecentRun = 0;
                        bool needsRun = false;

                        // Take an entry from 2 days ago: it is under 30 days and in the past, so
                        // it sets needsRun, but it is older than 5 minutes. An entry 3 minutes
                        // old, or any future entry (its age is negative), counts as recent and
                        // blocks the restart.
                        for (int i = 0; i < timeouts.Length; i++)
                        {
                            if ((DateTime.Now - timeouts[i]).TotalDays < 30)
                            {
                                if ((DateTime.Now - timeouts[i]).TotalSeconds > 0)  // Timestamps for files flagged for deletion are updated hours in the future
                                {                                    
                                    needsRun = true;
                                }
                            }

                            if ((DateTime.Now - timeouts[i]).TotalMinutes < 5)
                            {
                                totalActionsRecentRun++;
                            }
                        }

                        // If we need to run and nothing has recently run...
                        if (needsRun && totalActionsRecentRun == 0)
                        {
                            try
                            {
                                // If writing the marker fails, the error is logged and the process
                                // keeps running, so the next tick tries again.
                                File.AppendAllText(mbackupschworker20RestartFile, "restart me please");
                                Serilog.Log.Information("All processes have timed out. The worker service is being restarted. ");
                                Environment.Exit(0);
                            }
                            catch (Exception ex)
                            {
                                Serilog.Log.Information("Restart error: " + ex.Message);
                            }
                        }
                    }                    
                }
                catch (Exception ex)
                {
                    // Errors here go to the console, which may be hidden, and not to the log.
                    Console.WriteLine(ex.Message);
                }
            }         
        }

    }
}
