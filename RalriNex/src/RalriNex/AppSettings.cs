using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace RalriNex
{
    /// <summary>
    /// The backup run's shared state and the plain helpers around settings.db and files.db, which
    /// live in the data folder CommonApplicationData\melverex20.
    /// </summary>
    public static class AppSettings
    {
        internal static readonly string datafolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "melverex20");

        public static string awsnclientlocation2 = string.Empty;
        public static string awsclientkey = string.Empty;
        public static string awsclientsecret = string.Empty;
        public static string awsbucket = string.Empty;
        public static string registryvalue = string.Empty;
        public static string axemail = string.Empty;
        public static string axtoken = string.Empty;
        public static string bktLocation = string.Empty;
        public static string bktName = string.Empty;
        public static string bktKey = string.Empty;
        public static string bktSecret = string.Empty;
        public static string bktBucketName = string.Empty;
        public static string bktRegion = string.Empty;
        public static string regionstring = string.Empty;
        public static string temparchfolder = string.Empty;
        public static string statestage = string.Empty;
        public static string[] splitreport = new string[0];
        public static string[] folderstorebackup = new string[0];
        public static string[] threadbackingup = new string[0];
        /// <summary>
        /// When each backup slot last started work; null until a backup runs.
        /// </summary>
        public static DateTime[] backupstatustimes;
        public static List<string> backuplog = new List<string>();
        public static List<string> temparchfolderincludepaths = new List<string>();
        public static List<string> saveincludepaths = new List<string>();
        public static List<string> errorlist = new List<string>();
        public static List<string> skippedfiles = new List<string>();
        public static List<string> queuedfiles = new List<string>();
        public static List<BackupItem> snapshots = new List<BackupItem>();
        public static bool thecontrols;
        public static bool foundwork;
        public static bool verboselogging;
        public static int usethreadcount;
        public static int failcount;
        public static long filesbackedup;

        public static string dbconnectionstring()
        {
            return "Data Source=" + Path.Combine(datafolder, "settings.db") + ";busy_timeout = 60000;";
        }

        public static string buildsqlitedatabase()
        {
            return "Data Source=" + Path.Combine(datafolder, "files.db") + ";busy_timeout = 60000;";
        }

        /// <summary>
        /// Runs a statement on settings.db; values bind to @p0, @p1, ... A failure is logged.
        /// </summary>
        public static void runsql(string sql, params object[] values)
        {
            execute(dbconnectionstring(), sql, values);
        }

        /// <summary>
        /// Runs a statement on files.db; values bind to @p0, @p1, ... A failure is logged.
        /// </summary>
        public static void runfilesql(string sql, params object[] values)
        {
            execute(buildsqlitedatabase(), sql, values);
        }

        private static void execute(string connectionstring, string sql, object[] values)
        {
            try
            {
                var connection = new SQLiteConnection(connectionstring);
                connection.Open();
                var command = new SQLiteCommand(sql, connection);
                for (int i = 0; i < values.Length; i++)
                {
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                }
                command.ExecuteNonQuery();
                connection.Close();
            }
            catch (Exception ex)
            {
                Log.Information("SQL error: " + ex.Message);
            }
        }

        private static List<string> readcolumn(string connectionstring, string sql, string column)
        {
            var values = new List<string>();
            using (var connection = new SQLiteConnection(connectionstring))
            {
                connection.Open();
                using (var results = new SQLiteCommand(sql, connection).ExecuteReader())
                {
                    while (results.Read())
                    {
                        values.Add(results[column].ToString());
                    }
                }
            }
            return values;
        }

        public static string sqlescape(string text)
        {
            return text.Replace("'", "''");
        }

        /// <summary>
        /// That column of the mysettings row, "" when the column or the row is missing.
        /// </summary>
        public static string readsetting(string name)
        {
            try
            {
                return readcolumn(dbconnectionstring(), "SELECT * FROM mysettings", name).FirstOrDefault() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Posts data as a form and gives back the answer's body, or "" when the post fails.
        /// </summary>
        public static string httpPost(string url, string data)
        {
            try
            {
                HttpWebRequest request = WebRequest.CreateHttp(url);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                byte[] body = Encoding.UTF8.GetBytes(data);
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                Log.Information("Post failed: " + ex.Message);
                return string.Empty;
            }
        }

        public static void saveawssettings()
        {
            runsql("UPDATE backupconfig SET awsclientkey = @p0, awsclientsecret = @p1, awsbucket = @p2, awsnclientlocation2 = @p3",
                awsclientkey, awsclientsecret, awsbucket, awsnclientlocation2);
        }

        /// <summary>
        /// True when the worker's kill file exists.
        /// </summary>
        public static bool killthemall()
        {
            return File.Exists(Path.Combine(datafolder, "muertembackupschworker20.ob"));
        }

        /// <summary>
        /// Logs when the account report names a newer version than this one.
        /// </summary>
        public static void getupdate()
        {
            Version offered;
            Version local = new Version(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion);
            if (splitreport.Length > 3 && Version.TryParse(splitreport[3], out offered) && offered > local)
            {
                Log.Information("A newer version is available: " + offered);
            }
        }

        public static void savefoldersexpand()
        {
            foreach (string folder in readcolumn(dbconnectionstring(), "SELECT includedir FROM includedir", "includedir"))
            {
                if (!temparchfolderincludepaths.Contains(folder))
                {
                    temparchfolderincludepaths.Add(folder);
                }
            }
        }

        public static void savefilepaths()
        {
            saveincludepaths = readcolumn(dbconnectionstring(), "SELECT includefile FROM includefile", "includefile");
        }

        /// <summary>
        /// The files in folder that match pattern, none when the folder is missing.
        /// </summary>
        public static string[] getfiles(string folder, string pattern, bool recursive)
        {
            if (!Directory.Exists(folder))
            {
                return new string[0];
            }
            return Directory.GetFiles(folder, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
        }

        public static void removefile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// True when path lies under one of the folders of folderstorebackup.
        /// </summary>
        public static bool isfolderstorebackup(string path)
        {
            return folderstorebackup.Any(folder => folder.Length > 0 && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The file's name in the bucket: the account token, then the path with forward slashes.
        /// </summary>
        public static string getremotename(string localname)
        {
            return axtoken + "/" + localname.Replace('\\', '/');
        }

        /// <summary>
        /// True when the file name matches pattern, where * stands for any run of characters and ?
        /// for one.
        /// </summary>
        public static bool matchesfilter(string name, string pattern)
        {
            string expression = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(Path.GetFileName(name.Replace('\\', '/')), expression, RegexOptions.IgnoreCase);
        }

        public static long countnewfiles()
        {
            return countfiles("btime = 0");
        }

        public static long countmodifiedfiles()
        {
            return countfiles("btime > 0");
        }

        private static long countfiles(string condition)
        {
            return Convert.ToInt64(filescalar("SELECT count(*) FROM files WHERE backedup = 0 AND " + condition));
        }

        private static string filescalar(string sql)
        {
            var connection = new SQLiteConnection(buildsqlitedatabase());
            connection.Open();
            string value = Convert.ToString(new SQLiteCommand(sql, connection).ExecuteScalar());
            connection.Close();
            return value;
        }

        public static void queuenewfiles()
        {
            queuefiles("btime = 0");
        }

        public static void queuemodifiedfiles()
        {
            queuefiles("btime > 0");
        }

        /// <summary>
        /// Puts files waiting for backup, and not queued already, into the free slots.
        /// </summary>
        private static void queuefiles(string condition)
        {
            foundwork = false;
            foreach (string file in readcolumn(buildsqlitedatabase(), "SELECT fname FROM files WHERE backedup = 0 AND " + condition, "fname"))
            {
                if (queuedfiles.Contains(file) || threadbackingup.Contains(file))
                {
                    continue;
                }
                int slot = Array.IndexOf(threadbackingup, StringLookup.Get(1764103819));
                if (slot < 0)
                {
                    break;
                }
                threadbackingup[slot] = file;
                foundwork = true;
            }
        }

        public static void loadsnapshots()
        {
            snapshots.Clear();
            var connection = new SQLiteConnection(dbconnectionstring());
            connection.Open();
            var results = new SQLiteCommand("SELECT * FROM snapshots", connection).ExecuteReader();
            while (results.Read())
            {
                snapshots.Add(new BackupItem(results["guid"].ToString(), results["volume"].ToString()));
            }
            results.Close();
            connection.Close();
        }

        /// <summary>
        /// Tells the other parts that a backup is running at stage text: mysettings.isrunningdatetime
        /// gets the UTC time, which the service reads.
        /// </summary>
        public static void reportbackup(string text)
        {
            runsql("UPDATE mysettings SET isrunningdatetime = @p0", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"));
        }

        public static void updatestatus()
        {
            reportbackup(statestage);
        }

        /// <summary>
        /// The count of backed-up files, as text.
        /// </summary>
        public static string getstats()
        {
            return filescalar("SELECT count(*) FROM files WHERE backedup = 1");
        }
    }
}
