using System.Data.SQLite;
using System.IO;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        static int RunUpdater() => Data.Run("xvfb-run", "-a mono \"" + Data.Built("BackupUpdater", "BackupUpdater.exe") + "\"");

        static void MakeDatabases(string version, bool withWatchlist)
        {
            Data.Reset(false);
            Data.Exec(Data.Settings, "CREATE TABLE mysettings (ID INTEGER PRIMARY KEY, hashversion TEXT); INSERT INTO mysettings VALUES (1, @p0)", version);
            Data.Exec(Data.Files, "CREATE TABLE files (fname TEXT, btime INTEGER DEFAULT (0), backedup INTEGER DEFAULT (0), size REAL, md5 TEXT); INSERT INTO files (fname, backedup) VALUES ('/a', 1)");
            if (withWatchlist)
                Data.Exec(Path.Combine(Data.Dir, "watchlist.db"), "CREATE TABLE watchedfiles (fname TEXT)");
        }

        [Fact]
        public void UpgradesVersion2DatabasesToVersion5()
        {
            MakeDatabases("2", true);
            Assert.Equal(0, RunUpdater());
            Assert.Equal("5", Data.Query(Data.Settings, "SELECT hashversion FROM mysettings WHERE ID = 1"));
            Assert.Equal("3", Data.Query(Data.Settings, "SELECT threads FROM mysettings WHERE ID = 1"));
            Assert.Equal("2020-01-27 05:09:14", Data.Query(Data.Settings, "SELECT indexcompleted FROM mysettings WHERE ID = 1"));
            Assert.Equal("0", Data.Query(Data.Settings, "SELECT count(*) FROM snapshots"));
            Assert.Equal("0|0|0", Data.Query(Data.Files, "SELECT backedup || '|' || failures || '|' || warnuploaded FROM files"));
            Assert.Contains("Check Complete.", Data.Log());
        }

        [Fact]
        public void KeepsTheVersionWhileFilesDbIsLockedAndUpgradesOnTheNextRun()
        {
            MakeDatabases("2", true);
            using (var connection = new SQLiteConnection("Data Source=" + Data.Files))
            using (var command = new SQLiteCommand("BEGIN EXCLUSIVE", connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
                Assert.Equal(0, RunUpdater());
            }
            Assert.Equal("2", Data.Query(Data.Settings, "SELECT hashversion FROM mysettings WHERE ID = 1"));
            Assert.Contains("Error while executing query for files db", Data.Log());
            Assert.Equal(0, RunUpdater());
            Assert.Equal("5", Data.Query(Data.Settings, "SELECT hashversion FROM mysettings WHERE ID = 1"));
            Assert.Equal("0|0|0", Data.Query(Data.Files, "SELECT backedup || '|' || failures || '|' || warnuploaded FROM files"));
        }

        [Fact]
        public void ChangesNothingWhenADatabaseIsMissing()
        {
            MakeDatabases("2", false);
            Assert.Equal(0, RunUpdater());
            Assert.Equal("2", Data.Query(Data.Settings, "SELECT hashversion FROM mysettings WHERE ID = 1"));
            Assert.Equal("1", Data.Query(Data.Files, "SELECT backedup FROM files"));
            Assert.Contains("Possible new installation", Data.Log());
        }
    
        [Fact]
        public void LeavesVersion5DatabasesAlone()
        {
            MakeDatabases("5", true);
            Assert.Equal(0, RunUpdater());
            Assert.Equal("1", Data.Query(Data.Files, "SELECT backedup FROM files"));
            Assert.Equal("0", Data.Query(Data.Files, "SELECT count(*) FROM pragma_table_info('files') WHERE name = 'failures'"));
            Assert.Contains("Database version is atleast 5", Data.Log());
        }
    }
}
