using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Data.SQLite;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using Newtonsoft.Json;
using Serilog;
using Serilog.Events;

namespace RalriNex
{
    public class MelveRex
    {
        private bool usesnapshots;
        private long filesuploaded;
        private string tempfolder = string.Empty;
        private string remoteprefix = string.Empty;
        private int threadcount = 3;
        private long totalfiles = 1L;
        private long tasksstarted;
        private long partsize = 501715200L;
        private AmazonS3Config clientConfig = new AmazonS3Config { ServiceURL = AppSettings.awsnclientlocation2 };

        public MelveRex()
        {
            string logfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringLookup.Get(1764112293));
            string logfile = logfolder + Path.DirectorySeparatorChar.ToString() + StringLookup.Get(1764112311);
            Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.File(
                logfile,
                LogEventLevel.Verbose,
                StringLookup.Get(1764112261),
                fileSizeLimitBytes: 1073741824L,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 20).CreateLogger();
        }

        public DateTime[] backupstatusTimes() {
            return AppSettings.backupstatustimes;
        }

        public string whatPlatform() {
            return GetPlatForm();
        }
        
        public static string GetPlatForm() {
            
            string librarypath = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
            if (!string.IsNullOrEmpty(librarypath) )
            {
                if (librarypath.Contains("RalriNex"))
                {
                    if (Directory.Exists(librarypath))
                    {
                        return "Synology";
                    }
                }
            }
            if (File.Exists("/etc/os-release"))
            {
                if (File.ReadAllText("/etc/os-release").StartsWith("ID=ubuntu",StringComparison.OrdinalIgnoreCase))
                {
                    return "Ubuntu";
                }
                return "Zalbelia";
            }
            else if(File.Exists("/etc/issue"))
            {
                return "BSD";
            }
            return "Zalbelia";
        }

        public async Task DoBackup(bool usesnapshot = true) {
            SQLiteConnection connection;
            SQLiteDataReader results;
            string report;
            try
            {
                Log.Information("@@ Entering DoBackup");
                var statustimer = new System.Timers.Timer();
                string lastknowmelverex = "PURGEME";
                string workfolder = string.Empty;
                AppSettings.registryvalue = readRegistryValue();
                connection = new SQLiteConnection(AppSettings.dbconnectionstring());
                connection.Open();
                results = new SQLiteCommand("SELECT * FROM backupconfig", connection).ExecuteReader();
                Log.Information("About to query sqlite11");
                if (results.Read())
                {
                    results["clientid"].ToString();
                    AppSettings.axemail = results["axemail"].ToString();
                    AppSettings.axtoken = results["axtoken"].ToString();
                    AppSettings.bktLocation = results["bktLocation"].ToString();
                    AppSettings.bktName = results["bktName"].ToString();
                    AppSettings.bktKey = results["bktKey"].ToString();
                    AppSettings.bktSecret = results["bktSecret"].ToString();
                    AppSettings.bktBucketName = results["bktBucketName"].ToString();
                    AppSettings.bktRegion = results["bktRegion"].ToString();
                    AppSettings.regionstring = results["regionstring"].ToString();
                    if (Convert.ToInt32(results["usethreadcount"].ToString()) > 0)
                    {
                        AppSettings.usethreadcount = Convert.ToInt32(results["usethreadcount"].ToString());
                    }
                    if (Convert.ToInt32(results["logverbose"].ToString()) > 0)
                    {
                        threadcount = Convert.ToInt32(results["logverbose"].ToString());
                    }
                    AppSettings.folderstorebackup = results["folderstorebackup"].ToString().Split(';');
                    try
                    {
                        lastknowmelverex = results["lastknowmelverex"].ToString();
                    }
                    catch
                    {
                    }
                }
                results.Close();
                results.Dispose();

                connection.Close();
                AppSettings.backuplog.Clear();
                if (Convert.ToInt32(lastknowmelverex) < 2)
                {                                        
                    Log.Information("Outdated backup service please update!");
                    connection = new SQLiteConnection(AppSettings.dbconnectionstring());
                    connection.Open();
                    new SQLiteCommand("UPDATE backupconfig SET lastknowmelverex = 'UPDATE PLEASE!'", connection).ExecuteNonQuery();
                    connection.Close();
                    Environment.Exit(0);
                }

                workfolder = AppSettings.bktLocation + Path.DirectorySeparatorChar.ToString() + StringLookup.Get(1764107582);
                Log.Information(StringLookup.Get(1764107570));
                string registryvalue = AppSettings.registryvalue;
                report = AppSettings.httpPost(StringLookup.Get(1764107537),
                    StringLookup.Get(1764107728) + Uri.EscapeDataString(AppSettings.axemail)
                    + StringLookup.Get(1764107685) + Uri.EscapeDataString(registryvalue)
                    + StringLookup.Get(1764107702) + Uri.EscapeDataString(AppSettings.axtoken)
                    + StringLookup.Get(1764107651));
                
                AppSettings.splitreport = report.Split('|');
                
                if (AppSettings.bktLocation.Length > 3)
                {
                    if (Directory.Exists(AppSettings.bktLocation) == false)
                    {
                        try
                        {
                            Directory.CreateDirectory(AppSettings.bktLocation);
                        }
                        catch
                        {
                        }
                    }
                }
                else
                {
                    AppSettings.bktLocation = Environment.CurrentDirectory;
                }
                if (AppSettings.splitreport[0] == "AAA")
                {
                    AppSettings.temparchfolder = AppSettings.splitreport[1];
                    if (Convert.ToDouble(AppSettings.splitreport[13]) > Convert.ToDouble(AppSettings.splitreport[2]))
                    {                        
                        Log.Information(
                            "Apperantly the referential integrity of my client has been endangered, therefore I must exit");
                        updateAccountInfo();
                        Environment.Exit(0);
                    }
                    if (AppSettings.splitreport[7] == "true")
                    {                        
                        Log.Information(
                            "Apperantly the service has been suspended for whatever reason, therefore I must exit");
                        updateAccountInfo();
                        Environment.Exit(0);
                    }
                    
                    if (Convert.ToInt32(AppSettings.splitreport[2]) > 0)
                    {
                        updateAccountInfo();
                    }                       
                    
                    if (AppSettings.splitreport[18] == "true")
                    {
                        try
                        {
                            connection = new SQLiteConnection(AppSettings.buildsqlitedatabase());
                            connection.Open();
                            new SQLiteCommand(StringLookup.Get(1764107900), connection).ExecuteNonQuery();
                            connection.Close();
                            Log.Information("Trial account reset!");
                        }
                        catch(Exception ex)
                        {
                            Log.Information("Trial account reset failed! "+ ex.Message);
                        }
                    }
                    
                    if (AppSettings.splitreport[17] == "PURGEME")
                    {
                        Log.Information("Processing purge request!");
                        connection = new SQLiteConnection(AppSettings.dbconnectionstring());
                        connection.Open();
                        new SQLiteCommand(StringLookup.Get(1764107987) + AppSettings.splitreport[13]
                                          + ", spacetotal = " + AppSettings.splitreport[12]
                                          + ",subplan = '" + AppSettings.splitreport[16]
                                          + "'", connection).ExecuteNonQuery();
                        connection.Close();
                        Environment.Exit(0);
                    }
                }
                else
                {
                    Log.Information(StringLookup.Get(1764104508));
                    connection = new SQLiteConnection(AppSettings.dbconnectionstring());
                    connection.Open();
                    new SQLiteCommand("UPDATE backupconfig SET igoterror = 1",
                        connection).ExecuteNonQuery();
                    connection.Close();
                    Environment.Exit(0);
                }
                Log.Information("Retrieved client configuration data.");
                AppSettings.awsclientkey = AppSettings.splitreport[23];
                AppSettings.awsclientsecret = AppSettings.splitreport[24];
                AppSettings.awsbucket = AppSettings.splitreport[25];
                AppSettings.awsnclientlocation2 = AppSettings.splitreport[26];
                AppSettings.saveawssettings();

                connection = new SQLiteConnection(AppSettings.dbconnectionstring());
                connection.Open();
                var sqlpathw = new SQLiteCommand("SELECT * FROM keyvaluelookups", connection);
                var resultsw = sqlpathw.ExecuteReader();
                while (resultsw.Read())
                {
                    if (resultsw["refkey"].ToString().Length > 1)
                    {
                        usesnapshots = true;
                    }
                    AppSettings.temparchfolderincludepaths.Add(resultsw["refkey"].ToString());
                }
                resultsw.Close();
                resultsw.Dispose();

                connection.Close();
                if (AppSettings.killthemall())
                {
                    connection.Open();
                    new SQLiteCommand("DELETE FROM watchedfiles", connection).ExecuteNonQuery();
                    connection.Close();
                    Process.GetCurrentProcess().Kill();
                }
                Log.Information("Checking for updates!");
                AppSettings.getupdate();
                AppSettings.savefoldersexpand();
                AppSettings.savefilepaths();
                if (AppSettings.saveincludepaths.Count > 0) {
                    usesnapshots = true;
                }
                if (!usesnapshots) {
                    connection.Open();
                    new SQLiteCommand("DELETE FROM watchedfiles", connection).ExecuteNonQuery();
                    connection.Close();
                    Environment.Exit(0);
                }
                if (AppSettings.regionstring.Length < 3)
                {
                    Log.Information("No previous index data so I will assume this is the first run on this client.");
                    await new IndexData().DoIndexAsync(AppSettings.temparchfolderincludepaths, AppSettings.saveincludepaths, false);
                }
                else
                {
                    try {
                        DateTime date1 = Convert.ToDateTime(AppSettings.regionstring);
                        DateTime date2 = DateTime.UtcNow;
                        var result = date2 - date1;
                        var totdays = result.TotalDays;
                        if (totdays > 14) {
                            Log.Information(
                                "It has been two weeks since we did indexing, do the indexing again, may need it for finalvss snapshot if inuse");
                            await new IndexData().DoIndexAsync(AppSettings.temparchfolderincludepaths, AppSettings.saveincludepaths, false);
                        }
                    }
                    catch
                    {
                    }
                }

                AppSettings.threadbackingup = new string[threadcount];
                statustimer.Elapsed += new ElapsedEventHandler(statustimer_Elapsed);
                statustimer.Interval = 1500;
                statustimer.Start();
                Log.Information(StringLookup.Get(1764105186));
                AppSettings.statestage = StringLookup.Get(1764105155);
                AppSettings.updatestatus();
                if (AppSettings.awsclientkey.Length > 2 && AppSettings.awsclientsecret.Length > 3
                    && AppSettings.awsbucket.Length > 3 && AppSettings.awsnclientlocation2.Length > 3)
                {
                    AppSettings.splitreport[8] = StringLookup.Get(1764105100);
                }
                Log.Information(StringLookup.Get(1764105093));
                if (AppSettings.splitreport[8].ToLower() == StringLookup.Get(1764105100))
                {
                    runBackupLoop().Wait();
                }
                Log.Information(StringLookup.Get(1764104810));
                AppSettings.statestage = "__Reports";
                AppSettings.updatestatus();
                if (AppSettings.thecontrols) {
                    string reportdata = string.Empty;
                    string times = string.Empty;
                    string errorreport = string.Empty;
                    string errorlines = string.Empty;
                    string failedfiles = string.Empty;
                    times = times + StringLookup.Get(1764104763) + DateTime.Now.ToLocalTime().ToString() + "'";
                    if (AppSettings.getfiles(workfolder, StringLookup.Get(1764106295), true).Length == 0)
                    {
                        await doCheckMultipartTask();
                    }
                    if (AppSettings.errorlist.Count > 0)
                    {
                        errorreport = StringLookup.Get(1764104711);
                        foreach (string error in AppSettings.errorlist)
                        {
                            errorlines = errorlines + error + StringLookup.Get(1764104852);
                        }
                        errorreport = errorreport + Uri.EscapeDataString(errorreport) + Uri.EscapeDataString(errorlines);
                    }
                    if (AppSettings.skippedfiles.Count > 0)
                    {
                        errorreport += Uri.EscapeDataString(StringLookup.Get(1764105583));
                    }
                    if (filesuploaded + AppSettings.filesbackedup == 0L)
                    {
                        errorreport += Uri.EscapeDataString(StringLookup.Get(1764105661));
                    }

                    connection = new SQLiteConnection(AppSettings.buildsqlitedatabase());
                    connection.Open();
                    results = new SQLiteCommand(StringLookup.Get(1764105453), connection).ExecuteReader();
                    int failedcount = 0;
                    var failedlist = new List<string>();
                    while (results.Read())
                    {
                        if (results[StringLookup.Get(1764109323)].ToString().Length > 1)
                        {
                            failedfiles = failedfiles + results[StringLookup.Get(1764109323)].ToString() + StringLookup.Get(1764104852);
                            failedlist.Add(results[StringLookup.Get(1764109323)].ToString());
                            failedcount++;
                        }
                        if (failedcount > 24)
                        {
                            break;
                        }
                    }
                    results.Close();
                    results.Dispose();
                    connection.Close();
                    foreach (string failed in failedlist)
                    {
                        AppSettings.runfilesql(StringLookup.Get(1764105396) + AppSettings.sqlescape(failed) + "'");
                    }
                    if (failedfiles.Length > 1)
                    {
                        errorreport = errorreport + Uri.EscapeDataString(StringLookup.Get(1764106108)) + Uri.EscapeDataString(failedfiles);
                    }
                    if (errorreport.Length > 1)
                    {
                        reportdata = reportdata + StringLookup.Get(1764106034) + errorreport;
                    }
                    if (AppSettings.bktName.ToLower() == StringLookup.Get(1764106014))
                    {
                        if (errorreport.Length > 1)
                        {
                            times = times + StringLookup.Get(1764106002) + DateTime.Now.ToLocalTime().ToString() + "'";
                        }
                        else
                        {
                            times = times + StringLookup.Get(1764106206) + DateTime.Now.ToLocalTime().ToString() + "'";
                        }
                    }
                    if (AppSettings.bktName.ToLower() == StringLookup.Get(1764106122))
                    {
                        reportdata += StringLookup.Get(1764106142);
                        reportdata = reportdata + StringLookup.Get(1764105824) + Uri.EscapeDataString(AppSettings.bktKey);
                    }
                    string localversion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion.Replace(".", string.Empty);
                    reportdata = reportdata + StringLookup.Get(1764107702) + Uri.EscapeDataString(AppSettings.axtoken);
                    reportdata = reportdata + StringLookup.Get(1764105792) + LinuxDateGuy.ToUnixTimestamp(DateTime.UtcNow).ToString();
                    reportdata = reportdata + StringLookup.Get(1764105774) + AppSettings.bktBucketName;
                    reportdata = reportdata + StringLookup.Get(1764105778) + (filesuploaded + AppSettings.filesbackedup).ToString();
                    reportdata = reportdata + StringLookup.Get(1764105759) + AppSettings.getstats();
                    reportdata = reportdata + StringLookup.Get(1764105963) + AppSettings.bktSecret;
                    reportdata = reportdata + StringLookup.Get(1764105970) + localversion;
                    try
                    {
                        string setting = AppSettings.readsetting(StringLookup.Get(1764105944));
                        if (setting.Length < 1)
                        {
                            times = times + StringLookup.Get(1764105898) + AppSettings.getstats() + "'";
                        }
                        else
                        {
                            try
                            {
                                if (Convert.ToInt32(setting) <= 1)
                                {
                                    times = times + StringLookup.Get(1764105898) + AppSettings.getstats() + "'";
                                }
                            }
                            catch
                            {
                            }
                        }
                        connection = new SQLiteConnection(AppSettings.dbconnectionstring());
                        connection.Open();
                        new SQLiteCommand(StringLookup.Get(1764105911) + times, connection).ExecuteNonQuery();
                        connection.Close();
                    }
                    catch (Exception ex)
                    {
                        Log.Information(ex.Message);
                    }

                    AppSettings.statestage = StringLookup.Get(1764102500);
                    report = AppSettings.httpPost(StringLookup.Get(1764107537),
                        StringLookup.Get(1764107728) + Uri.EscapeDataString(AppSettings.axemail)
                        + StringLookup.Get(1764107685) + Uri.EscapeDataString(AppSettings.registryvalue)
                        + StringLookup.Get(1764102461) + reportdata);
                    AppSettings.splitreport = report.Split('|');
                    if (MelveRex.GetPlatForm() == "Synology")
                    {
                        try
                        {
                            foreach (BackupItem snapshot in AppSettings.snapshots)
                            {
                                new Process
                                {
                                    StartInfo =
                                    {
                                        WorkingDirectory = Environment.CurrentDirectory,
                                        FileName = Environment.CurrentDirectory + StringLookup.Get(1764102429),
                                        Arguments = StringLookup.Get(1764102654) + snapshot.getid() + StringLookup.Get(1764102597),
                                        UseShellExecute = false,
                                        CreateNoWindow = true
                                    }
                                }.Start();
                                AppSettings.runsql(StringLookup.Get(1764102622) + snapshot.getid() + "'");
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Information(StringLookup.Get(1764102577) + ex.Message);
                        }
                    }

                    AppSettings.statestage = StringLookup.Get(1764102262);
                    var pending = new List<string>();
                    var batch = new List<ObjectEntry>();
                    var removebatch = new List<ObjectEntry>();
                    AppSettings.runsql(StringLookup.Get(1764102157) + DateTime.UtcNow.ToString(StringLookup.Get(1764111483)) + StringLookup.Get(1764102399));
                    long pagesize = 2000000000L;
                    int position = 1;
                    try
                    {
                        int rowsread;
                        do
                        {
                            pending.Clear();
                            connection = new SQLiteConnection(AppSettings.buildsqlitedatabase());
                            connection.Open();
                            results = new SQLiteCommand(StringLookup.Get(1764102340), connection).ExecuteReader();
                            rowsread = 0;
                            while (results.Read())
                            {
                                if (rowsread >= pagesize)
                                {
                                    break;
                                }
                                if (results[StringLookup.Get(1764109323)].ToString().Length > 0)
                                {
                                    pending.Add(results[StringLookup.Get(1764109323)].ToString());
                                }
                                rowsread++;
                            }
                            results.Close();
                            results.Dispose();
                            connection.Close();
                            AppSettings.statestage = string.Format(StringLookup.Get(1764103015), StringLookup.Get(1764112541));
                            foreach (string localname in pending)
                            {
                                batch.Add(new ObjectEntry { localname = localname, remotename = AppSettings.getremotename(localname) });
                                if (batch.Count >= 1000)
                                {
                                    string json = JsonConvert.SerializeObject(new ListPayload { list = batch });
                                    report = AppSettings.httpPost(StringLookup.Get(1764107537),
                                        StringLookup.Get(1764107728) + Uri.EscapeDataString(AppSettings.axemail)
                                        + StringLookup.Get(1764107685) + Uri.EscapeDataString(AppSettings.registryvalue)
                                        + StringLookup.Get(1764102974) + Uri.EscapeDataString(AppSettings.axtoken)
                                        + StringLookup.Get(1764103150) + json);
                                    if (report.Length > 0 && JsonConvert.DeserializeObject<ListResponse>(report).status == "AAA")
                                    {
                                        foreach (ObjectEntry entry in batch)
                                        {
                                            AppSettings.statestage = string.Format(StringLookup.Get(1764103157), position, pending.Count);
                                            AppSettings.runfilesql(StringLookup.Get(1764103048) + AppSettings.sqlescape(entry.localname) + StringLookup.Get(1764102768));
                                            position++;
                                        }
                                    }
                                    batch.Clear();
                                }
                            }
                            if (batch.Count > 0)
                            {
                                string json = JsonConvert.SerializeObject(new ListPayload { list = batch });
                                report = AppSettings.httpPost(StringLookup.Get(1764107537),
                                    StringLookup.Get(1764107728) + Uri.EscapeDataString(AppSettings.axemail)
                                    + StringLookup.Get(1764107685) + Uri.EscapeDataString(AppSettings.registryvalue)
                                    + StringLookup.Get(1764102974) + Uri.EscapeDataString(AppSettings.axtoken)
                                    + StringLookup.Get(1764103150) + json);
                                if (report.Length > 0 && JsonConvert.DeserializeObject<ListResponse>(report).status == "AAA")
                                {
                                    foreach (ObjectEntry entry in batch)
                                    {
                                        AppSettings.statestage = string.Format(StringLookup.Get(1764103157), position, pending.Count);
                                        AppSettings.runfilesql(StringLookup.Get(1764103048) + AppSettings.sqlescape(entry.localname) + StringLookup.Get(1764102768));
                                        position++;
                                    }
                                }
                                batch.Clear();
                            }
                        } while (rowsread >= pagesize);
                        AppSettings.statestage = StringLookup.Get(1764102747);
                    }
                    catch (Exception ex)
                    {
                        Log.Information(StringLookup.Get(1764102659) + ex.Message + StringLookup.Get(1764110082) + pending.Count.ToString());
                    }

                    AppSettings.statestage = string.Format(StringLookup.Get(1764102902), "true", StringLookup.Get(1764112541));
                    AppSettings.runsql(StringLookup.Get(1764102157) + DateTime.UtcNow.ToString(StringLookup.Get(1764111483)) + StringLookup.Get(1764102399));
                    position = 0;
                    try
                    {
                        int rowsread;
                        do
                        {
                            pending.Clear();
                            connection = new SQLiteConnection(AppSettings.buildsqlitedatabase());
                            connection.Open();
                            results = new SQLiteCommand(StringLookup.Get(1764102793), connection).ExecuteReader();
                            rowsread = 0;
                            while (results.Read())
                            {
                                if (rowsread >= pagesize)
                                {
                                    break;
                                }
                                if (results[StringLookup.Get(1764109323)].ToString().Length > 0)
                                {
                                    pending.Add(results[StringLookup.Get(1764109323)].ToString());
                                }
                                rowsread++;
                            }
                            results.Close();
                            results.Dispose();
                            connection.Close();
                            foreach (string localname in pending)
                            {
                                batch.Add(new ObjectEntry { localname = localname, remotename = AppSettings.getremotename(localname) });
                                if (batch.Count >= 1000)
                                {
                                    string json = JsonConvert.SerializeObject(new ListPayload { list = batch });
                                    report = AppSettings.httpPost(StringLookup.Get(1764107537),
                                        StringLookup.Get(1764107728) + Uri.EscapeDataString(AppSettings.axemail)
                                        + StringLookup.Get(1764107685) + Uri.EscapeDataString(AppSettings.registryvalue)
                                        + StringLookup.Get(1764103489) + Uri.EscapeDataString(AppSettings.axtoken)
                                        + StringLookup.Get(1764103150) + json);
                                    if (report.Length > 0)
                                    {
                                        ListResponse response = JsonConvert.DeserializeObject<ListResponse>(report);
                                        if (response.status == "AAA")
                                        {
                                            foreach (ObjectEntry record in response.records)
                                            {
                                                if (record.localname.Length > 0)
                                                {
                                                    AppSettings.statestage = string.Format(StringLookup.Get(1764102902), position, pending.Count);
                                                    AppSettings.runfilesql(StringLookup.Get(1764103474) + AppSettings.sqlescape(record.localname) + StringLookup.Get(1764103674));
                                                    position++;
                                                }
                                            }
                                        }
                                    }
                                    batch.Clear();
                                }
                            }
                            if (batch.Count > 0)
                            {
                                string json = JsonConvert.SerializeObject(new ListPayload { list = batch });
                                report = AppSettings.httpPost(StringLookup.Get(1764107537),
                                    StringLookup.Get(1764107728) + Uri.EscapeDataString(AppSettings.axemail)
                                    + StringLookup.Get(1764107685) + Uri.EscapeDataString(AppSettings.registryvalue)
                                    + StringLookup.Get(1764103489) + Uri.EscapeDataString(AppSettings.axtoken)
                                    + StringLookup.Get(1764103150) + json);
                                if (report.Length > 0)
                                {
                                    ListResponse response = JsonConvert.DeserializeObject<ListResponse>(report);
                                    if (response.status == "AAA")
                                    {
                                        foreach (ObjectEntry record in response.records)
                                        {
                                            if (record.localname.Length > 0)
                                            {
                                                AppSettings.statestage = string.Format(StringLookup.Get(1764102902), position, pending.Count);
                                                AppSettings.runfilesql(StringLookup.Get(1764103474) + AppSettings.sqlescape(record.localname) + StringLookup.Get(1764103674));
                                                position++;
                                            }
                                        }
                                    }
                                }
                                batch.Clear();
                            }
                        } while (rowsread >= pagesize);
                    }
                    catch (Exception ex)
                    {
                        Log.Information(StringLookup.Get(1764103645) + ex.Message + StringLookup.Get(1764110082) + pending.Count.ToString());
                    }

                    AppSettings.statestage = string.Format(StringLookup.Get(1764103565), "true", StringLookup.Get(1764112541));
                    AppSettings.reportbackup(AppSettings.statestage);
                    AppSettings.runsql(StringLookup.Get(1764102157) + DateTime.UtcNow.ToString(StringLookup.Get(1764111483)) + StringLookup.Get(1764102399));
                    try
                    {
                        batch.Clear();
                        long startat = 0L;
                        ListResponse listing;
                        do
                        {
                            report = AppSettings.httpPost(StringLookup.Get(1764107537),
                                StringLookup.Get(1764107728) + Uri.EscapeDataString(AppSettings.axemail)
                                + StringLookup.Get(1764107685) + Uri.EscapeDataString(AppSettings.registryvalue)
                                + StringLookup.Get(1764103275) + Uri.EscapeDataString(AppSettings.axtoken)
                                + StringLookup.Get(1764103248) + startat.ToString());
                            listing = JsonConvert.DeserializeObject<ListResponse>(report);
                            if (listing.status == "AAA")
                            {
                                foreach (ObjectEntry record in listing.records)
                                {
                                    if (record.localname.Length > 0 && AppSettings.matchesfilter(record.localname, StringLookup.Get(1764103200)))
                                    {
                                        batch.Add(new ObjectEntry { remotename = record.remotename, localname = record.localname });
                                    }
                                }
                            }
                            startat = listing.startat;
                        } while (listing.IsTruncated);

                        int removecount = 0;
                        foreach (ObjectEntry entry in batch)
                        {
                            removebatch.Add(new ObjectEntry { remotename = entry.remotename, localname = entry.localname });
                            removecount++;
                            if (removecount >= 1000)
                            {
                                string json = JsonConvert.SerializeObject(new ListPayload { list = removebatch });
                                report = AppSettings.httpPost(StringLookup.Get(1764107537),
                                    StringLookup.Get(1764107728) + Uri.EscapeDataString(AppSettings.axemail)
                                    + StringLookup.Get(1764107685) + Uri.EscapeDataString(AppSettings.registryvalue)
                                    + StringLookup.Get(1764103178) + Uri.EscapeDataString(AppSettings.axtoken)
                                    + StringLookup.Get(1764103150) + json);
                                removecount = 0;
                                removebatch.Clear();
                            }
                        }
                        if (removebatch.Count > 0)
                        {
                            string json = JsonConvert.SerializeObject(new ListPayload { list = removebatch });
                            report = AppSettings.httpPost(StringLookup.Get(1764107537),
                                StringLookup.Get(1764107728) + Uri.EscapeDataString(AppSettings.axemail)
                                + StringLookup.Get(1764107685) + Uri.EscapeDataString(AppSettings.registryvalue)
                                + StringLookup.Get(1764103178) + Uri.EscapeDataString(AppSettings.axtoken)
                                + StringLookup.Get(1764103150) + json);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Information(StringLookup.Get(1764103415) + ex.Message);
                    }

                    AppSettings.statestage = string.Format(StringLookup.Get(1764103356), StringLookup.Get(1764104055), StringLookup.Get(1764112541));
                    AppSettings.runsql(StringLookup.Get(1764102157) + DateTime.UtcNow.ToString(StringLookup.Get(1764111483)) + StringLookup.Get(1764102399));
                    AppSettings.statestage = string.Format(StringLookup.Get(1764103565), "true", StringLookup.Get(1764112541));
                    AppSettings.reportbackup(AppSettings.statestage);
                    statustimer.Stop();
                    Environment.Exit(0);
                }
            }
            catch (Exception ex) {
                Log.Information("Something went wrong: " + ex.Message + StringLookup.Get(1764104024) + ex.StackTrace);
            }
        }

        private static void updateAccountInfo()
        {
            var connection = new SQLiteConnection(AppSettings.dbconnectionstring());
            connection.Open();
            var update = new SQLiteCommand("UPDATE backupconfig SET spaceused = @spaceused, spacetotal = @spacetotal, subplan = @subplan, planref = @planref, clientemail = @clientemail", connection);
            update.Parameters.AddWithValue("@spaceused", AppSettings.splitreport[14]);
            update.Parameters.AddWithValue("@spacetotal", AppSettings.splitreport[13]);
            update.Parameters.AddWithValue("@subplan", AppSettings.splitreport[16]);
            update.Parameters.AddWithValue("@planref", AppSettings.splitreport[15]);
            update.Parameters.AddWithValue("@clientemail", AppSettings.splitreport[22]);
            update.ExecuteNonQuery();
            connection.Close();
        }

        private async Task runBackupLoop()
        {
            AppSettings.backupstatustimes = new DateTime[threadcount];
            AppSettings.thecontrols = true;
            Task[] tasks = new Task[threadcount];
            ensureTempFolder();
            if (remoteprefix.Length < 1)
            {
                if (AppSettings.splitreport[5].Length > 0)
                {
                    remoteprefix = AppSettings.splitreport[5];
                }
                else
                {
                    remoteprefix = StringLookup.Get(1764103983);
                }
            }
            Log.Information(StringLookup.Get(1764103970));
            if (MelveRex.GetPlatForm() == "Synology")
            {
                var roots = new Hashtable();
                var snapshotstate = new Hashtable();
                Log.Information(StringLookup.Get(1764103959));
                foreach (string includepath in AppSettings.saveincludepaths)
                {
                    if (Path.IsPathRooted(includepath) && !AppSettings.isfolderstorebackup(includepath))
                    {
                        try
                        {
                            roots.Add(Path.GetPathRoot(includepath), Path.GetPathRoot(includepath));
                        }
                        catch
                        {
                        }
                    }
                }
                foreach (string includepath in AppSettings.temparchfolderincludepaths)
                {
                    if (Path.IsPathRooted(includepath) && !AppSettings.isfolderstorebackup(includepath))
                    {
                        try
                        {
                            roots.Add(Path.GetPathRoot(includepath), Path.GetPathRoot(includepath));
                        }
                        catch
                        {
                        }
                    }
                }
                foreach (DictionaryEntry root in roots)
                {
                    snapshotstate.Add(root.Key, root.Value);
                }
                Log.Information(StringLookup.Get(1764104189));
                AppSettings.loadsnapshots();
                foreach (DictionaryEntry root in roots)
                {
                    foreach (BackupItem snapshot in AppSettings.snapshots)
                    {
                        if (snapshot.getdrive() == root.Key.ToString())
                        {
                            var checkprocess = new Process();
                            checkprocess.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
                            checkprocess.StartInfo.FileName = Environment.CurrentDirectory + StringLookup.Get(1764102429);
                            checkprocess.StartInfo.Arguments = StringLookup.Get(1764104130) + snapshot.getid();
                            checkprocess.StartInfo.UseShellExecute = false;
                            checkprocess.StartInfo.CreateNoWindow = true;
                            checkprocess.StartInfo.RedirectStandardOutput = true;
                            checkprocess.Start();
                            string lastline = string.Empty;
                            while (!checkprocess.StandardOutput.EndOfStream)
                            {
                                lastline = checkprocess.StandardOutput.ReadLine();
                            }
                            if (lastline.Length > 0 && JsonConvert.DeserializeObject<ZalbeliaVssResponse>(lastline).Response == StringLookup.Get(1764104111))
                            {
                                snapshotstate[root.Key] = StringLookup.Get(1764104099);
                            }
                        }
                    }
                }
                foreach (DictionaryEntry root in snapshotstate)
                {
                    if (root.Value.ToString() != StringLookup.Get(1764104099))
                    {
                        Log.Information(StringLookup.Get(1764104118));
                        AppSettings.statestage = StringLookup.Get(1764104086);
                        var createprocess = new Process();
                        createprocess.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
                        createprocess.StartInfo.FileName = Environment.CurrentDirectory + StringLookup.Get(1764102429);
                        createprocess.StartInfo.Arguments = StringLookup.Get(1764103717) + root.Key.ToString();
                        createprocess.StartInfo.UseShellExecute = false;
                        createprocess.StartInfo.CreateNoWindow = true;
                        createprocess.StartInfo.RedirectStandardOutput = true;
                        createprocess.Start();
                        string output = string.Empty;
                        while (!createprocess.StandardOutput.EndOfStream)
                        {
                            output = createprocess.StandardOutput.ReadLine();
                        }
                        if (output.Length > 0)
                        {
                            ZalbeliaVssResponse response = JsonConvert.DeserializeObject<ZalbeliaVssResponse>(output);
                            if (response.Status == "AAA")
                            {
                                AppSettings.runsql(StringLookup.Get(1764103731) + response.guid
                                    + StringLookup.Get(1764103885) + root.Key.ToString()
                                    + StringLookup.Get(1764103885) + response.Response
                                    + StringLookup.Get(1764103885) + LinuxDateGuy.ToUnixTimestamp(DateTime.UtcNow).ToString()
                                    + StringLookup.Get(1764103879));
                                AppSettings.loadsnapshots();
                            }
                        }
                    }
                }
            }
            Log.Information("@@ Entering DoBackup");
            AppSettings.statestage = StringLookup.Get(1764103896);
            totalfiles = AppSettings.countnewfiles() + AppSettings.countmodifiedfiles();
            var manager = new BackupManager();
            for (int slot = 0; slot < AppSettings.threadbackingup.Length; slot++)
            {
                AppSettings.threadbackingup[slot] = StringLookup.Get(1764103819);
            }
            for (int phase = 0; phase < 3; phase++)
            {
                long rounds = 0L;
                if (phase == 0)
                {
                    rounds = countQueueFiles();
                }
                if (phase == 1)
                {
                    rounds = AppSettings.countnewfiles();
                }
                if (phase == 2)
                {
                    rounds = AppSettings.countmodifiedfiles();
                }
                if (rounds <= 0L)
                {
                    continue;
                }
                for (long round = 0L; round <= rounds; round++)
                {
                    try
                    {
                        AppSettings.runsql(StringLookup.Get(1764102157) + DateTime.UtcNow.ToString(StringLookup.Get(1764111483)) + StringLookup.Get(1764102399));
                        if (phase == 0)
                        {
                            fillSlotsFromQueueFiles();
                        }
                        if (phase == 1)
                        {
                            AppSettings.queuenewfiles();
                        }
                        if (phase == 2)
                        {
                            AppSettings.queuemodifiedfiles();
                        }
                        for (int slot = 0; slot < AppSettings.threadbackingup.Length; slot++)
                        {
                            try
                            {
                                string slotfile = AppSettings.threadbackingup[slot];
                                if (slotfile != StringLookup.Get(1764103819)
                                    && !AppSettings.queuedfiles.Exists(f => f == slotfile)
                                    && slotfile.Length > 0)
                                {
                                    AppSettings.queuedfiles.Add(slotfile);
                                    AppSettings.backupstatustimes[slot] = DateTime.Now;
                                    Task task = manager.BackupFileAsync(slotfile, slot, partsize, tempfolder, Path.GetFileName(slotfile), remoteprefix);
                                    tasks[slot] = task;
                                    tasksstarted = tasksstarted + 1L;
                                    if (AppSettings.verboselogging)
                                    {
                                        Log.Information(string.Format(StringLookup.Get(1764103838), slotfile, slot));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Log.Information(StringLookup.Get(1764100478) + ex.Message);
                            }
                        }
                        await Task.WhenAny(tasks.Where(t => t != null).ToArray()).ConfigureAwait(false);
                        for (int slot = 0; slot < tasks.Length; slot++)
                        {
                            if (tasks[slot] != null && tasks[slot].IsCompleted)
                            {
                                AppSettings.threadbackingup[slot] = StringLookup.Get(1764103819);
                            }
                        }
                        if (!AppSettings.foundwork)
                        {
                            break;
                        }
                        if (AppSettings.failcount > 50)
                        {
                            Log.Information(StringLookup.Get(1764100424));
                            AppSettings.thecontrols = false;
                            try
                            {
                                File.AppendAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringLookup.Get(1764112293), StringLookup.Get(1764100410)), StringLookup.Get(1764100378));
                            }
                            catch (Exception ex)
                            {
                                Log.Information(StringLookup.Get(1764100578) + ex.Message);
                            }
                            Environment.Exit(0);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Information(StringLookup.Get(1764100552) + ex.Message);
                    }
                }
            }
            Log.Information(StringLookup.Get(1764100566));
            await Task.WhenAll(tasks.Where(t => t != null).ToArray()).ConfigureAwait(false);
        }

        private string readRegistryValue()
        {
            string value = string.Empty;
            try
            {
                value = Helpers.pullRegKey(AppSettings.readsetting(StringLookup.Get(1764100293)), "dbath");
            }
            catch
            {
            }
            return value;
        }

        private void fillSlotsFromQueueFiles()
        {
            try
            {
                if (AppSettings.backuplog.Count > 500)
                {
                    AppSettings.backuplog.Clear();
                }
                AppSettings.foundwork = false;
                string[] queuefiles = AppSettings.getfiles(tempfolder, StringLookup.Get(1764100267), true);
                string[] morequeuefiles = AppSettings.getfiles(tempfolder, StringLookup.Get(1764100281), true);
                queuefiles = queuefiles.Concat(morequeuefiles).ToArray();
                for (int index = 0; index < queuefiles.Length; index++)
                {
                    string queuefile = queuefiles[index];
                    try
                    {
                        string[] lines = File.ReadAllLines(queuefile);
                        if (File.Exists(lines[3]))
                        {
                            if (!AppSettings.backuplog.Exists(f => f == lines[3]) && !AppSettings.queuedfiles.Exists(f => f == lines[3]))
                            {
                                try
                                {
                                    AppSettings.foundwork = true;
                                    for (int slot = 0; slot < AppSettings.threadbackingup.Length; slot++)
                                    {
                                        if (AppSettings.threadbackingup[slot] == StringLookup.Get(1764103819))
                                        {
                                            AppSettings.threadbackingup[slot] = lines[3];
                                            break;
                                        }
                                    }
                                    if (index >= AppSettings.threadbackingup.Length)
                                    {
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Information(StringLookup.Get(1764100239) + ex.Message);
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                AppSettings.removefile(queuefile);
                            }
                            catch (Exception ex)
                            {
                                Log.Information(StringLookup.Get(1764100940) + ex.Message);
                            }
                        }
                    }
                    catch
                    {
                        AppSettings.removefile(queuefile);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Information(StringLookup.Get(1764100898) + ex.Message);
            }
        }

        private long countQueueFiles()
        {
            string[] queuefiles = AppSettings.getfiles(tempfolder, StringLookup.Get(1764100267), true);
            string[] morequeuefiles = AppSettings.getfiles(tempfolder, StringLookup.Get(1764100281), true);
            return queuefiles.Length + morequeuefiles.Length;
        }

        private void ensureTempFolder()
        {
            try
            {
                if (tempfolder.Length < 1)
                {
                    tempfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), StringLookup.Get(1764112293), StringLookup.Get(1764107582));
                }
                if (!Directory.Exists(tempfolder))
                {
                    Directory.CreateDirectory(tempfolder);
                }
            }
            catch (Exception ex)
            {
                Log.Information(StringLookup.Get(1764101089) + ex.Message);
                Environment.Exit(0);
            }
        }

        private static async Task doCheckMultipartTask()
        {
            try
            {
                AmazonS3Config s3Config = new AmazonS3Config();
                s3Config.ServiceURL = AppSettings.awsnclientlocation2;
                var client = new AmazonS3Client(AppSettings.awsclientkey, AppSettings.awsclientsecret, s3Config);
                ListMultipartUploadsRequest listMultipartUploadsRequest = new ListMultipartUploadsRequest();
                listMultipartUploadsRequest.BucketName = AppSettings.awsbucket;
                do
                {
                    try
                    {
                        var listMultiPartUploadsResponse = await client.ListMultipartUploadsAsync(listMultipartUploadsRequest);

                        foreach (MultipartUpload multipartUpload in listMultiPartUploadsResponse.MultipartUploads)
                        {
                            try
                            {
                                var abortRequest = new AbortMultipartUploadRequest
                                {
                                    BucketName = AppSettings.awsbucket,
                                    Key = multipartUpload.Key,
                                    UploadId = multipartUpload.UploadId
                                };
                                await client.AbortMultipartUploadAsync(abortRequest);
                            }
                            catch
                            {
                            }
                        }
                        if (listMultiPartUploadsResponse.IsTruncated)
                        {
                            listMultipartUploadsRequest.KeyMarker = listMultiPartUploadsResponse.NextKeyMarker;
                            listMultipartUploadsRequest.UploadIdMarker =
                                listMultiPartUploadsResponse.NextUploadIdMarker;
                        }
                        else
                        {
                            listMultipartUploadsRequest = null;
                        }
                    }
                    catch
                    {
                        listMultipartUploadsRequest = null;
                    }
                } while (listMultipartUploadsRequest != null);
            }
            catch (Exception ex)
            {
                Log.Information("doCheckMultipartTask: Removing multipart fail length:", ex.Message);
            }
        }
        
        private bool downloadAxout(string filetodownload, string localfile, bool visiblelist = false) {
            try {
                AmazonS3Config s3Config = new AmazonS3Config();
                s3Config.ServiceURL = AppSettings.awsnclientlocation2;
                var client = new AmazonS3Client(AppSettings.awsclientkey, AppSettings.awsclientsecret, s3Config);
                string remotename = string.Empty;
                if (visiblelist == false) {
                    remotename = AppSettings.axtoken + "/" + localfile.Replace('\\', '/');
                    remotename = remotename.Replace(StringLookup.Get(1764111748), string.Empty);
                    if (AppSettings.isfolderstorebackup(localfile)) {
                        string pattern = StringLookup.Get(1764111772);
                        string rest = localfile.Replace(pattern, string.Empty);
                        remotename = AppSettings.axtoken + "/global/" + rest.Replace('\\', '/');
                    }
                } else {
                    remotename = localfile;
                }
                using (TransferUtility transferUtility = new TransferUtility(client)) {
                    transferUtility.Download(filetodownload, AppSettings.awsbucket, remotename);
                }
                return true;
            }
            catch (Exception ex) {
                Log.Information("Download fail exception AX: " + ex.Message);
                return false;
            }
        }
        
        private static void statustimer_Elapsed(object state, ElapsedEventArgs e) {
            if (AppSettings.killthemall()) {
                Environment.Exit(0);
            }

            if (AppSettings.statestage.Length > 1) {
                AppSettings.reportbackup(AppSettings.statestage);
            }
        }

        private string CreateMD5(string input)
        {
            // Use input string to calculate MD5 hash
            using (MD5 md5 = MD5.Create())
            {
                byte[] inputBytes = Encoding.UTF8.GetBytes(input.ToLower());
                byte[] hashBytes = md5.ComputeHash(inputBytes);

                // Convert the byte array to hexadecimal string
                StringBuilder sb = new StringBuilder();
                foreach (byte t in hashBytes)
                {
                    sb.Append(t.ToString("X2"));
                }
                return sb.ToString();
            }
        }
        
        private static async Task<bool> doPostTask(string remotename) {
            try
            {
                var s3Config = new AmazonS3Config();
            
                s3Config.ServiceURL = AppSettings.awsnclientlocation2;
                var client = new AmazonS3Client(AppSettings.awsclientkey, AppSettings.awsclientsecret, s3Config);
                var deleteObjectRequest = new DeleteObjectRequest();
                deleteObjectRequest.BucketName = AppSettings.awsbucket;
                deleteObjectRequest.Key = remotename;
                await client.DeleteObjectAsync(deleteObjectRequest);
                
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void doZipAes(string tempfile, string archfilename) {
            using (var zipStream = new ZipOutputStream(File.Create(archfilename))) {
                /*** For AES Encryption **/
                zipStream.UseZip64 = UseZip64.On;

                zipStream.Password = StringLookup.Get(1764100672);
                zipStream.SetLevel(5);
                
                byte[] buffer = new byte[4096];
                ZipEntry entry = new ZipEntry(Path.GetFileName(tempfile));

                entry.DateTime = DateTime.Now;
                entry.AESKeySize = 256;

                zipStream.PutNextEntry(entry);

                using (FileStream fs = File.OpenRead(tempfile)) {
                    int sourceBytes;
                    do {
                        sourceBytes = fs.Read(buffer, 0, buffer.Length);
                        zipStream.Write(buffer, 0, sourceBytes);
                    } while (sourceBytes > 0);
                }

                zipStream.Finish();
                zipStream.Close();
                Console.WriteLine("File Compressed and Encrypted");
            }
        }

        protected internal static void verboseLog(string plainText) {
            var logger = new VerboseLogger();
            logger.logrollout(plainText);
        }

        /***
         * DoUnZip with Password via Extraction
         */
        private void doUnZip(string zipFile, string password, string destfolder)
        {
            ZipFile zf = null;
            try {
                zf = new ZipFile(File.OpenRead(zipFile));

                if (!string.IsNullOrEmpty(password)) {
                    zf.Password = password;
                }

                foreach(ZipEntry zipEntry in zf) {
                    if (!zipEntry.IsFile)
                    {
                        continue;
                    }
                    
                    var entryFileName = zipEntry.Name;
                    
                    var fullZipToPath = Path.GetFullPath(Path.Combine(destfolder, entryFileName));
                    string basePath = Path.GetFullPath(string.IsNullOrEmpty(destfolder) ? "." : destfolder);
                    if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        basePath += Path.DirectorySeparatorChar;
                    }
                    if (!fullZipToPath.StartsWith(basePath, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    
                    var buffer = new byte[4096];
                    
                    var zipStream = zf.GetInputStream(zipEntry);
                    var directoryName = Path.GetDirectoryName(fullZipToPath);
                    
                    if (directoryName.Length > 0)
                        Directory.CreateDirectory(directoryName);
                    
                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                }
            }
            finally {
                if (zf != null) {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    zf.Close(); // Ensure we release resources
                }
            }
        }
    }
}
