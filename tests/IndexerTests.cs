using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    public class IndexerTests
    {
        static readonly string RendaNia = Data.Built("RendaNia", "RendaNia.exe");
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "indexer-test");

        static void MakeFiles()
        {
            Data.Reset();
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            Directory.CreateDirectory(Path.Combine(Folder, "dir", "sub"));
            Directory.CreateDirectory(Path.Combine(Folder, "single"));
            File.WriteAllText(Path.Combine(Folder, "dir", "a.txt"), "alpha");
            File.WriteAllText(Path.Combine(Folder, "dir", "sub", "b.txt"), "beta");
            File.WriteAllText(Path.Combine(Folder, "single", "c.txt"), "gamma");
            File.WriteAllText(Path.Combine(Folder, "single", "not-included.txt"), "delta");
            Data.Exec(Data.Settings, "INSERT INTO includedir VALUES (@p0)", Path.Combine(Folder, "dir"));
            Data.Exec(Data.Settings, "INSERT INTO includefile VALUES (@p0)", Path.Combine(Folder, "single", "c.txt"));
        }

        static string Row(string name) => Data.Query(Data.Files, "SELECT size || '|' || md5 || '|' || backedup FROM files WHERE fname = @p0", Path.Combine(Folder, name));

        [Fact]
        public void IndexesIncludedFilesAndMarksOnlyChangedOnesAgain()
        {
            MakeFiles();
            Assert.Equal(0, Data.Mono(RendaNia, "-hide"));
            Assert.Equal("3", Data.Query(Data.Files, "SELECT count(*) FROM files"));
            Assert.Equal("5.0|2C1743A391305FBF367DF8E4F069F9F9|0", Row("dir/a.txt"));
            Assert.Equal("4.0|987BCAB01B929EB2C07877B224215C92|0", Row("dir/sub/b.txt"));
            Assert.Equal("5.0|05B048D7242CB7B8B57CFA3B1D65ECEA|0", Row("single/c.txt"));
            string completed = Data.Query(Data.Settings, "SELECT indexcompleted FROM mysettings");
            Assert.True((DateTime.UtcNow - DateTime.ParseExact(completed, "yyyy-MM-dd HH:mm:ss", null)).TotalMinutes < 2);
            Assert.Contains("Indexer process ready to trigger indexing", Data.Log());

            Data.Exec(Data.Files, "UPDATE files SET backedup = 1");
            File.WriteAllText(Path.Combine(Folder, "dir", "a.txt"), "alphA");
            Assert.Equal(0, Data.Mono(RendaNia, "-hide"));
            Assert.Equal("5.0|DD7639C65017E6CB22CA001EBB0A3891|0", Row("dir/a.txt"));
            Assert.EndsWith("|1", Row("dir/sub/b.txt"));
            Assert.EndsWith("|1", Row("single/c.txt"));
        }

        [Fact]
        public void WithoutSettingsTheIndexerLogsWhyAndEnds()
        {
            Data.Reset(false);
            Assert.Equal(0, Data.Mono(RendaNia, "-hide"));
            Assert.Contains("Error reading the included folders", Data.Log());
            Assert.Contains("Indexing completed", Data.Log());
        }

        [Fact]
        public void PauseRequestWaitsAMinuteThenIsDeleted()
        {
            MakeFiles();
            string pause = Path.Combine(Data.Dir, "indexpause.ob");
            File.WriteAllText(pause, "0");
            var watch = Stopwatch.StartNew();
            Assert.Equal(0, Data.Mono(RendaNia, "-hide"));
            Assert.True(watch.Elapsed.TotalSeconds >= 60);
            Assert.False(File.Exists(pause));
            Assert.Equal("3", Data.Query(Data.Files, "SELECT count(*) FROM files"));
        }

        [Fact]
        public void KillFileEndsTheIndexer()
        {
            MakeFiles();
            File.WriteAllText(Path.Combine(Data.Dir, "indexpause.ob"), "0");
            using (var process = Data.Start("mono", "\"" + RendaNia + "\" -hide"))
            {
                while (!Data.Log().Contains("Index paused") && !process.HasExited)
                    Thread.Sleep(200);
                File.WriteAllText(Path.Combine(Data.Dir, "muertemZalsaRixIndex.ob"), "stop");
                Assert.True(process.WaitForExit(15000));
            }
            Assert.Equal("0", Data.Query(Data.Files, "SELECT count(*) FROM files"));
        }
    }
}
