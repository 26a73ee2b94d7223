/*
 * Runs as a Windows service that wakes once a minute on a thread-pool wait and reads its settings
 * from a SQLite database under CommonApplicationData. Each pass first handles any pending worker
 * restart request. It then samples CPU load, either starting the indexer process or asking it to
 * pause through a marker file. Next it rebuilds the file system watchers when the stored
 * watched-directory stamp changes, and last it starts the worker process if its daily or weekly
 * slot has come. State carried from one pass to the next lives in static fields, because the
 * callback is static. OnStart loads settings and then registers the wait, and OnStop signals the
 * event that ends the passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Globalization;


namespace mbk20_Schedular
{
    public class WinService : ServiceBase
    {
        /// <summary>
        /// Stays unsignaled while the service runs, so the registered wait times out on it every
        /// minute. Setting it in OnStop ends the cycle.
        /// </summary>
        private ManualResetEvent _stop = new ManualResetEvent(false);
        private static string _state = "";

        private static int passesSinceWatchRebuild = 0;
        static Dictionary<string, FileSystemWatcher> _watchers = new Dictionary<string, FileSystemWatcher>();
        static string lastwatchupdated = "";
        private string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\melverex20";

        /// <summary>
        /// Counts the passes that found a restart request without completing it. It is cleared
        /// after a successful restart and after 40 unsuccessful passes.
        /// </summary>
        static int mbackupschworker20Restarttries = 0;
        /// <summary>
        /// Marker file whose presence is the pause request for the indexer. This class creates it
        /// but does not delete it.
        /// </summary>
        static string IndexStopFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20", "indexpause.ob");
        /// <summary>
        /// Serializes restart handling. A pass that reaches the lock waits while another pass
        /// sleeps through the five-minute restart delay.
        /// </summary>
        static object threadLock = new object();
        /// <summary>
        /// Counts high-CPU readings. Only a reading at or below 50 percent clears it, and readings
        /// between 50 and 98 leave it unchanged.
        /// </summary>
        static int cpuUsageOver98Count = 0;
        /// <summary>
        /// Request file. While it exists, every pass tries to restart the worker.
        /// </summary>
        static string mbackupschworker20RestartFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20", "initmbackupschworker20.ob");
        /// <summary>
        /// Every pass checks for this file before doing any work.
        /// </summary>
        static string settingsDataBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20", "settings.db");


        /// <summary>
        /// The main entry point for the service. It can have multiple services inside of it,
        /// it is just very convenient to have it hosting only a single one.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new[] { new WinService() });
        }


        /// <summary>
        /// Handle returned by RegisterWaitForSingleObject, kept so that the callback can unregister
        /// itself once the stop event is signaled.
        /// </summary>
        private static RegisteredWaitHandle _registeredWait;
        public WinService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Calls to this method are compiled in only when the DEBUG_SERVICE symbol is defined, so
        /// it has no effect in other builds.
        /// </summary>
        [Conditional("DEBUG_SERVICE")]
        private static void DebugMode()
        {
            Debugger.Break();
        }

        private void InitializeComponent()
        {
            ServiceName = "mbk20Scheduler";

        }
        protected override void OnStart(string[] args)
        {

            Program.getSettings();

            // Reset clears a signal left by an earlier OnStop, so the new wait times out instead
            // of completing at once.
            _stop.Reset();
            // With a 60000 ms timeout and executeOnlyOnce set to false, TimerCallback runs with
            // timedOut true for each minute the event stays unset. The first pass comes one minute
            // after start.
            _registeredWait = ThreadPool.RegisterWaitForSingleObject(_stop, TimerCallback, null, 60000, false);
            logThis("Service Started ");


        }

        /// <summary>
        /// Runs on a thread-pool thread each time the wait completes. A timeout means a normal
        /// pass, and a signaled event means the service is stopping.
        /// </summary>
        static void TimerCallback(object state, bool timedOut)
        {
            if (timedOut)
            {
                try
                {
                    // Until the settings database exists, a pass only logs a message and waits for
                    // the next minute.
                    if (File.Exists(settingsDataBase))
                    {
                        // Restart handling comes first and can hold up this pass for more than
                        // five minutes while it waits before starting the worker.
                        checkrestartMbackupschworker20();
                        ProcessorUsage processorUsage = new ProcessorUsage();
                        // A single load sample, compared below with the 50 and 98 percent
                        // thresholds.
                        float cpuusage = processorUsage.GetCurrentValue();
                        // These three values are parsed with Convert.ToDateTime below. Text that
                        // doesn't parse throws, and the exception is logged by the nearest catch.
                        var indexrunningdt = Program.getSettingsData("indexrunningdt");
                        var isrunningdatetime = Program.getSettingsData("isrunningdatetime");
                        var indexcompleted = Program.getSettingsData("indexcompleted");


                        // At low load, the indexer is started only when the index-running and
                        // is-running stamps are both more than 20 minutes old, the last completed
                        // index is more than a day old, and at least one include directory is set.
                        // For example, with indexcompleted 30 hours ago and both other stamps an
                        // hour old, the indexer is requested.
                        if (cpuusage <= 50)
                        {
                            cpuUsageOver98Count = 0;
                            if ((DateTime.UtcNow - Convert.ToDateTime(indexrunningdt)).TotalMinutes > 20)
                            {
                                if ((DateTime.UtcNow - Convert.ToDateTime(isrunningdatetime)).TotalMinutes > 20)
                                {
                                    try
                                    {

                                        //try a start of the indexer to update
                                        if ((DateTime.UtcNow - Convert.ToDateTime(indexcompleted)).TotalDays > 1 && Program.myincludeDirs.Count > 0)
                                        {

                                            logThis("Requesting index start. Back run stats: " + isrunningdatetime);
                                            runIndexer();

                                            logThis("Request Complete");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        logThis("Error in indexing: " + ex.Message);
                                    }
                                }
                            }

                        }

                        // At high load, the pause check runs on the sixth reading of 98 percent or
                        // more with no reading at or below 50 in between: five readings increment
                        // the counter, then the sixth runs the check. The pause is written only
                        // while an index looks active, meaning it completed under 14 minutes ago
                        // and its running stamp is under 5 minutes old.
                        if (cpuusage >= 98)
                        {
                            try
                            {



                                if (cpuUsageOver98Count >= 5)
                                {
                                    if ((DateTime.UtcNow - Convert.ToDateTime(indexcompleted)).TotalMinutes < 14)
                                    {
                                        if ((DateTime.UtcNow - Convert.ToDateTime(indexrunningdt)).TotalMinutes < 5)
                                        {
                                            logThis("Service is requesting index pause because cpu usage is high");
                                            if (!File.Exists(IndexStopFile))
                                            {
                                                // Writes the file only when it is absent, leaving an
                                                // existing request as it is.
                                                File.WriteAllText(IndexStopFile, "0");
                                            }
                                        }
                                    }
                                    // The counter restarts at 0 after every check, whether or not
                                    // the pause file was written.
                                    cpuUsageOver98Count = 0;
                                }
                                else
                                {
                                    cpuUsageOver98Count++;
                                }
                            }
                            catch (Exception ex)
                            {
                                logThis("Error 2 in indexing: " + ex.Message);
                            }

                        }


                        //update any watching directories
                        var watcheddirsupdated = Program.getSettingsData("backupdirsupdated");
                        // An empty stored stamp falls back to the last applied one and never
                        // triggers a rebuild. Any other value that differs from lastwatchupdated
                        // does trigger one.
                        var datecompareWatchers = "";
                        if (watcheddirsupdated.Length > 0)
                        {
                            datecompareWatchers = watcheddirsupdated;
                        }
                        else
                        {
                            datecompareWatchers = lastwatchupdated;
                        }


                        if (datecompareWatchers != lastwatchupdated)
                        {
                            // Passes can overlap while a restart request holds one, so only one
                            // at a time rebuilds the watchers.
                            lock (_watchers)
                            try
                            {
                                logThis("called to update watch list");

                                // The include list is emptied and refilled from the includedir
                                // table. Meanwhile keep collects the same directories as a
                                // pipe-delimited string that starts and ends with "|".
                                Program.myincludeDirs.Clear();
                                Program.cleanDatabasePaths();

                                Program.getSettings();
                                var keep = "|";
                                using (SQLiteConnection sqliteconn = new SQLiteConnection(sqldatabase()))
                                {
                                    sqliteconn.Open();
                                    using (SQLiteCommand sqlcmd = new SQLiteCommand("select * FROM includedir", sqliteconn))
                                    using (SQLiteDataReader sqldr = sqlcmd.ExecuteReader())
                                    {
                                        while (sqldr.Read())
                                        {
                                            keep = keep + sqldr["includedir"].ToString() + "|";
                                            Program.myincludeDirs.Add(sqldr["includedir"].ToString());
                                        }
                                        sqldr.Close();
                                    }

                                    sqliteconn.Close();
                                }


                                // Disables and drops the watchers for the directories recorded at
                                // the previous rebuild. A path that has no watcher makes the
                                // dictionary indexer throw, and the empty catch skips it.
                                string[] dirs = Program.includeddirs_original.Split('|');
                                for (int dirscount = 0; dirscount < dirs.Length; dirscount++)
                                {
                                    if (Directory.Exists(dirs[dirscount]))
                                    {
                                        try
                                        {
                                            _watchers[dirs[dirscount]].EnableRaisingEvents = false;
                                            _watchers.Remove(dirs[dirscount]);
                                        }
                                        catch
                                        {

                                        }
                                    }
                                }



                                Program.getIncludefiles();
                                Program.getExcludedirs();
                                // Each included file's folder is added both to the watch string
                                // and to the exclude list.
                                if (Program.includefiles.Count > 0)
                                {
                                    foreach (string file in Program.includefiles)
                                    {
                                        keep = keep + Path.GetDirectoryName(file) + "|";
                                        Program.excludedirs.Add(Path.GetDirectoryName(file));
                                    }

                                }

                                // Worked example: keep "|D:\A|D:\B|D:\A|" splits into "", "D:\A",
                                // "D:\B", "D:\A", "". Distinct leaves "", "D:\A", "D:\B", and the
                                // empty entry fails Directory.Exists, so two watchers are made.
                                Program.includeddirs_original = keep;
                                dirs = Program.includeddirs_original.Split('|');
                                string[] dirsDistincts = dirs.Distinct().ToArray();
                                for (int dirscount = 0; dirscount < dirsDistincts.Length; dirscount++)
                                {
                                    if (Directory.Exists(dirsDistincts[dirscount]))
                                    {

                                        string dir = dirsDistincts[dirscount];
                                        // Watches the whole tree under dir and sends delete,
                                        // rename and change events to the Program handlers.
                                        // EnableRaisingEvents is set last, after the handlers are
                                        // attached.
                                        FileSystemWatcher watcher = new FileSystemWatcher();
                                        watcher.Path = dir;
                                        watcher.Filter = "*.*";
                                        watcher.IncludeSubdirectories = true;
                                        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
                                        watcher.Deleted += new FileSystemEventHandler(Program.fileSystemWatcher_deleted);
                                        watcher.Renamed += new RenamedEventHandler(Program.fileSystemWatcher_Renamed);
                                        watcher.Changed += new FileSystemEventHandler(Program.fileSystemWatcher_Changed);

                                        watcher.EnableRaisingEvents = true;
                                        _watchers.Add(dir, watcher);
                                    }
                                }
                                // The stamp is recorded only after every watcher has been built,
                                // so a rebuild that throws is tried again on the next pass.
                                lastwatchupdated = datecompareWatchers;



                            }
                            catch (Exception ex) { logThis("readdirs error: " + ex.Message); }
                            passesSinceWatchRebuild = 0;
                        }
                        else
                        {
                            passesSinceWatchRebuild++;
                        }

                        // The schedule is checked only while no worker process is running, so a
                        // second copy is not started during a run.
                        if (Process.GetProcessesByName("mbackupschworker20").Length == 0)
                        {
                            try
                            {
                                var task_dateandtime = "";
                                var task_interval = "";
                                var task_twicedaily = "";
                                var task_daysofweek = "";
                                var task_lastrun = "";
                                var scheduletype = "";
                                using (SQLiteConnection sqliteconn = new SQLiteConnection(sqldatabase()))
                                {
                                    sqliteconn.Open();
                                    using (SQLiteCommand sqlcmd = new SQLiteCommand("select * FROM mysettings", sqliteconn))
                                    using (SQLiteDataReader sqldrs = sqlcmd.ExecuteReader())
                                    {
                                        // Only the first row of mysettings is read. With no rows,
                                        // every field stays empty and the time conversion below
                                        // throws, which the catch logs.
                                        if (sqldrs.Read())
                                        {
                                            task_dateandtime = sqldrs["task_dateandtime"].ToString();
                                            task_interval = sqldrs["task_interval"].ToString();
                                            task_twicedaily = sqldrs["task_twicedaily"].ToString();
                                            task_daysofweek = sqldrs["task_daysofweek"].ToString();
                                            task_lastrun = sqldrs["task_lastrun"].ToString();
                                            scheduletype = sqldrs["scheduletype"].ToString();
                                        }
                                        sqldrs.Close();
                                    }

                                    sqliteconn.Close();
                                }

                                // Today's date with the stored time of day. For example, a stored
                                // 14:30 gives today at 14:30:00. The time is written in 24-hour
                                // form, since a culture may have no AM/PM designators.
                                var datecomp = DateTime.Now.ToShortDateString() + " " + Convert.ToDateTime(task_dateandtime).ToString("HH:mm:ss");



                                // Only the "auto" schedule type is acted on, and every comparison
                                // here ignores case.
                                if (scheduletype.ToLower() == "auto")
                                {
                                    // A task_lastrun of two characters or fewer counts as never
                                    // run, so only the time window decides.
                                    if (task_lastrun.Length <= 2)
                                    {
                                        if (task_interval.ToLower() == "daily")
                                        {
                                            // The window opens one minute after the scheduled time
                                            // and closes five minutes after it. With a 14:30 slot,
                                            // passes from about 14:31 to 14:35 qualify, and a slot
                                            // missed by every pass waits for the next day.
                                            if ((DateTime.Now - Convert.ToDateTime(datecomp)).TotalMinutes >= 1)
                                            {
                                                if ((DateTime.Now - Convert.ToDateTime(datecomp)).TotalMinutes <= 5)
                                                {
                                                    // Records the scheduled slot with the current AM/PM
                                                    // (the invariant one, which every culture parses),
                                                    // not the actual start time. Once it is set, later
                                                    // ticks take the branch below, whose 10-minute check
                                                    // stops a second start in the same window.
                                                    updateTaskLrun(DateTime.Now.ToShortDateString() + " " + Convert.ToDateTime(task_dateandtime).ToString("hh:mm:ss") + " " + DateTime.Now.ToString("tt", CultureInfo.InvariantCulture));
                                                    runWorker();
                                                }

                                            }
                                        }
                                        if (task_interval.ToLower() == "weekly")
                                        {
                                            // Days are stored comma-separated and compared with
                                            // the English day name from the invariant calendar,
                                            // such as "monday".
                                            var checkdays = task_daysofweek.Split(',');
                                            foreach (var day in checkdays)
                                            {
                                                if (day.ToLower() == CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(DateTime.Now).ToString().ToLower())
                                                {
                                                    if ((DateTime.Now - Convert.ToDateTime(datecomp)).TotalMinutes >= 1)
                                                    { 
                                                        if ((DateTime.Now - Convert.ToDateTime(datecomp)).TotalMinutes <= 5)
                                                        {
                                                            updateTaskLrun(DateTime.Now.ToShortDateString() + " " + Convert.ToDateTime(task_dateandtime).ToString("hh:mm:ss") + " " + DateTime.Now.ToString("tt", CultureInfo.InvariantCulture));
                                                            runWorker();
                                                            // The break stops at the first matching day, so a
                                                            // repeated day name can't record the run twice in
                                                            // one pass.
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                    }
                                    else
                                    {
                                        // Every branch below first requires more than 10 minutes
                                        // since the recorded task_lastrun.
                                        if ((DateTime.Now - Convert.ToDateTime(task_lastrun)).TotalMinutes > 10)
                                        {
                                            if (task_interval.ToLower() == "daily")
                                            {
                                                // Twice daily ignores the window and starts the
                                                // worker on any pass at least 12 hours after
                                                // task_lastrun. With a 14:30 slot, a run at 14:31
                                                // records 02:30 PM, and the next run at about 02:30
                                                // records 02:30 AM, so runs alternate near those two
                                                // times.
                                                if (task_twicedaily.ToLower() == "true")
                                                {
                                                    if ((DateTime.Now - Convert.ToDateTime(task_lastrun)).TotalHours >= 12)
                                                    {
                                                        updateTaskLrun(DateTime.Now.ToShortDateString() + " " + Convert.ToDateTime(task_dateandtime).ToString("hh:mm:ss") + " " + DateTime.Now.ToString("tt", CultureInfo.InvariantCulture));
                                                        runWorker();
                                                    }
                                                }
                                                else
                                                {
                                                    // Once daily uses the same one-to-five-minute window
                                                    // after the scheduled time as a first run.
                                                    if ((DateTime.Now - Convert.ToDateTime(datecomp)).TotalMinutes >= 1)
                                                    {
                                                        if ((DateTime.Now - Convert.ToDateTime(datecomp)).TotalMinutes <= 5)
                                                        {
                                                            updateTaskLrun(DateTime.Now.ToShortDateString() + " " + Convert.ToDateTime(task_dateandtime).ToString("hh:mm:ss") + " " + DateTime.Now.ToString("tt", CultureInfo.InvariantCulture));
                                                            runWorker();
                                                        }
                                                    }
                                                }
                                            }
                                            if (task_interval.ToLower() == "weekly")
                                            {
                                                // Weekly runs after the first repeat the day-name
                                                // match and the window used for a first run.
                                                var checkdays = task_daysofweek.Split(',');
                                                foreach (var day in checkdays)
                                                {
                                                    if (day.ToLower() == CultureInfo.InvariantCulture.Calendar.GetDayOfWeek(DateTime.Now).ToString().ToLower())
                                                    {
                                                        if ((DateTime.Now - Convert.ToDateTime(datecomp)).TotalMinutes >= 1)
                                                        {
                                                            if ((DateTime.Now - Convert.ToDateTime(datecomp)).TotalMinutes <= 5)
                                                            {

                                                                updateTaskLrun(DateTime.Now.ToShortDateString() + " " + Convert.ToDateTime(task_dateandtime).ToString("hh:mm:ss") + " " + DateTime.Now.ToString("tt", CultureInfo.InvariantCulture));
                                                                runWorker();
                                                                break;
                                                            }
                                                        }

                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception ex) { logThis(ex.Message); }
                        }
                    }
                    else
                    {
                        logThis("The settings database doesn't exist yet. The service will try again in one minute");
                    }
                }
                catch (Exception ex)
                {
                    logThis("General Error: " + ex.Message);
                }
                
            }
            else
            {

                _registeredWait.Unregister(null);
            }
        }

        /// <summary>
        /// Acts only when the request file exists. The 41st counted pass drops the request. When
        /// the worker is absent, a stamp file allows a real restart at most once per 30 minutes,
        /// unless the stamp was just created. A granted restart waits five minutes before starting
        /// the worker. A request found while the worker is running stays in place and uses up one
        /// try.
        /// </summary>
        private static void checkrestartMbackupschworker20()
        {


            if (File.Exists(mbackupschworker20RestartFile))
            {
                try
                {
                    lock (threadLock)
                    {
                        logThis("Worker requested a restart");
                        mbackupschworker20Restarttries++;
                        if (mbackupschworker20Restarttries > 40)
                        {
                            logThis("Tried unsuccessfully many times to restart the worker. The worker restart request is being removed");
                            mbackupschworker20Restarttries = 0;
                            File.Delete(mbackupschworker20RestartFile);
                            return;
                        }
                        if (Process.GetProcessesByName("mbackupschworker20").Length == 0)//it's not running
                        {
                            var datafolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20");
                            var restartstampfile = Path.Combine(datafolder, "restartmon2.ob");
                            DateTime lastwritestartDate = DateTime.Now;
                            var createdFile = false;
                            // The first request ever creates the stamp with the current time, and
                            // createdFile lets it past the 30-minute check.
                            if (!File.Exists(restartstampfile))
                            {
                                File.AppendAllText(restartstampfile, lastwritestartDate.ToString());
                                createdFile = true;
                            }

                            Thread.Sleep(1000);

                            // The first line holds the last restart time. An empty first line
                            // keeps the current time, which blocks the restart for 30 minutes, and
                            // a file with no lines throws, which the catch logs.
                            var readtxt = File.ReadAllLines(restartstampfile);
                            if (readtxt[0].Length > 0)
                            {

                                lastwritestartDate = Convert.ToDateTime(readtxt[0]);
                            }



                            if ((DateTime.Now - lastwritestartDate).TotalMinutes < 30 && !createdFile)
                            {
                                logThis("The last worker restart request was less than 30 minutes ago. Quitting for now");
                                return;
                            }
                            //wait 5 mins
                            logThis("Waiting 5 minutes before restarting");
                            // The five-minute sleep holds threadLock and this pool thread, so
                            // other passes that reach the lock wait for it.
                            Thread.Sleep(5 * 60 * 1000);
                            //recreate file

                            using (StreamWriter writer = new StreamWriter(restartstampfile))
                            {
                                writer.WriteLine(DateTime.Now.ToString());
                            }
                            //start worker


                            runWorker();
                            // runWorker catches its own errors, so the counter and request file
                            // are cleared after any attempt that gets this far.
                            mbackupschworker20Restarttries = 0;
                            File.Delete(mbackupschworker20RestartFile);
                            logThis("Worker restart request successful");

                        }
                        else
                        {
                            logThis("The worker restart request cannot be granted because it is already running.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logThis("Error during worker restart request " + ex.Message + " ");
                }


            }
        }

        /// <summary>
        /// Starts workers\mbackupschworker20.exe from the application's startup folder with the
        /// -hide argument, but only when no process of that name exists. UseShellExecute false is
        /// needed for CreateNoWindow to apply. Start errors are logged, not thrown.
        /// </summary>
        static void runWorker()
        {
            try
            {
                if (Process.GetProcessesByName("mbackupschworker20").Length == 0)
                {
                    var proc = new Process();
                    proc.StartInfo.WorkingDirectory = Application.StartupPath;
                    proc.StartInfo.FileName = Application.StartupPath + "\\workers\\mbackupschworker20.exe";
                    proc.StartInfo.Arguments = "-hide";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();

                }
            }
            catch (Exception ex)
            {
                logThis("Error trying to start process. " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the same pattern as runWorker for RendaNia.exe in the workers folder, checking for
        /// a running RendaNia process first.
        /// </summary>
        static void runIndexer()
        {
            try
            {
                if (Process.GetProcessesByName("RendaNia").Length == 0)//it's not running
                {

                    var proc = new Process();
                    proc.StartInfo.WorkingDirectory = Application.StartupPath;
                    proc.StartInfo.FileName = Application.StartupPath + "\\workers\\RendaNia.exe";
                    proc.StartInfo.Arguments = "-hide";
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.CreateNoWindow = true;
                    proc.Start();

                }


            }
            catch (Exception ex) { logThis("Error starting index process " + ex.Message); }


        }



        /// <summary>
        /// Stores txt in task_lastrun through a parameter. The statement has no WHERE clause, so
        /// every row of mysettings receives it. Errors are logged and swallowed.
        /// </summary>
        public static void updateTaskLrun(String txt)
        {


            try
            {
                using (SQLiteConnection sqliteconn = new SQLiteConnection(sqldatabase()))
                using (SQLiteCommand updatecmd = new SQLiteCommand("update mysettings SET task_lastrun=@lastrun", sqliteconn))
                {
                    sqliteconn.Open();
                    updatecmd.Parameters.AddWithValue("@lastrun", txt);
                    updatecmd.ExecuteNonQuery();

                    sqliteconn.Close();
                }


            }
            catch (Exception ex) { logThis(ex.Message); }


        }

        /// <summary>
        /// Appends one entry to servicelog.txt in the data folder, creating the folder if needed.
        /// OpenOrCreate with a seek to the end keeps earlier text, and the added "\n" plus
        /// WriteLine's line break leaves a blank line after each entry. Any failure is swallowed,
        /// so logging can't end a pass.
        /// </summary>
        public static void logThis(String txt)
        {
            try
            {
                string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\melverex20";
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }
                StreamWriter w = new StreamWriter(new FileStream(folderPath + "\\servicelog.txt", FileMode.OpenOrCreate, FileAccess.Write));
                w.BaseStream.Seek(0, SeekOrigin.End);
                w.WriteLine(DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString() + " - " + txt + "\n");
                w.Flush();
                w.Close();
            }
            catch { }
        }
        /// <summary>
        /// Builds the SQLite connection string for settings.db in the data folder. If the folder
        /// can't be created or the file is absent, it returns the relative source "dummp.db", which
        /// resolves against the process's current directory.
        /// </summary>
        public static String sqldatabase()
        {
            string folderPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\melverex20";
            var folderExists = Directory.Exists(folderPath);
            try
            {
                if (!folderExists)
                {
                    Directory.CreateDirectory(folderPath);
                }
            }
            catch
            {
                return "Data Source=dummp.db";

            }
            if (File.Exists(folderPath + "\\settings.db"))
            {
                return "Data Source=" + folderPath + "\\settings.db";

            }
            else
            {
                return "Data Source=dummp.db";

            }




        }
        /// <summary>
        /// Signals the stop event. The registered wait then runs TimerCallback with timedOut false,
        /// which unregisters it so no further passes start. A pass already running is not
        /// interrupted.
        /// </summary>
        protected override void OnStop()
        {
            _stop.Set();
            logThis("service stopped");
        }
    }
}
