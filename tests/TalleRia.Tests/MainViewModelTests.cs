using TalleRia.Core.Services;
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
            File.Delete(ConfigPath);
            var vm = new MainViewModel();
            Assert.True(vm.IsSettingsVisible);
            vm.AccountId = "account";
            vm.AccessKey = "access";
            vm.SecretAccessKey = "secret";

            vm.SaveSettingsCommand.Execute(null);

            Assert.False(vm.IsSettingsVisible);
            string file = Path.Combine(NewFolder(), "f.txt");
            File.WriteAllText(file, "data");
            var job = StoreJob(file, await NewBucketAsync(), "f.txt");
            RunBackend("--jobId", job.Id);
            Assert.Equal("Completed", JobManager.GetJob(job.Id)!.Status);
            Assert.Equal("secret", new MainViewModel().SecretAccessKey);
        }

        [Fact]
        public void EmptyFieldIsRefused()
        {
            File.Delete(ConfigPath);
            var vm = new MainViewModel { AccountId = "account", AccessKey = "access" };

            vm.SaveSettingsCommand.Execute(null);

            Assert.False(File.Exists(ConfigPath));
            Assert.True(vm.IsSettingsVisible);
            Assert.NotEmpty(vm.StatusMessage);
        }
    }
}
