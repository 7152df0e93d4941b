/*
 * Drives MainViewModel the way the window does: it sets properties, swaps the RequestFileBrowse,
 * RequestFolderBrowse and RequestFileSave delegates for lambdas that return fixed paths, and
 * executes commands. It then checks Buckets, Objects, Jobs, Stats, StatusMessage and Logs.
 * ConnectedViewModelAsync writes the encrypted config before constructing and refreshing, so those
 * tests start with buckets already loaded. Jobs are checked end to end by launching the backend
 * process with --jobId and reading the stored status back through JobManager.
 */
using TalleRia.Core.Services;
using TalleRia.Models;
using TalleRia.ViewModel;
using Xunit;
using static TalleRia.Tests.TestSupport;

namespace TalleRia.Tests
{
    public class MainViewModelTests
    {
        [Fact]
        public async Task SavedSettingsLetTheBackendRunAJob()
        {
            // Removing config.dat leaves the constructor no saved settings, so the settings panel
            // must be showing.
            File.Delete(ConfigPath);
            var vm = new MainViewModel();
            Assert.True(vm.IsSettingsVisible);
            vm.AccountId = "account";
            vm.AccessKey = "access";
            vm.SecretAccessKey = "secret";

            // Saving writes config.dat, and the backend run below completes only if it can read
            // the same credentials.
            vm.SaveSettingsCommand.Execute(null);

            Assert.False(vm.IsSettingsVisible);
            string file = Path.Combine(NewFolder(), "f.txt");
            File.WriteAllText(file, "data");
            var job = StoreJob(file, await NewBucketAsync(), "f.txt");
            RunBackend("--jobId", job.Id);
            Assert.Equal("Completed", JobManager.GetJob(job.Id)!.Status);
            // A fresh view model reloads the saved secret from config.dat.
            Assert.Equal("secret", new MainViewModel().SecretAccessKey);
        }

        private static async Task<MainViewModel> ConnectedViewModelAsync()
        {
            // The config must exist before the constructor runs, since the constructor loads
            // settings; the refresh then fills Buckets.
            WriteConfig();
            var vm = new MainViewModel();
            await vm.RefreshCommand.ExecuteAsync(null);
            return vm;
        }

        /// <summary>
        /// Writes a file of `size` bytes counting 0, 1, 2... and wrapping after 255 through the
        /// byte cast. It selects the target bucket and makes the browse delegate return that file,
        /// so the upload command skips any dialog.
        /// </summary>
        private static async Task UploadAsync(MainViewModel vm, string bucket, string name, int size)
        {
            string file = Path.Combine(NewFolder(), name);
            File.WriteAllBytes(file, Enumerable.Range(0, size).Select(i => (byte)i).ToArray());
            vm.SelectedBucket = vm.Buckets.Single(b => b.BucketName == bucket);
            vm.RequestFileBrowse = () => file;
            await vm.UploadFileCommand.ExecuteAsync(null);
        }

        [Fact]
        public async Task BucketsAndObjectsAreManagedAndCounted()
        {
            // The endpoint is reset so that the bucket count below is exactly 2.
            await ResetR2Async();
            var vm = await ConnectedViewModelAsync();
            vm.ClearLogsCommand.Execute(null);
            foreach (string name in new[] { "first-bucket", "second-bucket" })
            {
                vm.NewBucketName = name;
                await vm.CreateBucketCommand.ExecuteAsync(null);
            }
            await UploadAsync(vm, "first-bucket", "a.bin", 1000);
            await UploadAsync(vm, "second-bucket", "b.bin", 536);

            // TotalRequests "4" matches the two bucket creations plus the two uploads logged after
            // the logs were cleared.
            Assert.Equal(2, vm.Stats.TotalBuckets);
            Assert.Equal(2, vm.Stats.TotalFiles);
            // 1000 + 536 = 1536 bytes, and 1536 / 1024 = 1.5, shown as "1.5 KB".
            Assert.Equal("1.5 KB", vm.Stats.StorageUsed);
            Assert.Equal("4", vm.Stats.TotalRequests);

            // The last upload left second-bucket selected, so Objects holds only b.bin.
            vm.SelectedObject = vm.Objects.Single();
            string downloadPath = Path.Combine(NewFolder(), "copy.bin");
            // RequestFileSave receives the object's name; any other name gets an empty path.
            vm.RequestFileSave = name => name == "b.bin" ? downloadPath : string.Empty;
            await vm.DownloadFileCommand.ExecuteAsync(null);
            Assert.Equal(Enumerable.Range(0, 536).Select(i => (byte)i), File.ReadAllBytes(downloadPath));

            await vm.DeleteObjectCommand.ExecuteAsync(null);
            Assert.Empty(vm.Objects);
            // This deletes the selected second-bucket, which is now empty, leaving first-bucket.
            await vm.DeleteBucketCommand.ExecuteAsync(null);
            Assert.Equal("first-bucket", vm.Buckets.Single().BucketName);
            // Logs are newest first, so the three latest actions appear in reverse order.
            Assert.Equal(new[] { "Delete Bucket", "Delete Object", "Download" }, vm.Logs.Take(3).Select(l => l.Action));

            vm.ClearLogsCommand.Execute(null);
            Assert.Empty(vm.Logs);
        }

        [Fact]
        public async Task RefusedAndFailedActionsChangeNothing()
        {
            var vm = await ConnectedViewModelAsync();
            int buckets = vm.Buckets.Count;

            // A whitespace-only name is refused with a message before any request is sent.
            vm.NewBucketName = " ";
            await vm.CreateBucketCommand.ExecuteAsync(null);
            Assert.Equal("Please enter a bucket name.", vm.StatusMessage);

            // "x" is shorter than S3's three-character minimum for bucket names, so the request
            // fails. It is logged as Failed with an error message, and the bucket list stays the
            // same size.
            vm.NewBucketName = "x";
            await vm.CreateBucketCommand.ExecuteAsync(null);
            Assert.Equal("Failed", vm.Logs.First().Status);
            Assert.NotEmpty(vm.Logs.First().ErrorMessage);
            Assert.Equal(buckets, vm.Buckets.Count);

            vm.NewBucketName = "cancel-bucket";
            await vm.CreateBucketCommand.ExecuteAsync(null);
            vm.SelectedBucket = vm.Buckets.Single(b => b.BucketName == "cancel-bucket");
            // An empty browse result acts as a cancelled dialog, so nothing is uploaded and the
            // refreshed bucket stays empty.
            vm.RequestFileBrowse = () => string.Empty;
            await vm.UploadFileCommand.ExecuteAsync(null);
            await vm.RefreshCommand.ExecuteAsync(null);
            Assert.Empty(vm.Objects);
        }

        [Fact]
        public async Task JobMadeInTheWindowRunsAndIsManaged()
        {
            var vm = await ConnectedViewModelAsync();
            string folder = NewFolder();
            File.WriteAllText(Path.Combine(folder, "a.txt"), "job data");
            string bucket = await NewBucketAsync();
            // Refreshing after the helper creates the bucket makes it appear in vm.Buckets so it
            // can be selected.
            await vm.RefreshCommand.ExecuteAsync(null);

            vm.DestinationKey = "backup";
            vm.SelectedBucket = vm.Buckets.Single(b => b.BucketName == bucket);
            await vm.CreateJobCommand.ExecuteAsync(null);
            // No source has been chosen yet, so job creation is refused with this message.
            Assert.Equal("Please choose a source, a bucket and a destination key.", vm.StatusMessage);

            vm.RequestFolderBrowse = () => folder;
            // The browse command copies the delegate's folder into the job's source path.
            vm.BrowseSourceFolderCommand.Execute(null);
            vm.ScheduleType = ScheduleType.Weekly;
            vm.WeekDays[DayOfWeek.Tuesday] = true;
            await vm.CreateJobCommand.ExecuteAsync(null);
            // Task Scheduler is absent here, so the registration fails and the window must say so.
            Assert.Equal("Failed", vm.Logs.First().Status);

            // The job is stored and listed even though registration failed, and its weekly
            // schedule keeps only Tuesday.
            var job = vm.Jobs.Single(j => j.SourceFilePath == folder);
            var stored = JobManager.GetJob(job.Id)!;
            Assert.Equal(ScheduleType.Weekly, stored.ScheduleData!.ScheduleType);
            Assert.Equal(new[] { DayOfWeek.Tuesday }, stored.ScheduleData.SelectedWeekDays);
            // Without Task Scheduler the backend is run directly. The folder's a.txt lands under
            // the destination key as "backup/a.txt".
            RunBackend("--jobId", job.Id);
            Assert.Equal("Completed", JobManager.GetJob(job.Id)!.Status);
            Assert.Equal("job data"u8.ToArray(), await DownloadAsync(bucket, "backup/a.txt"));

            vm.SelectedJob = job;
            // Pause is written through to the store; resume restores "Scheduled" in the window's
            // job list.
            await vm.PauseJobCommand.ExecuteAsync(null);
            Assert.Equal("Paused", JobManager.GetJob(job.Id)!.Status);
            await vm.ResumeJobCommand.ExecuteAsync(null);
            Assert.Equal("Scheduled", vm.Jobs.Single(j => j.Id == job.Id).Status);
            await vm.DeleteJobCommand.ExecuteAsync(null);
            Assert.Null(JobManager.GetJob(job.Id));
            Assert.Equal("Delete Job", vm.Logs.First().Action);

            // The source, bucket and key from above are still set, and creating a job in immediate
            // mode is also logged as a failed "Create Job".
            vm.IsImmediateMode = true;
            await vm.CreateJobCommand.ExecuteAsync(null);
            Assert.Equal(("Create Job", "Failed"), (vm.Logs.First().Action, vm.Logs.First().Status));
        }

        [Fact]
        public void EmptyFieldIsRefused()
        {
            // With no config and no secret key entered, saving is refused: no file is written, the
            // settings stay visible and a message explains why.
            File.Delete(ConfigPath);
            var vm = new MainViewModel { AccountId = "account", AccessKey = "access" };

            vm.SaveSettingsCommand.Execute(null);

            Assert.False(File.Exists(ConfigPath));
            Assert.True(vm.IsSettingsVisible);
            Assert.NotEmpty(vm.StatusMessage);
        }
    }
}
