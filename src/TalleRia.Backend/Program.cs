/*
 * Runs one upload job named on the command line, end to end. It looks the job up through
 * JobManager, decrypts a JSON config holding the storage account fields and builds an
 * R2StorageService from them. It then waits for internet access and uploads either one file or
 * every file under a folder. The job's status string is updated at each stage: In Progress,
 * Waiting for Network, Completed or Error.
 */
using TalleRia.Services;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using TalleRia.Core.Services;

namespace TalleRia.Backend
{
    class Program
    {
        static async Task Main(string[] args)
        {
            string jobId = string.Empty;
            // The first "--jobId" that has a value after it wins. A trailing "--jobId" with
            // nothing after it is ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--jobId" && i + 1 < args.Length)
                {
                    jobId = args[i + 1];
                    break;
                }
            }

            if (string.IsNullOrEmpty(jobId))
            {
                Console.WriteLine("No jobId provided.");
                return;
            }

            var job = JobManager.GetJob(jobId);
            if (job == null)
            {
                Console.WriteLine($"Job {jobId} not found.");
                return;
            }

            // Read before the next line overwrites the status, so the paused state is kept. It is
            // passed negated to each UploadPausableFileAsync call.
            bool isPaused = job.Status == "Paused";
            JobManager.UpdateJobStatus(jobId, "In Progress");
            
            try
            {
                //Get config from dat file
                string configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\..\TalleRia\bin\Debug\net10.0-windows\config.dat");
                // Tries a config.dat four levels up from the base directory, in the sibling
                // TalleRia project's output folder, before falling back to the executable's own
                // folder.
                if (!File.Exists(configFilePath))
                {
                    configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.dat"); // Fallback for production
                }
                if (!File.Exists(configFilePath))
                {
                    JobManager.UpdateJobStatus(jobId, "Error: Config not found");
                    return;
                }

                byte[] encryptedData = File.ReadAllBytes(configFilePath);
                // CurrentUser scope only decrypts data protected under the same Windows account;
                // otherwise a CryptographicException is thrown and caught below as "Error".
                byte[] decryptedData = ProtectedData.Unprotect(encryptedData, null, DataProtectionScope.CurrentUser);
                string jsonString = Encoding.UTF8.GetString(decryptedData);

                var doc = JsonDocument.Parse(jsonString);
                // A missing property makes GetProperty throw; a JSON null becomes an empty string.
                string accountId = doc.RootElement.GetProperty("AccountId").GetString() ?? "";
                string accessKey = doc.RootElement.GetProperty("AccessKey").GetString() ?? "";
                string secretAccessKey = doc.RootElement.GetProperty("SecretAccessKey").GetString() ?? "";

                var r2Service = new R2StorageService(accountId, accessKey, secretAccessKey);
            
            // Check Internet connectivity before starting Upload
            if (!TalleRia.Helpers.ConnectivityGuard.IsInternetAvailable())
            {
                JobManager.UpdateJobStatus(jobId, "Waiting for Network");
            }

            TalleRia.Helpers.ConnectivityGuard.WaitUntilInternetAvailable(
                onDisconnected: () => JobManager.UpdateJobStatus(jobId, "Waiting for Network"),
                onReconnected: () => JobManager.UpdateJobStatus(jobId, "In Progress")
            );

            // Set again here whether or not the callbacks fired.
            JobManager.UpdateJobStatus(jobId, "In Progress");
            
            // Construct pause event name
            string pauseEventName = $@"Global\SolrevoJob_{jobId}_PauseEvent";

            if (Directory.Exists(job.SourceFilePath))
            {
                // It's a folder, upload all files inside
                var files = Directory.GetFiles(job.SourceFilePath, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    // Example: source C:\data, file C:\data\sub\a.txt, destination "backup" gives
                    // "sub\a.txt", then "backup/sub\a.txt", then "backup/sub/a.txt" after the
                    // slash replace.
                    string relativePath = file.Substring(job.SourceFilePath.Length).TrimStart('\\', '/');
                    string fileKey = job.DestinationKey.EndsWith("/") 
                        ? job.DestinationKey + relativePath 
                        : job.DestinationKey + "/" + relativePath;
                    fileKey = fileKey.Replace("\\", "/");

                    long fileSize = new FileInfo(file).Length;
                    // Files for which ObjectExistsAsync reports the key with this size are
                    // skipped, so a rerun only uploads what is still missing.
                    if (!await r2Service.ObjectExistsAsync(job.DestinationBucket, fileKey, fileSize))
                    {
                        await r2Service.UploadPausableFileAsync(job.DestinationBucket, fileKey, file, pauseEventName, !isPaused);
                    }
                }
            }
            else
            {
                // It's a single file
                long fileSize = new FileInfo(job.SourceFilePath).Length;
                if (!await r2Service.ObjectExistsAsync(job.DestinationBucket, job.DestinationKey, fileSize))
                {
                    await r2Service.UploadPausableFileAsync(job.DestinationBucket, job.DestinationKey, job.SourceFilePath, pauseEventName, !isPaused);
                }
            }

                // Reached only after every upload has been awaited.
                JobManager.UpdateJobStatus(jobId, "Completed");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                JobManager.UpdateJobStatus(jobId, "Error");
            }
        }
    }
}
