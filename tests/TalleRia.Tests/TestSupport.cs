/*
 * Shared helpers that give each test unique buckets and temp folders, seed the config file and job
 * store, and run the backend the way a scheduled task would. Every R2 call uses the same fixed
 * credentials that WriteConfig stores, so the view model, the backend and the helpers all reach
 * the same S3-compatible endpoint. Bucket and folder names come from GUIDs, so tests can share the
 * endpoint and the temp directory without clearing them between runs.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalleRia.Core.Services;
using TalleRia.Models;
using TalleRia.Services;
using Xunit;

// The tests share config.dat, the job store and the audit log, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalleRia.Tests
{
    /// <summary>
    /// Runs against the R2 stand-in that tests/run.sh starts (AWS_ENDPOINT_URL_S3).
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>
        /// config.dat sits beside the test binaries; the view-model tests delete and write it here.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "config.dat");

        public static R2StorageService NewR2() => new R2StorageService("account", "access", "secret");

        public static async Task<string> NewBucketAsync()
        {
            // "t" plus 12 lowercase hex characters gives a 13-character name that meets S3 bucket
            // naming rules and is unlikely to repeat.
            string bucket = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            await NewR2().CreateBucketAsync(bucket);
            return bucket;
        }

        /// <summary>
        /// Empties the R2 stand-in, for tests that count every bucket.
        /// </summary>
        public static async Task ResetR2Async()
        {
            using var client = new HttpClient();
            // This posts to the endpoint's reset route to drop every bucket, and fails the test on
            // a non-success status.
            var response = await client.PostAsync(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3") + "/moto-api/reset", null);
            response.EnsureSuccessStatusCode();
        }

        public static string NewFolder()
        {
            // Each call returns a new, empty folder under the system temp directory.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static void WriteConfig()
        {
            // The JSON is encrypted with DPAPI for the current user and no extra entropy, so it
            // can be read back only by this user on this machine.
            string json = JsonSerializer.Serialize(new { AccountId = "account", AccessKey = "access", SecretAccessKey = "secret" });
            File.WriteAllBytes(ConfigPath, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
        }

        public static ScheduledJob StoreJob(string source, string bucket, string key)
        {
            // The job is appended to the loaded list rather than replacing it, so jobs stored by
            // earlier steps survive.
            var job = new ScheduledJob { Id = Guid.NewGuid().ToString(), Status = "Scheduled", SourceFilePath = source, DestinationBucket = bucket, DestinationKey = key };
            var jobs = JobManager.LoadJobs();
            jobs.Add(job);
            JobManager.SaveJobs(jobs);
            return job;
        }

        /// <summary>
        /// Runs the backend as its own process, as Task Scheduler does, and returns what it prints.
        /// </summary>
        public static string RunBackend(params string[] args)
        {
            // The backend DLL is launched through the dotnet host from the test output folder;
            // ArgumentList passes each argument as-is, with no manual quoting.
            var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TalleRia.Backend.dll"));
            foreach (string arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }
            using var process = Process.Start(startInfo)!;
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // stall the child process.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public static async Task<byte[]> DownloadAsync(string bucket, string key)
        {
            string path = Path.Combine(NewFolder(), "download");
            // A false return fails the test, and the key is named in the message.
            Assert.True(await NewR2().DownloadObjectAsync(bucket, key, path), $"{key} was not downloaded");
            return File.ReadAllBytes(path);
        }
    }
}
