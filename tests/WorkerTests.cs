using RalriNex;
using Xunit;

namespace Tests
{
    public class WorkerTests
    {
        /// <summary>
        /// An outdated service is told to update; a current one posts the account check, which
        /// gets no good answer here, so the worker records the refusal and ends.
        /// </summary>
        [Theory]
        [InlineData("1", "UPDATE PLEASE!", "0")]
        [InlineData("5", "5", "1")]
        public void WorkerStopsAtTheVersionOrTheAccountCheck(string version, string versionAfter, string error)
        {
            Data.Reset();
            Data.Exec(Data.Settings, "INSERT INTO backupconfig (trialnumber, lastknowmelverex) VALUES ('1', @p0)", version);
            Assert.Equal(0, Data.Mono(Data.Built("mbackupschworker20", "mbackupschworker20.exe"), "-hide", 60));
            Assert.Equal(versionAfter, Data.Query(Data.Settings, "SELECT lastknowmelverex FROM backupconfig"));
            Assert.Equal(error, Data.Query(Data.Settings, "SELECT igoterror FROM backupconfig"));
            Assert.Contains("Worker Launched", Data.Log());
        }

        [Fact]
        public void PlatformOfThisMachine()
        {
            Assert.Equal("Zalbelia", MelveRex.GetPlatForm());
        }
    }
}
