using System;
using System.IO;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Transfer;

namespace RalriNex
{
    /// <summary>
    /// Backs up one file: a copy in the temp folder is uploaded to the bucket and then deleted.
    /// </summary>
    public class BackupManager
    {
        public async Task BackupFileAsync(string file, int slot, long partsize, string tempfolder, string name, string remoteprefix)
        {
            string tempfile = Path.Combine(tempfolder, name);
            try
            {
                File.Copy(file, tempfile, true);
                var client = new AmazonS3Client(AppSettings.awsclientkey, AppSettings.awsclientsecret, new AmazonS3Config { ServiceURL = AppSettings.awsnclientlocation2 });
                using (var transferUtility = new TransferUtility(client))
                {
                    var request = new TransferUtilityUploadRequest
                    {
                        FilePath = tempfile,
                        BucketName = AppSettings.awsbucket,
                        Key = remoteprefix + AppSettings.getremotename(file),
                        PartSize = partsize
                    };
                    // Progress keeps the slot's time fresh for the worker's watchdog.
                    request.UploadProgressEvent += (sender, e) => AppSettings.backupstatustimes[slot] = DateTime.Now;
                    await transferUtility.UploadAsync(request).ConfigureAwait(false);
                }
                AppSettings.runfilesql("UPDATE files SET backedup = 1, btime = @p0 WHERE fname = @p1", LinuxDateGuy.ToUnixTimestamp(DateTime.UtcNow), file);
                AppSettings.filesbackedup++;
            }
            catch (Exception ex)
            {
                AppSettings.runfilesql("UPDATE files SET failures = failures + 1, errortext = @p0 WHERE fname = @p1", ex.Message, file);
                AppSettings.failcount++;
                AppSettings.errorlist.Add(file + ": " + ex.Message);
            }
            finally
            {
                AppSettings.removefile(tempfile);
                AppSettings.queuedfiles.Remove(file);
            }
        }
    }
}
