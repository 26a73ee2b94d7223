/*
 * Runs a file indexer that stays alive until a kill file appears in the shared melverex20 data
 * folder. Main sets up daily rolling logging and can hide the console. It then deletes any
 * leftover kill file and creates the files.db schema on first run. A 2.5 second timer then starts
 * polling for the kill file. The include folders and files are read from settings.db into the two
 * static lists, which are handed to IndexData.DoIndexAsync, and Main blocks until indexing
 * finishes. The kill file must be removed before the timer starts, or a leftover one would end the
 * process at the first tick.
 */
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.AccessControl;
using System.Timers;
using RalriNex;
using System.Runtime.InteropServices;

namespace RendaNia
{
    class Program
    {
        /// <summary>
        /// Filled by loadIncludedirs from the includedir table and passed to the indexer; it is
        /// cleared before loading so a reload cannot duplicate entries.
        /// </summary>
        public static List<String> myIncludeDirs = new List<string>();
        /// <summary>
        /// Filled by getIncludefiles from the includefile table and passed to the indexer alongside
        /// the folder list.
        /// </summary>
        public static List<String> includefiles = new List<string>();
        /// <summary>
        /// When this file exists, OnTimedEvent ends the whole process.
        /// </summary>
        private static string ZalsaRixIndexKillFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20", "muertemZalsaRixIndex.ob");
        /// <summary>
        /// Path of the file-tracking database; its schema is only created when the file does not
        /// yet exist.
        /// </summary>
        private static string db = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20") + Path.DirectorySeparatorChar + "files.db";
        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Value 0 passed to ShowWindow hides the console window.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        static void Main(string[] args)
        {
            string logFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20")
                + Path.DirectorySeparatorChar + "log.txt";

            // Minimum level Information overrides the Verbose sink level, so debug output is
            // dropped; the file is capped at 1073741824 bytes (1 GiB), rolls daily and keeps 20
            // files.
            Log.Logger = new LoggerConfiguration()
              .MinimumLevel.Information()
              .WriteTo.File(logFileName, Serilog.Events.LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", null, 1073741824, null, false, false, null, RollingInterval.Day, false, 20)
              .CreateLogger();
            IntPtr handle = GetConsoleWindow();
            // Only an exact "-hide" as the first argument hides the console; any other arguments
            // are ignored.
            if(args.Length > 0)
            {
                if(args[0] == "-hide")
                {
                    ShowWindow(handle, SW_HIDE);
                }
            }

            
            // If deletion fails it is only logged, and the timer will then exit the process at its
            // first tick.
            if (File.Exists(ZalsaRixIndexKillFile))
            {
                try
                {
                    File.Delete(ZalsaRixIndexKillFile);
                }
                catch (Exception ex) { Log.Information("The kill file could not be removed: " + ex.Message); }
            }

            // The schema is only built for a missing file, so an existing files.db without the
            // table is left as is; busy_timeout is 60000 ms.
            if (File.Exists(db) == false)
            {
                SQLiteConnection connection = new SQLiteConnection("Data Source=" + db + ";busy_timeout = 60000;");
                connection.Open();
                using (SQLiteCommand cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "CREATE TABLE IF NOT EXISTS files (\"fname\" TEXT, \"btime\" INTEGER DEFAULT (0)," +
                                  "\"backedup\" INTEGER DEFAULT (0)," +
                                  "\"size\" REAL," +
                                  "\"md5\" TEXT," +
                                  "\"failures\" INTEGER DEFAULT (0)," +
                                  "\"deletefile\" INTEGER DEFAULT (0)," +
                                  "\"deleteposted\" INTEGER DEFAULT (0)," +
                                  "\"warnuploaded\" INTEGER DEFAULT (0),\"errortext\" TEXT)";
                    cmd.ExecuteNonQuery();
                    // The unique index allows at most one row per fname.
                    cmd.CommandText = "CREATE UNIQUE INDEX \"filesindx\" on files (fname ASC)";
                    cmd.ExecuteNonQuery();
                }
                connection.Close();
                try
                {
                    // Grants Administrators full control of the new database; any failure is
                    // silently ignored.
                    AddFileSecurity(db, @"BUILTIN\Administrators", FileSystemRights.FullControl, AccessControlType.Allow);
                }
                catch { }
            }

            var timer = new System.Timers.Timer();

// Hook up the Elapsed event for the timer. 
            timer.Elapsed += OnTimedEvent;
            // Polls for the kill file every 2500 ms on a thread-pool thread, so the check keeps
            // running while Main is blocked in Wait below.
            timer.Interval = 2500;
            timer.Start();

            loadIncludedirs();
            getIncludefiles();
            Log.Information("Indexer process ready to trigger indexing");
            IndexData indexData = new IndexData();
            // Wait blocks Main until indexing completes, after which the process ends.
            indexData.DoIndexAsync(myIncludeDirs, includefiles, true).Wait();
        }
        private static void loadIncludedirs()
        {
            myIncludeDirs.Clear();
            try
            {
                // Without settings.db the connection string names dummp.db in the working
                // directory, the includedir query fails, and the error is logged, leaving the list
                // empty.
                using (SQLiteConnection myConnection = new SQLiteConnection(sqldatabase()))
                {
                    myConnection.Open();
                    using (SQLiteCommand myCommand = new SQLiteCommand("select * FROM includedir", myConnection))
                    using (SQLiteDataReader myReader = myCommand.ExecuteReader())
                    {
                        while (myReader.Read())
                        {

                            // Each row contributes its includedir column as a string.
                            myIncludeDirs.Add(myReader["includedir"].ToString());
                        }
                        myReader.Close();
                        myReader.Dispose();
                    }
                    myConnection.Close();
                }
            }
            catch (Exception ex) { Log.Information("Error reading the included folders: " + ex.Message); }

        }
        private static void getIncludefiles()
        {

            includefiles.Clear();
            try
            {
                using (SQLiteConnection myConnection = new SQLiteConnection(sqldatabase()))
                {
                    myConnection.Open();
                    using (SQLiteCommand myCommand = new SQLiteCommand("select * FROM includefile", myConnection))
                    using (SQLiteDataReader myReader = myCommand.ExecuteReader())
                    {
                        while (myReader.Read())
                        {
                            try
                            {
                                // Per-row try means a row that cannot be read is skipped and the
                                // rest still load.
                                includefiles.Add(myReader["includefile"].ToString());
                            }
                            catch { }

                        }
                        myReader.Close();
                        myReader.Dispose();
                    }
                    myConnection.Close();
                }

            }
            catch (Exception ex) { Log.Information("Error reading the included files: " + ex.Message); }


        }
        /// <summary>
        /// Builds the settings.db connection string, creating the data folder if needed; if the
        /// file is missing or any step throws, it falls back to dummp.db.
        /// </summary>
        static private string sqldatabase()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\melverex20";
            bool folderExists = Directory.Exists(folder);
            try
            {
                if (!folderExists)
                    Directory.CreateDirectory(folder);

                if (File.Exists(folder + "\\settings.db"))
                {
                    return "Data Source=" + folder + "\\settings.db";
                }
                else
                {
                    return "Data Source=dummp.db";
                }
            }
            catch
            {
                return "Data Source=dummp.db";
            }
        }
        /// <summary>
        /// Adds and then sets an allow rule for the same account; SetAccessRule replaces that
        /// account's rules of the same type, so the net result is a single rule with the given
        /// rights.
        /// </summary>
        static void AddFileSecurity(string fileName, string account,
            FileSystemRights rights, AccessControlType controlType)
        {
            // Get a FileSecurity object that represents the 
            // current security settings.
            FileSecurity fSecurity = new FileInfo(fileName).GetAccessControl();
            FileSystemAccessRule fileSystemAccessRuleAdd;
            FileSystemAccessRule fileSystemAccessRuleSet;
            // Add the FileSystemAccessRule to the security settings. 
                fileSystemAccessRuleAdd = new FileSystemAccessRule(account, rights, controlType);
                fileSystemAccessRuleSet = new FileSystemAccessRule(account, rights, controlType);
                fSecurity.AddAccessRule(fileSystemAccessRuleAdd);
                fSecurity.SetAccessRule(fileSystemAccessRuleSet);
                // Set the new access settings.
                new FileInfo(fileName).SetAccessControl(fSecurity);

        }

        /// <summary>
        /// Environment.Exit(0) ends the process immediately, including a running index, with exit
        /// code 0.
        /// </summary>
        private static void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            if (File.Exists(ZalsaRixIndexKillFile))
            {
                Environment.Exit(0);
            }

        }
    }
}
