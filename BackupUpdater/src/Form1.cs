/*
 * Upgrades the schemas of three SQLite databases kept under the common application data folder,
 * then ends the process. On form load, Form1_Load sets up file logging and awaits
 * CheckandUpdateDB, which reads the stored hashversion from settings.db, runs each pending upgrade
 * step in order and writes progress lines to the text box. Each SQL statement goes through a
 * helper that opens its own connection inside a thread-pool task. The settings and files helpers
 * share the updatefailed flag with CheckandUpdateDB: a failed statement other than a duplicate
 * column sets it, and from then on no step raises the stored version, so the pending steps run
 * again on the next start.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;

namespace Backup_Updater
{
    public partial class Form1 : Form
    {
        public static string installpath;
        /// <summary>
        /// Path of settings.db, built from the common application data folder, a subfolder and the
        /// file name; on Windows this is typically under C:\ProgramData. FilesDB and WatchlistDB
        /// below follow the same pattern.
        /// </summary>
        private static string SettingsDB = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20") + Path.DirectorySeparatorChar + "settings.db";
        private static string FilesDB = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20") + Path.DirectorySeparatorChar + "files.db";
        private static string WatchlistDB = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20") + Path.DirectorySeparatorChar + "watchlist.db";
        /// <summary>
        /// Set when a table update fails; the steps then leave the version as it is.
        /// </summary>
        private bool updatefailed = false;
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Handler wired to Load in the designer. It is async void, so an exception thrown after
        /// the first await cannot reach a caller; the catch below is the only place it is handled.
        /// </summary>
        private async void Form1_Load(object sender, EventArgs e)
        {
            try
            {
                string codebasefolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().CodeBase);
                // CodeBase is a URI, so the directory name starts with the scheme. Dropping
                // everything up to and including the first separator turns, for example,
                // "file:\C:\app" into "C:\app", which then becomes the working directory.
                Environment.CurrentDirectory = codebasefolder.Substring(codebasefolder.IndexOf(Path.DirectorySeparatorChar) + 1);
                string logfile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20") + Path.DirectorySeparatorChar + "log.txt";
                // Writes one log file per day, starts a new file when one reaches 1073741824 bytes
                // (1 GiB), and keeps at most 20 files. The logger's minimum level is Information,
                // so Verbose events never reach the file despite the sink's lower limit.
                Serilog.Log.Logger = new Serilog.LoggerConfiguration().MinimumLevel.Information().WriteTo.File(logfile, restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 1073741824, retainedFileCountLimit: 20, rollingInterval: Serilog.RollingInterval.Day).CreateLogger();
                Serilog.Log.Information("Checking for database updates...");
                await CheckandUpdateDB();
                Serilog.Log.Information("Check Complete.");
                // Ends the process as soon as the check returns, so the form is never left open
                // after a completed run.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                // On an error the message is logged and Exit is never called, so the window stays
                // open with whatever progress text it has.
                Serilog.Log.Information("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Treats the installation as upgradable only when all three database files exist. It reads
        /// hashversion from the row with ID 1 and applies the steps for versions 3, 4 and 5 in that
        /// order.
        /// </summary>
        private async Task CheckandUpdateDB()
        {
            List<string> column = new List<string>();
            textBox1.Text = textBox1.Text + "Searching for tables to be updated..." + Environment.NewLine;
            if (File.Exists(SettingsDB) && File.Exists(FilesDB) && File.Exists(WatchlistDB))
            {
                column.Add("hashversion");
                // If no row has ID 1, the record list is empty, the loop below never runs, and
                // nothing is changed.
                RecordSetDetail versiondetail = await GetDataSettingsDBAsync("SELECT hashversion from mysettings WHERE ID = 1", column);
                foreach (RecordSetDetail rsd in versiondetail.records)
                {

                    if (rsd.Column == "hashversion")
                    {
                        // The text value is converted with Convert.ToInt32, so a NULL or
                        // non-numeric hashversion throws. The exception leaves this method and is
                        // caught and logged in Form1_Load.
                        if (Convert.ToInt32(rsd.Data) >= 5)
                        {
                            textBox1.Text = textBox1.Text + "This database is up to date" + Environment.NewLine;
                            Serilog.Log.Information("Database version is atleast 5");
                            break;
                        }

                        //Update to hashversion 3
                        if (Convert.ToInt32(rsd.Data) <= 2)
                        {
                            Serilog.Log.Information("Database version is atleast 2");
                            textBox1.Text = textBox1.Text + "Performing table updates. Please wait..." + Environment.NewLine;
                            textBox1.Text = textBox1.Text + "DO NOT close this window. This process can take up to 3 minutes" + Environment.NewLine;
                            // A failing statement is logged and keeps the version as it is, so
                            // the step is repeated on the next start. If a column already exists
                            // from an interrupted earlier run, the ALTER just fails quietly and
                            // the step still reaches its version update.
                            await doDBSqlFilesDBAsync("ALTER TABLE files ADD failures INTEGER DEFAULT (0)");
                            await doDBSqlFilesDBAsync("ALTER TABLE files ADD deletefile INTEGER DEFAULT (0)");
                            await doDBSqlFilesDBAsync("ALTER TABLE files ADD deleteposted INTEGER DEFAULT (0)");
                            // Resets backedup to 0 in every existing row and gives the three new
                            // columns explicit zeros in existing rows.
                            await doDBSqlFilesDBAsync("UPDATE files SET failures = 0, deletefile= 0, deleteposted = 0, backedup = 0");
                            await doDBSqlSettingsDBAsync("ALTER TABLE mysettings ADD isrunningdatetime TEXT");
                            await doDBSqlSettingsDBAsync("ALTER TABLE mysettings ADD indexcompleted TEXT");
                            await doDBSqlSettingsDBAsync("ALTER TABLE mysettings ADD indexrunningdt TEXT");
                            await doDBSqlSettingsDBAsync("CREATE TABLE IF NOT EXISTS snapshots(\"ID\" INTEGER PRIMARY KEY AUTOINCREMENT, \"guid\" TEXT,\"volume\" TEXT,\"path\" TEXT,\"timestamp\" INTEGER )");
                            // Fills the three new text columns in every mysettings row with one
                            // fixed timestamp.
                            await doDBSqlSettingsDBAsync("UPDATE mysettings SET isrunningdatetime = '2020-01-27 05:09:14', indexcompleted = '2020-01-27 05:09:14', indexrunningdt ='2020-01-27 05:09:14'");
                            // updatefailed is never cleared, so one failure in step 3 also blocks
                            // the version writes of steps 4 and 5. Their statements still run, but
                            // the stored version stays at 2.
                            if (!updatefailed) await doDBSqlSettingsDBAsync("UPDATE mysettings SET hashversion = '3'");
                        }

                        //Update to hashversion 4
                        if (Convert.ToInt32(rsd.Data) <= 3)
                        {
                            Serilog.Log.Information("Database version is atleast 3");
                            textBox1.Text = textBox1.Text + "Performing table updates. Please wait..." + Environment.NewLine;
                            textBox1.Text = textBox1.Text + "DO NOT close this window. This process can take up to 3 minutes" + Environment.NewLine;
                            await doDBSqlFilesDBAsync("ALTER TABLE files ADD warnuploaded INTEGER DEFAULT (0)");
                            await doDBSqlFilesDBAsync("ALTER TABLE files ADD errortext TEXT");
                            if (!updatefailed) await doDBSqlSettingsDBAsync("UPDATE mysettings SET hashversion = '4'");
                        }

                        //Update to hashversion 5
                        if (Convert.ToInt32(rsd.Data) <= 4)
                        {
                            textBox1.Text = textBox1.Text + "Performing table updates. Please wait..." + Environment.NewLine;
                            textBox1.Text = textBox1.Text + "DO NOT close this window. This process can take up to 3 minutes" + Environment.NewLine;
                            Serilog.Log.Information("Database version is atleast 4");
                            await doDBSqlSettingsDBAsync("ALTER TABLE mysettings ADD threads INTEGER DEFAULT (3)");
                            await doDBSqlSettingsDBAsync("ALTER TABLE mysettings ADD backuplocalfirst INTEGER DEFAULT (0)");
                            await doDBSqlSettingsDBAsync("ALTER TABLE mysettings ADD locallocation TEXT");
                            await doDBSqlSettingsDBAsync("ALTER TABLE mysettings ADD locallocationnetuser TEXT");
                            await doDBSqlSettingsDBAsync("ALTER TABLE mysettings ADD locallocationnetpassword TEXT");
                            // Only a clean run through every earlier statement brings the stored
                            // version to 5. A failed write of the version itself also sets
                            // updatefailed.
                            if (!updatefailed) await doDBSqlSettingsDBAsync("UPDATE mysettings SET hashversion = '5'");
                            break;
                        }
                        break;
                    }
                }
            }
            else
            {
                textBox1.Text = textBox1.Text + "Possible new installation. Existing database not found. No updates will be performed " + Environment.NewLine;
                Serilog.Log.Information("Possible new installation. One of the key databases does not exists. No udates will be performed at this time.");
            }


            // Blocks the UI thread for 500 ms before control returns to Form1_Load, which then
            // exits.
            System.Threading.Thread.Sleep(500);
        }
        

        /// <summary>
        /// Each statement opens its own connection to settings.db. Returns false if the file is
        /// missing or the statement fails; a failure inside the task is logged and sets
        /// updatefailed, unless the column to add exists already.
        /// </summary>
        private async Task<bool> doDBSqlSettingsDBAsync(string sql)
        {
            // Captured by the task's lambda; it is set on the pool thread and read here after the
            // await. It stays false whenever the statement throws, duplicate column included.
            // CheckandUpdateDB ignores this result and relies on updatefailed instead.
            bool executionresult = false;
            try
            {
                if (File.Exists(SettingsDB))
                {
                    // Awaiting a Task.Run keeps the blocking SQLite calls off the UI thread, and
                    // execution resumes on that thread to return the result.
                    await Task.Run(() =>
                    {
                        try
                        {
                            using (var newconnection = new SQLiteConnection("Data Source=" + SettingsDB))
                            using (SQLiteCommand cmd = new SQLiteCommand(sql, newconnection))
                            {
                                newconnection.Open();
                                cmd.ExecuteNonQuery();
                                newconnection.Close();
                                executionresult = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A column that an interrupted earlier run added already is no failure.
                            if (!ex.Message.Contains("duplicate column name"))
                            {
                                updatefailed = true;
                                Serilog.Log.Information("Error while executing query for settings db. Error: {0}", ex.Message);
                            }
                        }
                    });
                    return executionresult;
                }
                else
                {
                    // A missing settings.db returns false silently, without setting updatefailed
                    // or logging.
                    return executionresult;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Information("Error while executing query for settings db. Error: {0}", ex.Message);
                return executionresult;
            }
        }

        /// <summary>
        /// Reads every row of the query into a RecordSetDetail whose records list holds one entry
        /// per row. With a single column, as CheckandUpdateDB passes, each entry carries that
        /// column's name and its value as text.
        /// </summary>
        private async Task<RecordSetDetail> GetDataSettingsDBAsync(string sql, List<string> columns)
        {
            RecordSetDetail recordsetDetail = new RecordSetDetail();
            List<RecordSetDetail> records = new List<RecordSetDetail>();
            try
            {
                if (File.Exists(SettingsDB))
                {
                    // An exception in the task comes back through the await to the outer catch.
                    // That catch returns the detail before its records list has been assigned.
                    await Task.Run(() =>
                    {
                        using (var newconnection = new SQLiteConnection("Data Source=" + SettingsDB))
                        {
                            newconnection.Open();
                            using (SQLiteCommand cmd = new SQLiteCommand(sql, newconnection))
                            using (SQLiteDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr.Read())
                                {
                                    try
                                    {
                                        RecordSetDetail newrecord = new RecordSetDetail();
                                        // Each pass writes over the same Column and Data fields,
                                        // so a record keeps the last listed column. A column
                                        // missing from the result throws, and the catch below then
                                        // skips that row.
                                        foreach (string col in columns)
                                        {
                                            newrecord.Column = col;
                                            // ToString turns a database NULL into an empty string.
                                            newrecord.Data = dr[col].ToString();
                                        }
                                        records.Add(newrecord);
                                    }
                                    catch { }

                                }
                                dr.Close();
                            }
                            newconnection.Close();
                        }
                    });
                }

                // A missing settings.db still gets here, so the caller receives an empty list
                // rather than no list.
                recordsetDetail.records = records;
                return recordsetDetail;
            }
            catch (Exception ex)
            {
                Serilog.Log.Information("Error while executing query for settings db. GETDataAsync Error: {0}", ex.Message);
                return recordsetDetail;
            }
        }

        /// <summary>
        /// Same pattern as doDBSqlSettingsDBAsync, but runs against files.db. Errors other than a
        /// duplicate column set updatefailed.
        /// </summary>
        private async Task<bool> doDBSqlFilesDBAsync(string sql)
        {
            bool executionresult = false;
            try
            {
                if (File.Exists(FilesDB))
                {
                    await Task.Run(() =>
                    {
                        try
                        {
                            using (var newconnection = new SQLiteConnection("Data Source=" + FilesDB))
                            using (SQLiteCommand cmd = new SQLiteCommand(sql, newconnection))
                            {
                                newconnection.Open();
                                cmd.ExecuteNonQuery();
                                newconnection.Close();
                                executionresult = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A column that an interrupted earlier run added already is no failure.
                            if (!ex.Message.Contains("duplicate column name"))
                            {
                                updatefailed = true;
                                Serilog.Log.Information("Error while executing query for files db. Error: {0}", ex.Message);
                            }
                        }
                    });
                    return executionresult;
                }
                else
                {
                    return executionresult;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Information("Error while executing query for files db. Error: {0}", ex.Message);
                return executionresult;
            }
        }

        /// <summary>
        /// Runs a statement against watchlist.db. It has no inner catch, so every failure goes to
        /// the outer catch, is logged, returns false and leaves updatefailed unchanged.
        /// </summary>
        private async Task<bool> doDBSqlWatchListDBAsync(string sql)
        {
            bool executionresult = false;
            try
            {
                if (File.Exists(WatchlistDB))
                {
                    await Task.Run(() =>
                    {
                        using (var newconnection = new SQLiteConnection("Data Source=" + WatchlistDB))
                        using (SQLiteCommand cmd = new SQLiteCommand(sql, newconnection))
                        {
                            newconnection.Open();
                            cmd.ExecuteNonQuery();
                            newconnection.Close();
                            executionresult = true;
                        }
                    });
                    return executionresult;
                }
                else
                {
                    return executionresult;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Information("Error while executing query for watchlist db. Error: {0}", ex.Message);
                return executionresult;
            }
        }
    }
}
