using TalleRia.Core.Services;
using Xunit;
using static TalleRia.Tests.TestSupport;

namespace TalleRia.Tests
{
    public class BackendTests
    {
        [Fact]
        public async Task FolderJobUploadsEachFileUnderItsRelativePath()
        {
            WriteConfig();
            string bucket = await NewBucketAsync();
            string folder = NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "a.txt"), "first");
            File.WriteAllText(Path.Combine(folder, "sub", "b.txt"), "second file");
            // A folder job uses the destination key as a prefix, and the relative path is joined
            // with forward slashes: "sub\b.txt" becomes "backup/sub/b.txt".
            var job = StoreJob(folder, bucket, "backup");

            RunBackend("--jobId", job.Id);

            Assert.Equal("Completed", JobManager.GetJob(job.Id)!.Status);
            Assert.Equal("first"u8.ToArray(), await DownloadAsync(bucket, "backup/a.txt"));
            Assert.Equal("second file"u8.ToArray(), await DownloadAsync(bucket, "backup/sub/b.txt"));
        }

        [Fact]
        public async Task SingleFileJobUploadsToDestinationKey()
        {
            WriteConfig();
            string bucket = await NewBucketAsync();
            string file = Path.Combine(NewFolder(), "report.bin");
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4 });
            // A single file goes to the key exactly as given, with no file name added.
            var job = StoreJob(file, bucket, "reports/latest.bin");

            RunBackend("--jobId", job.Id);

            Assert.Equal("Completed", JobManager.GetJob(job.Id)!.Status);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, await DownloadAsync(bucket, "reports/latest.bin"));
        }

        [Fact]
        public void StartWithoutJobIdSaysSo()
        {
            // The flag is given without a value.
            Assert.Contains("No jobId provided.", RunBackend("--jobId"));
        }

        [Fact]
        public void UnknownJobIdIsReported()
        {
            Assert.Contains("Job missing-id not found.", RunBackend("--jobId", "missing-id"));
        }

        [Fact]
        public void MissingConfigMarksTheJob()
        {
            // No config exists, so the job fails before any upload; its bucket and key are never
            // used.
            File.Delete(ConfigPath);
            var job = StoreJob(NewFolder(), "bucket", "key");

            RunBackend("--jobId", job.Id);

            Assert.Equal("Error: Config not found", JobManager.GetJob(job.Id)!.Status);
        }
    }
}
