using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test runs the service as the README does until its first pass, a minute after the
    /// start, has done what the test waits for.
    /// </summary>
    public class ServiceTests
    {
        static readonly string Dir = Path.GetDirectoryName(Data.Built("mbk20Schedular", "mbk20Schedular.exe"));
        static readonly string Lock = Path.Combine(Path.GetTempPath(), "mbk20Schedular-test.lock");
        static readonly string Folder = Path.Combine(Path.GetTempPath(), "service-test");

        static string ServiceLog() => Data.Read(Path.Combine(Data.Dir, "servicelog.txt"));

        static void WaitFor(Func<bool> condition, int seconds = 120)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed.TotalSeconds < seconds)
                Thread.Sleep(250);
            Assert.True(condition());
        }

        static void RunService(Func<bool> firstPassDone, Action whileRunning = null, params string[] environment)
        {
            File.Delete(Lock);
            string arguments = "\"" + Dir + "/mono-service.exe\" -l:" + Lock + " -d:\"" + Dir + "\" \"" + Dir + "/mbk20Schedular.exe\"";
            using (var service = Data.Start("mono", arguments, new[] { "HOME=" + Dir, "MONO_PATH=" + Path.Combine(Dir, "workers") }.Concat(environment).ToArray()))
            {
                try
                {
                    WaitFor(() => ServiceLog().Contains("Service Started"), 30);
                    WaitFor(firstPassDone);
                    whileRunning?.Invoke();
                }
                finally
                {
                    Process.Start("kill", File.ReadAllText(Lock).Trim()).WaitForExit();
                    service.WaitForExit(30000);
                }
            }
            Assert.Contains("service stopped", ServiceLog());
        }

        static string Setting(string column) => Data.Query(Data.Settings, "SELECT " + column + " FROM mysettings");

        static void MakeFolder()
        {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            Directory.CreateDirectory(Path.Combine(Folder, "dir"));
            Directory.CreateDirectory(Path.Combine(Folder, "single"));
            File.WriteAllText(Path.Combine(Folder, "dir", "a.txt"), "alpha");
        }

        [Fact]
        public void RestartRequestIsHeldBackWithinThirtyMinutesOfTheLastRestart()
        {
            Data.Reset();
            File.WriteAllText(Path.Combine(Data.Dir, "restartmon2.ob"), DateTime.Now.ToString());
            string request = Path.Combine(Data.Dir, "initmbackupschworker20.ob");
            File.WriteAllText(request, "restart me please");
            RunService(() => ServiceLog().Contains("Quitting for now"));
            Assert.Contains("Worker requested a restart", ServiceLog());
            Assert.True(File.Exists(request));
            Assert.False(File.Exists(Data.Files));
        }

        [Fact]
        public void StartsTheIndexerWhenTheLastIndexIsOld()
        {
            Data.Reset();
            MakeFolder();
            Data.Exec(Data.Settings, "INSERT INTO includedir VALUES (@p0)", Path.Combine(Folder, "dir"));
            RunService(() => ServiceLog().Contains("Request Complete"));
            WaitFor(() => Setting("indexcompleted").StartsWith(DateTime.UtcNow.ToString("yyyy-MM-dd")), 30);
            Assert.Equal("0", Data.Query(Data.Files, "SELECT backedup FROM files WHERE fname = @p0", Path.Combine(Folder, "dir", "a.txt")));
        }

        [Fact]
        public void WatchedFilesAreMarkedForBackupOrDeletion()
        {
            Data.Reset();
            MakeFolder();
            string dir = Path.Combine(Folder, "dir"), single = Path.Combine(Folder, "single");
            File.WriteAllText(Path.Combine(dir, "gone.txt"), "gone");
            File.WriteAllText(Path.Combine(single, "s.txt"), "single");
            Data.Exec(Data.Files, "CREATE TABLE files (fname TEXT, btime INTEGER DEFAULT (0), backedup INTEGER DEFAULT (0), size REAL, md5 TEXT, failures INTEGER DEFAULT (0), deletefile INTEGER DEFAULT (0), deleteposted INTEGER DEFAULT (0), warnuploaded INTEGER DEFAULT (0), errortext TEXT); CREATE UNIQUE INDEX filesindx on files (fname ASC)");
            Data.Exec(Data.Files, "INSERT INTO files (fname, backedup) VALUES (@p0, 1), (@p1, 1), (@p2, 1)", Path.Combine(dir, "a.txt"), Path.Combine(dir, "gone.txt"), Path.Combine(single, "s.txt"));
            Data.Exec(Data.Settings, "INSERT INTO includedir VALUES (@p0)", dir + "/");
            Data.Exec(Data.Settings, "INSERT INTO includefile VALUES (@p0)", Path.Combine(single, "s.txt"));
            Data.Exec(Data.Settings, "UPDATE mysettings SET backupdirsupdated = '1'");
            string Row(string file) => Data.Query(Data.Files, "SELECT backedup || '|' || deletefile FROM files WHERE fname = @p0", file);
            RunService(() => ServiceLog().Contains("called to update watch list"), () =>
            {
                Thread.Sleep(2000);
                File.AppendAllText(Path.Combine(dir, "a.txt"), " changed");
                File.WriteAllText(Path.Combine(dir, "new.txt"), "new");
                File.Delete(Path.Combine(dir, "gone.txt"));
                File.AppendAllText(Path.Combine(single, "s.txt"), " changed");
                File.WriteAllText(Path.Combine(single, "not-included.txt"), "other");
                WaitFor(() => Row(Path.Combine(dir, "a.txt")) == "0|0" && Row(Path.Combine(dir, "new.txt")) == "0|0"
                    && Row(Path.Combine(dir, "gone.txt")) == "1|1" && Row(Path.Combine(single, "s.txt")) == "0|0", 20);
                Thread.Sleep(1000);
            });
            Assert.Equal("", Row(Path.Combine(single, "not-included.txt")));
            Assert.Equal(dir, Data.Query(Data.Settings, "SELECT includedir FROM includedir"));
        }

        /// <summary>
        /// The service runs in a zone whose clock stands at about 15:00, so the schedule is an
        /// afternoon one, once in a culture that has AM/PM designators and once in one that has none.
        /// </summary>
        [Theory]
        [InlineData("en_US.UTF-8")]
        [InlineData("xh_ZA.UTF-8")]
        public void StartsTheWorkerOnItsDailySchedule(string language)
        {
            int offset = 15 - DateTime.UtcNow.Hour;
            if (offset > 14)
                offset -= 24;
            DateTime clock = DateTime.UtcNow.AddHours(offset);
            Data.Reset();
            Data.Exec(Data.Settings, "INSERT INTO backupconfig (trialnumber, lastknowmelverex) VALUES ('1', '5')");
            Data.Exec(Data.Settings, "UPDATE mysettings SET scheduletype = 'auto', task_interval = 'daily', task_dateandtime = @p0", clock.AddMinutes(-2).ToString("yyyy-MM-dd HH:mm:ss"));
            RunService(() => Setting("task_lastrun").Length > 2, null, "LANG=" + language, "TZ=Etc/GMT" + (offset > 0 ? "-" : "+") + Math.Abs(offset));
            Assert.True(Math.Abs((DateTime.Parse(Setting("task_lastrun"), CultureInfo.InvariantCulture) - clock).TotalMinutes) < 10, Setting("task_lastrun"));
            WaitFor(() => Data.Query(Data.Settings, "SELECT igoterror FROM backupconfig") == "1", 60);
            Assert.Contains("Worker Launched", Data.Log());
        }
    }
}
