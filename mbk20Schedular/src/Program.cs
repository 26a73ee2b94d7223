using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;

namespace mbk20_Schedular
{
    /// <summary>
    /// The service's settings and the watchers' handlers. WinService holds Main.
    /// </summary>
    public static class Program
    {
        public static List<string> myincludeDirs = new List<string>();
        public static List<string> includefiles = new List<string>();
        public static List<string> excludedirs = new List<string>();
        /// <summary>
        /// The pipe-delimited folders the watchers were last built on.
        /// </summary>
        public static string includeddirs_original = "";
        private static string filesDataBase = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20", "files.db");

        /// <summary>
        /// Loads the included folders into myincludeDirs.
        /// </summary>
        public static void getSettings()
        {
            myincludeDirs.Clear();
            myincludeDirs.AddRange(readColumn("includedir"));
        }

        /// <summary>
        /// That column of the first mysettings row as text, "" when it is missing or NULL.
        /// </summary>
        public static string getSettingsData(string column)
        {
            string value = "";
            try
            {
                using (SQLiteConnection sqliteconn = new SQLiteConnection(WinService.sqldatabase()))
                {
                    sqliteconn.Open();
                    using (SQLiteCommand sqlcmd = new SQLiteCommand("select * FROM mysettings", sqliteconn))
                    using (SQLiteDataReader sqldr = sqlcmd.ExecuteReader())
                    {
                        if (sqldr.Read())
                        {
                            value = sqldr[column].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WinService.logThis("Error reading setting " + column + ": " + ex.Message);
            }
            return value;
        }

        /// <summary>
        /// Drops empty include folders and the trailing separator of the others.
        /// </summary>
        public static void cleanDatabasePaths()
        {
            try
            {
                using (SQLiteConnection sqliteconn = new SQLiteConnection(WinService.sqldatabase()))
                {
                    sqliteconn.Open();
                    using (SQLiteCommand sqlcmd = new SQLiteCommand("DELETE FROM includedir WHERE includedir IS NULL OR trim(includedir) = ''", sqliteconn))
                    {
                        sqlcmd.ExecuteNonQuery();
                    }
                    using (SQLiteCommand sqlcmd = new SQLiteCommand("UPDATE includedir SET includedir = substr(includedir, 1, length(includedir) - 1) WHERE length(includedir) > 3 AND (includedir LIKE '%/' OR includedir LIKE '%\\')", sqliteconn))
                    {
                        sqlcmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                WinService.logThis("Error cleaning paths: " + ex.Message);
            }
        }

        public static void getIncludefiles()
        {
            includefiles.Clear();
            includefiles.AddRange(readColumn("includefile"));
        }

        public static void getExcludedirs()
        {
            excludedirs.Clear();
            excludedirs.AddRange(readColumn("excludedir"));
        }

        /// <summary>
        /// The one column of the settings table of the same name; nothing when it cannot be read.
        /// </summary>
        private static List<string> readColumn(string table)
        {
            List<string> values = new List<string>();
            try
            {
                using (SQLiteConnection sqliteconn = new SQLiteConnection(WinService.sqldatabase()))
                {
                    sqliteconn.Open();
                    using (SQLiteCommand sqlcmd = new SQLiteCommand("select * FROM " + table, sqliteconn))
                    using (SQLiteDataReader sqldr = sqlcmd.ExecuteReader())
                    {
                        while (sqldr.Read())
                        {
                            values.Add(sqldr[table].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WinService.logThis("Error reading " + table + ": " + ex.Message);
            }
            return values;
        }

        public static void fileSystemWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            markChanged(e.FullPath);
        }

        public static void fileSystemWatcher_deleted(object sender, FileSystemEventArgs e)
        {
            markDeleted(e.FullPath);
        }

        public static void fileSystemWatcher_Renamed(object sender, RenamedEventArgs e)
        {
            markDeleted(e.OldFullPath);
            markChanged(e.FullPath);
        }

        /// <summary>
        /// A changed or new file waits for backup: its row is added when new and backedup is reset.
        /// Folders are skipped.
        /// </summary>
        private static void markChanged(string file)
        {
            if (File.Exists(file) && isWatched(file))
            {
                runFilesSql("INSERT OR IGNORE INTO files (fname) VALUES (@fname)", file);
                runFilesSql("UPDATE files SET backedup = 0 WHERE fname = @fname", file);
            }
        }

        private static void markDeleted(string file)
        {
            if (isWatched(file))
            {
                runFilesSql("UPDATE files SET deletefile = 1 WHERE fname = @fname", file);
            }
        }

        /// <summary>
        /// A file in a folder of excludedirs counts only when it is one of includefiles.
        /// </summary>
        private static bool isWatched(string file)
        {
            bool excluded = excludedirs.Any(dir => dir.Length > 0 && file.StartsWith(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));
            return !excluded || includefiles.Contains(file);
        }

        private static void runFilesSql(string sql, string fname)
        {
            try
            {
                using (SQLiteConnection sqliteconn = new SQLiteConnection("Data Source=" + filesDataBase + ";busy_timeout = 60000;"))
                using (SQLiteCommand cmd = new SQLiteCommand(sql, sqliteconn))
                {
                    sqliteconn.Open();
                    cmd.Parameters.AddWithValue("@fname", fname);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                WinService.logThis("Error marking " + fname + ": " + ex.Message);
            }
        }
    }
}
