using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace RalriNex
{
    /// <summary>
    /// Records the size and content md5 of every included file in files.db. A new file gets a row
    /// waiting for backup; a file whose size or md5 changed waits for backup again.
    /// </summary>
    public class IndexData
    {
        private static string IndexStopFile = Path.Combine(AppSettings.datafolder, "indexpause.ob");
        private DateTime laststamp = DateTime.MinValue;

        public async Task DoIndexAsync(List<string> folders, List<string> files, bool fromIndexer)
        {
            await Task.Run(() =>
            {
                Log.Information("Indexing started");
                var connection = new SQLiteConnection(AppSettings.buildsqlitedatabase());
                connection.Open();
                foreach (string folder in folders)
                {
                    if (Directory.Exists(folder))
                    {
                        indexfolder(connection, folder, fromIndexer);
                    }
                }
                foreach (string file in files)
                {
                    if (File.Exists(file))
                    {
                        indexfile(connection, file, fromIndexer);
                    }
                }
                connection.Close();
                AppSettings.runsql("UPDATE mysettings SET indexcompleted = @p0", now());
                Log.Information("Indexing completed");
            });
        }

        private void indexfolder(SQLiteConnection connection, string folder, bool fromIndexer)
        {
            string[] files;
            string[] folders;
            try
            {
                files = Directory.GetFiles(folder);
                folders = Directory.GetDirectories(folder);
            }
            catch (Exception ex)
            {
                Log.Information("Index skipped " + folder + ": " + ex.Message);
                return;
            }
            foreach (string file in files)
            {
                indexfile(connection, file, fromIndexer);
            }
            foreach (string subfolder in folders)
            {
                indexfolder(connection, subfolder, fromIndexer);
            }
        }

        private void indexfile(SQLiteConnection connection, string file, bool fromIndexer)
        {
            if (fromIndexer && File.Exists(IndexStopFile))
            {
                Log.Information("Index paused by request for one minute");
                Thread.Sleep(60000);
                AppSettings.removefile(IndexStopFile);
            }
            if ((DateTime.UtcNow - laststamp).TotalSeconds >= 30)
            {
                laststamp = DateTime.UtcNow;
                AppSettings.runsql("UPDATE mysettings SET indexrunningdt = @p0", now());
            }
            try
            {
                long size = new FileInfo(file).Length;
                string md5;
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (MD5 hasher = MD5.Create())
                {
                    md5 = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", string.Empty);
                }
                var select = new SQLiteCommand("SELECT size, md5 FROM files WHERE fname = @fname", connection);
                select.Parameters.AddWithValue("@fname", file);
                var results = select.ExecuteReader();
                bool known = results.Read();
                bool changed = known && (Convert.ToInt64(results["size"]) != size || results["md5"].ToString() != md5);
                results.Close();
                SQLiteCommand update;
                if (!known)
                {
                    update = new SQLiteCommand("INSERT INTO files (fname, size, md5, backedup) VALUES (@fname, @size, @md5, 0)", connection);
                }
                else if (changed)
                {
                    update = new SQLiteCommand("UPDATE files SET size = @size, md5 = @md5, backedup = 0 WHERE fname = @fname", connection);
                }
                else
                {
                    return;
                }
                update.Parameters.AddWithValue("@fname", file);
                update.Parameters.AddWithValue("@size", size);
                update.Parameters.AddWithValue("@md5", md5);
                update.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                Log.Information("Index skipped " + file + ": " + ex.Message);
            }
        }

        private static string now()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
