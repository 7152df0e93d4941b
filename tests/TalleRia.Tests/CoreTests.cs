/*
 * Exercises the core storage and persistence services against the S3-compatible endpoint named by
 * AWS_ENDPOINT_URL_S3, and against the per-user job store and audit log on disk. Each test gets a
 * fresh bucket or temp folder from the TestSupport helpers, so object names never clash. The job
 * store file and the audit log are shared between tests, so the tests that use them overwrite or
 * clear them before asserting. The tests cover size-sensitive existence checks, recovery of the
 * job store from broken JSON, the audit log's cap and ordering, and file round-trips through the
 * local-drive and R2 providers.
 */
using Amazon.Runtime;
using Amazon.S3;
using TalleRia.Core.Services;
using TalleRia.Models;
using TalleRia.Services;
using Xunit;
using static TalleRia.Tests.TestSupport;

namespace TalleRia.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// This is the per-user ApplicationData location of the job store, which the job-store test
        /// overwrites with broken JSON before loading it.
        /// </summary>
        private static readonly string _jobsFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalleRia", "scheduled_jobs.json");

        [Fact]
        public async Task ObjectExistsOnlyForTheSameSize()
        {
            var r2 = NewR2();
            string bucket = await NewBucketAsync();
            string file = Path.Combine(NewFolder(), "f.txt");
            File.WriteAllText(file, "12345");
            await r2.UploadFileAsync(bucket, "f.txt", file);

            // The upload wrote "12345", which is 5 ASCII bytes, so only size 5 matches. Size 6 is
            // rejected even though the key exists, and a missing key is rejected even when the
            // size is right.
            Assert.True(await r2.ObjectExistsAsync(bucket, "f.txt", 5));
            Assert.False(await r2.ObjectExistsAsync(bucket, "f.txt", 6));
            Assert.False(await r2.ObjectExistsAsync(bucket, "missing.txt", 5));
        }

        [Fact]
        public void JobStoreToleratesBadInputAndUnknownIds()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_jobsFilePath)!);
            File.WriteAllText(_jobsFilePath, "{ not json");
            // Malformed JSON must load as an empty list rather than throw.
            Assert.Empty(JobManager.LoadJobs());

            // StoreJob loads the now-empty list, appends the job and saves, which makes the file
            // valid JSON again.
            var job = StoreJob("source", "bucket", "key");
            job.ScheduleData = new ScheduleData { ScheduleType = ScheduleType.Weekly, SelectedWeekDays = new List<DayOfWeek> { DayOfWeek.Friday } };
            JobManager.SaveJobs(new List<ScheduledJob> { job });
            string before = File.ReadAllText(_jobsFilePath);
            // Updating an id that is not in the store must leave the file byte-for-byte unchanged.
            JobManager.UpdateJobStatus("unknown", "Completed");
            Assert.Equal(before, File.ReadAllText(_jobsFilePath));
            // This also proves the weekday list survives the save and load round trip.
            Assert.Equal(DayOfWeek.Friday, JobManager.GetJob(job.Id)!.ScheduleData!.SelectedWeekDays!.Single());
        }

        [Fact]
        public async Task AuditLogKeepsTheNewestThousandNewestFirst()
        {
            var log = new AuditLogService();
            log.ClearLogs();
            // The loop runs i = 0..1000, which writes 1001 entries. With a cap of 1000, "file0" is
            // dropped; newest-first order puts "file1000" first and "file1" last.
            for (int i = 0; i <= 1000; i++)
            {
                await log.LogActionAsync("Upload", "file" + i, "Success");
            }

            var logs = log.GetLogs();
            Assert.Equal(1000, logs.Count);
            Assert.Equal("file1000", logs.First().Target);
            Assert.Equal("file1", logs.Last().Target);

            log.ClearLogs();
            Assert.Empty(log.GetLogs());
            // A new instance also sees no entries, so ClearLogs empties the stored log and not
            // just this object's copy.
            Assert.Empty(new AuditLogService().GetLogs());
        }

        [Fact]
        public async Task LocalDriveRoundTripsAFile()
        {
            var provider = new LocalDriveProvider();
            string path = Path.Combine(NewFolder(), "nested", "f.bin");

            // The "nested" directory does not exist yet, so the upload has to create it.
            await provider.UploadFileAsync(path, new MemoryStream(new byte[] { 7, 8, 9 }));

            using var stream = await provider.DownloadFileAsync(path);
            var copy = new MemoryStream();
            await stream.CopyToAsync(copy);
            Assert.Equal(new byte[] { 7, 8, 9 }, copy.ToArray());
            // Listing the parent folder returns full paths, not bare file names.
            Assert.Equal(new[] { path }, await provider.ListFilesAsync(Path.GetDirectoryName(path)!));
        }

        [Fact]
        public async Task CloudflareR2RoundTripsAFile()
        {
            var client = new AmazonS3Client(new BasicAWSCredentials("access", "secret"),
                new AmazonS3Config { ServiceURL = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL_S3") });
            var provider = new CloudflareR2Provider(client);
            string bucket = await NewBucketAsync();
            Assert.Empty(await provider.ListFilesAsync(bucket));

            // The first path segment names the bucket and the rest ("dir/f.txt") becomes the
            // object key.
            await provider.UploadFileAsync(bucket + "/dir/f.txt", new MemoryStream("hello"u8.ToArray()));
            // A path made of the bucket name alone is stored under the key "uploaded_file", as the
            // listing below shows.
            await provider.UploadFileAsync(bucket, new MemoryStream("plain"u8.ToArray()));

            using var stream = await provider.DownloadFileAsync(bucket + "/dir/f.txt");
            Assert.Equal("hello", await new StreamReader(stream).ReadToEndAsync());
            // The keys are sorted before comparing, so the provider's listing order does not
            // matter.
            Assert.Equal(new[] { "dir/f.txt", "uploaded_file" }, (await provider.ListFilesAsync(bucket)).OrderBy(k => k));
        }
    }
}
