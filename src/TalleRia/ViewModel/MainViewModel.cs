using Amazon.S3.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalleRia.Core.Services;
using TalleRia.Models;
using TalleRia.Services;

namespace TalleRia.ViewModel
{
    /// <summary>
    /// State and commands of the main window. It holds no WPF type: file and folder dialogs are
    /// asked of the view through the Request delegates, where an empty string means cancelled.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Beside the program, not per user; SaveSettingsAsync overwrites it and LoadSettings reads
        /// it at start-up.
        /// </summary>
        private readonly string _configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.dat");
        private readonly AuditLogService _auditLogService = new AuditLogService();
        private R2StorageService? _r2Service;

        /// <summary>
        /// A null delegate counts as cancelled, the same as an empty string.
        /// </summary>
        public Func<string>? RequestFileBrowse { get; set; }
        public Func<string, string>? RequestFileSave { get; set; }
        public Func<string>? RequestFolderBrowse { get; set; }

        public IRelayCommand ToggleSettingsCommand { get; }
        public IAsyncRelayCommand SaveSettingsCommand { get; }
        public IAsyncRelayCommand RefreshCommand { get; }
        public IAsyncRelayCommand CreateBucketCommand { get; }
        public IAsyncRelayCommand DeleteBucketCommand { get; }
        public IAsyncRelayCommand UploadFileCommand { get; }
        public IAsyncRelayCommand DownloadFileCommand { get; }
        public IAsyncRelayCommand DeleteObjectCommand { get; }
        public IRelayCommand ClearLogsCommand { get; }
        public IRelayCommand BrowseSourceFileCommand { get; }
        public IRelayCommand BrowseSourceFolderCommand { get; }
        public IAsyncRelayCommand CreateJobCommand { get; }
        public IAsyncRelayCommand RunJobNowCommand { get; }
        public IAsyncRelayCommand PauseJobCommand { get; }
        public IAsyncRelayCommand ResumeJobCommand { get; }
        public IAsyncRelayCommand StopJobCommand { get; }
        public IAsyncRelayCommand DeleteJobCommand { get; }

        public MainViewModel()
        {
            ToggleSettingsCommand = new RelayCommand(() => IsSettingsVisible = !IsSettingsVisible);
            SaveSettingsCommand = new AsyncRelayCommand(SaveSettingsAsync);
            RefreshCommand = new AsyncRelayCommand(RefreshAsync);
            CreateBucketCommand = new AsyncRelayCommand(CreateBucketAsync);
            DeleteBucketCommand = new AsyncRelayCommand(DeleteBucketAsync);
            UploadFileCommand = new AsyncRelayCommand(UploadFileAsync);
            DownloadFileCommand = new AsyncRelayCommand(DownloadFileAsync);
            DeleteObjectCommand = new AsyncRelayCommand(DeleteObjectAsync);
            ClearLogsCommand = new RelayCommand(ClearLogs);
            BrowseSourceFileCommand = new RelayCommand(() => BrowseSource(RequestFileBrowse));
            BrowseSourceFolderCommand = new RelayCommand(() => BrowseSource(RequestFolderBrowse));
            CreateJobCommand = new AsyncRelayCommand(CreateJobAsync);
            // The job commands act on SelectedJob's Id and log the job's source path as the
            // target.
            RunJobNowCommand = new AsyncRelayCommand(() => RunJobActionAsync("Run Job", SchedulingService.RunJobNow));
            PauseJobCommand = new AsyncRelayCommand(() => RunJobActionAsync("Pause Job", SchedulingService.PauseJob));
            ResumeJobCommand = new AsyncRelayCommand(() => RunJobActionAsync("Resume Job", SchedulingService.ResumeJob));
            StopJobCommand = new AsyncRelayCommand(() => RunJobActionAsync("Stop Job", SchedulingService.StopJob));
            DeleteJobCommand = new AsyncRelayCommand(() => RunJobActionAsync("Delete Job", DeleteJob));

            // Must stay after the commands are created, since LoadSettings runs RefreshCommand.
            LoadSettings();
        }

        public DashboardStats Stats { get; } = new DashboardStats();

        private string _accountId = string.Empty;
        public string AccountId
        {
            get => _accountId;
            set => SetProperty(ref _accountId, value);
        }

        private string _accessKey = string.Empty;
        public string AccessKey
        {
            get => _accessKey;
            set => SetProperty(ref _accessKey, value);
        }

        private string _secretAccessKey = string.Empty;
        public string SecretAccessKey
        {
            get => _secretAccessKey;
            set => SetProperty(ref _secretAccessKey, value);
        }

        private ObservableCollection<S3Bucket> _buckets = new ObservableCollection<S3Bucket>();
        public ObservableCollection<S3Bucket> Buckets
        {
            get => _buckets;
            set => SetProperty(ref _buckets, value);
        }

        private S3Bucket? _selectedBucket;
        /// <summary>
        /// Selecting a bucket lists its objects.
        /// </summary>
        public S3Bucket? SelectedBucket
        {
            get => _selectedBucket;
            set
            {
                // SetProperty is true only on a real change, so choosing the same bucket again
                // does not reload.
                if (SetProperty(ref _selectedBucket, value))
                {
                    // Not awaited: the setter returns before the object list arrives.
                    _ = LoadObjectsAsync();
                }
            }
        }

        private string _newBucketName = string.Empty;
        public string NewBucketName
        {
            get => _newBucketName;
            set => SetProperty(ref _newBucketName, value);
        }

        private ObservableCollection<S3Object> _objects = new ObservableCollection<S3Object>();
        public ObservableCollection<S3Object> Objects
        {
            get => _objects;
            set => SetProperty(ref _objects, value);
        }

        private S3Object? _selectedObject;
        public S3Object? SelectedObject
        {
            get => _selectedObject;
            set => SetProperty(ref _selectedObject, value);
        }

        private ObservableCollection<AuditLogEntry> _logs = new ObservableCollection<AuditLogEntry>();
        public ObservableCollection<AuditLogEntry> Logs
        {
            get => _logs;
            set => SetProperty(ref _logs, value);
        }

        private ObservableCollection<ScheduledJob> _jobs = new ObservableCollection<ScheduledJob>();
        public ObservableCollection<ScheduledJob> Jobs
        {
            get => _jobs;
            set => SetProperty(ref _jobs, value);
        }

        private ScheduledJob? _selectedJob;
        public ScheduledJob? SelectedJob
        {
            get => _selectedJob;
            set => SetProperty(ref _selectedJob, value);
        }

        private string _sourcePath = string.Empty;
        public string SourcePath
        {
            get => _sourcePath;
            set => SetProperty(ref _sourcePath, value);
        }

        private string _destinationKey = string.Empty;
        public string DestinationKey
        {
            get => _destinationKey;
            set => SetProperty(ref _destinationKey, value);
        }

        private bool _isImmediateMode;
        public bool IsImmediateMode
        {
            get => _isImmediateMode;
            set => SetProperty(ref _isImmediateMode, value);
        }

        public ScheduleType[] ScheduleTypes { get; } = Enum.GetValues<ScheduleType>();

        private ScheduleType _scheduleType;
        public ScheduleType ScheduleType
        {
            get => _scheduleType;
            set => SetProperty(ref _scheduleType, value);
        }

        private DateTime _startDateTime = DateTime.Now;
        public DateTime StartDateTime
        {
            get => _startDateTime;
            set => SetProperty(ref _startDateTime, value);
        }

        private int _daysInterval = 1;
        public int DaysInterval
        {
            get => _daysInterval;
            set => SetProperty(ref _daysInterval, value);
        }

        private int _weeklyInterval = 1;
        public int WeeklyInterval
        {
            get => _weeklyInterval;
            set => SetProperty(ref _weeklyInterval, value);
        }

        /// <summary>
        /// One check box a week day; the checked ones become SelectedWeekDays.
        /// </summary>
        public Dictionary<DayOfWeek, bool> WeekDays { get; } = Enum.GetValues<DayOfWeek>().ToDictionary(day => day, day => false);

        private int _monthlyDay = 1;
        public int MonthlyDay
        {
            get => _monthlyDay;
            set => SetProperty(ref _monthlyDay, value);
        }

        private DateTime? _expireDateTime;
        public DateTime? ExpireDateTime
        {
            get => _expireDateTime;
            set => SetProperty(ref _expireDateTime, value);
        }

        private bool _isSettingsVisible;
        public bool IsSettingsVisible
        {
            get => _isSettingsVisible;
            set => SetProperty(ref _isSettingsVisible, value);
        }

        private string _statusMessage = string.Empty;
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        /// <summary>
        /// Reads config.dat beside the program and connects with it; without one, the settings
        /// are shown so they can be filled in.
        /// </summary>
        private void LoadSettings()
        {
            if (!File.Exists(_configFilePath))
            {
                IsSettingsVisible = true;
                return;
            }

            try
            {
                // A file protected by another Windows user or machine fails to unprotect and lands
                // in the catch below, as does a missing property. A JSON null value reads as an
                // empty string.
                byte[] decryptedData = ProtectedData.Unprotect(File.ReadAllBytes(_configFilePath), null, DataProtectionScope.CurrentUser);
                var doc = JsonDocument.Parse(Encoding.UTF8.GetString(decryptedData));
                AccountId = doc.RootElement.GetProperty("AccountId").GetString() ?? "";
                AccessKey = doc.RootElement.GetProperty("AccessKey").GetString() ?? "";
                SecretAccessKey = doc.RootElement.GetProperty("SecretAccessKey").GetString() ?? "";
                Connect();
                // Starts the refresh without waiting: the constructor returns before it ends, but
                // the three values are already set.
                RefreshCommand.Execute(null);
            }
            catch (Exception ex)
            {
                StatusMessage = "Could not read the saved settings: " + ex.Message;
                IsSettingsVisible = true;
            }
        }

        /// <summary>
        /// Writes the three values to config.dat, protected for the current user, where the
        /// backend reads them, then connects with them.
        /// </summary>
        private async Task SaveSettingsAsync()
        {
            // All three are required, and whitespace alone counts as empty; nothing is written
            // then.
            if (string.IsNullOrWhiteSpace(AccountId) || string.IsNullOrWhiteSpace(AccessKey) || string.IsNullOrWhiteSpace(SecretAccessKey))
            {
                StatusMessage = "Please fill in the account id, access key and secret access key.";
                return;
            }

            // These property names are the keys LoadSettings looks up, so renaming one makes saved
            // settings unreadable.
            string json = JsonSerializer.Serialize(new { AccountId, AccessKey, SecretAccessKey });
            File.WriteAllBytes(_configFilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
            IsSettingsVisible = false;
            StatusMessage = "Settings saved.";
            Connect();
            // Awaited here, unlike at start-up, so the command completes only after the refresh.
            await RefreshAsync();
        }

        private void Connect()
        {
            _r2Service = new R2StorageService(AccountId, AccessKey, SecretAccessKey);
        }

        /// <summary>
        /// Reloads the buckets, the selected bucket's objects, the figures and the audit log.
        /// </summary>
        private async Task RefreshAsync()
        {
            // Jobs and logs are reloaded even without a connection. The selected job is found
            // again by Id in the new list, or becomes null if it is gone.
            string? selectedJobId = SelectedJob?.Id;
            Jobs = new ObservableCollection<ScheduledJob>(JobManager.LoadJobs());
            _selectedJob = Jobs.FirstOrDefault(j => j.Id == selectedJobId);
            OnPropertyChanged(nameof(SelectedJob));
            Logs = new ObservableCollection<AuditLogEntry>(_auditLogService.GetLogs());
            // One audit entry is one request; for example 2 creates and 2 uploads after a clear
            // give "4".
            Stats.TotalRequests = Logs.Count.ToString();
            if (_r2Service == null)
            {
                return;
            }

            try
            {
                // The name is read before the list is replaced, since the view clears its
                // selection when its items change.
                string? selectedName = SelectedBucket?.BucketName;
                var buckets = await _r2Service.ListBucketsAsync();
                int totalFiles = 0;
                long totalBytes = 0;
                // Totals are built before anything is assigned, so an error on any bucket leaves
                // the old list and figures in place. A null size counts as 0 bytes.
                foreach (var bucket in buckets)
                {
                    var objects = await _r2Service.ListObjectsAsync(bucket.BucketName);
                    totalFiles += objects.Count;
                    totalBytes += objects.Sum(o => o.Size ?? 0);
                }

                Buckets = new ObservableCollection<S3Bucket>(buckets);
                // Set through the field so the setter does not start a second, unawaited load
                // beside the one awaited below. A bucket that no longer exists leaves nothing
                // selected.
                _selectedBucket = buckets.FirstOrDefault(b => b.BucketName == selectedName);
                OnPropertyChanged(nameof(SelectedBucket));
                Stats.TotalBuckets = buckets.Count;
                Stats.TotalFiles = totalFiles;
                Stats.StorageUsed = FormatSize(totalBytes);
                await LoadObjectsAsync();
            }
            catch (Exception ex)
            {
                StatusMessage = "Refresh failed: " + ex.Message;
            }
        }

        private async Task LoadObjectsAsync()
        {
            // Taken once, before the await, so a selection change during the listing does not mix
            // buckets.
            var bucket = SelectedBucket;
            // No connection or no bucket gives an empty list, not an error.
            Objects = _r2Service == null || bucket == null
                ? new ObservableCollection<S3Object>()
                : new ObservableCollection<S3Object>(await _r2Service.ListObjectsAsync(bucket.BucketName));
        }

        /// <summary>
        /// Sizes in steps of 1024: "512 B", "1.5 KB", "2.0 MB", up to TB.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            // Stops at TB, so 2048 TB gives "2048.0 TB". 1536 bytes gives 1.5 after one division,
            // shown as "1.5 KB".
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            // Below 1024 the exact count is shown: 1023 gives "1023 B".
            return unit == 0 ? $"{bytes} B" : $"{size:0.0} {units[unit]}";
        }

        /// <summary>
        /// Without a connection only the status changes: nothing is logged and there is no refresh.
        /// </summary>
        private Task RunActionAsync(string action, string target, Func<R2StorageService, Task<bool>> work)
        {
            if (_r2Service is not R2StorageService r2Service)
            {
                StatusMessage = "Please save the R2 settings first.";
                return Task.CompletedTask;
            }
            // The checked instance is captured, so a later Connect does not swap the service under
            // a running action.
            return RunActionAsync(action, target, () => work(r2Service));
        }

        /// <summary>
        /// Runs one action, logs it to the audit log as Success or Failed with the error's
        /// message, shows the outcome and refreshes. No error escapes.
        /// </summary>
        private async Task RunActionAsync(string action, string target, Func<Task<bool>> work)
        {
            // Stays Failed when the work returns false without throwing; the error is then empty.
            string status = "Failed";
            string error = string.Empty;
            try
            {
                if (await work())
                {
                    status = "Success";
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }

            // Logged before the refresh, so the reloaded Logs and TotalRequests already include
            // this entry. A failing refresh then replaces the status text.
            await _auditLogService.LogActionAsync(action, target, status, error);
            StatusMessage = status == "Success" ? $"{action} succeeded: {target}" : $"{action} failed: {target} {error}";
            await RefreshAsync();
        }

        private async Task CreateBucketAsync()
        {
            // Only emptiness is checked here; a name the service refuses is logged as Failed.
            string name = NewBucketName.Trim();
            if (string.IsNullOrEmpty(name))
            {
                StatusMessage = "Please enter a bucket name.";
                return;
            }
            await RunActionAsync("Create Bucket", name, r2 => r2.CreateBucketAsync(name));
        }

        private async Task DeleteBucketAsync()
        {
            if (SelectedBucket is not S3Bucket bucket)
            {
                StatusMessage = "Please select a bucket.";
                return;
            }
            await RunActionAsync("Delete Bucket", bucket.BucketName, r2 => r2.DeleteBucketAsync(bucket.BucketName));
        }

        /// <summary>
        /// Uploads the file picked in the dialog under its file name; a cancelled dialog uploads
        /// nothing.
        /// </summary>
        private async Task UploadFileAsync()
        {
            if (SelectedBucket is not S3Bucket bucket)
            {
                StatusMessage = "Please select a bucket.";
                return;
            }
            string filePath = RequestFileBrowse?.Invoke() ?? string.Empty;
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            // The key is the bare file name with no folder prefix.
            string key = Path.GetFileName(filePath);
            await RunActionAsync("Upload", key, r2 => r2.UploadFileAsync(bucket.BucketName, key, filePath));
        }

        private async Task DownloadFileAsync()
        {
            if (SelectedBucket is not S3Bucket bucket || SelectedObject is not S3Object item)
            {
                StatusMessage = "Please select an object.";
                return;
            }
            // The suggested name is the key's last segment, for example "f.txt" for "dir/f.txt".
            string downloadPath = RequestFileSave?.Invoke(Path.GetFileName(item.Key)) ?? string.Empty;
            if (string.IsNullOrEmpty(downloadPath))
            {
                return;
            }
            await RunActionAsync("Download", item.Key, r2 => r2.DownloadObjectAsync(bucket.BucketName, item.Key, downloadPath));
        }

        private async Task DeleteObjectAsync()
        {
            if (SelectedBucket is not S3Bucket bucket || SelectedObject is not S3Object item)
            {
                StatusMessage = "Please select an object.";
                return;
            }
            await RunActionAsync("Delete Object", item.Key, r2 => r2.DeleteObjectAsync(bucket.BucketName, item.Key));
        }

        /// <summary>
        /// Stores a new job made from the form and hands it to Task Scheduler: an immediate job is
        /// started at once, any other is registered with its schedule.
        /// </summary>
        private async Task CreateJobAsync()
        {
            // Whether the source exists is not checked here.
            if (string.IsNullOrWhiteSpace(SourcePath) || SelectedBucket == null || string.IsNullOrWhiteSpace(DestinationKey))
            {
                StatusMessage = "Please choose a source, a bucket and a destination key.";
                return;
            }

            // Schedule data is filled in even for an immediate job.
            var job = new ScheduledJob
            {
                Id = Guid.NewGuid().ToString(),
                Status = "Scheduled",
                SourceFilePath = SourcePath,
                DestinationBucket = SelectedBucket.BucketName,
                DestinationKey = DestinationKey,
                IsImmediateMode = IsImmediateMode,
                ScheduledTime = IsImmediateMode ? DateTime.Now : StartDateTime,
                ScheduleData = new ScheduleData
                {
                    ScheduleType = ScheduleType,
                    StartDateTime = StartDateTime,
                    DaysInterval = DaysInterval,
                    WeeklyInterval = WeeklyInterval,
                    MonthlyDay = MonthlyDay,
                    SelectedWeekDays = WeekDays.Where(day => day.Value).Select(day => day.Key).ToList(),
                    ExpireDateTime = ExpireDateTime
                }
            };

            await RunActionAsync("Create Job", job.SourceFilePath, () =>
            {
                // Stored before the scheduler is called, so the job stays in the list even when
                // scheduling throws.
                var jobs = JobManager.LoadJobs();
                jobs.Add(job);
                JobManager.SaveJobs(jobs);
                if (job.IsImmediateMode)
                {
                    SchedulingService.CreateJob(job, null, null);
                }
                else
                {
                    SchedulingService.ScheduleJob(job);
                }
                // Failure is reported only by an exception.
                return Task.FromResult(true);
            });
        }

        private void BrowseSource(Func<string>? request)
        {
            // A cancelled dialog keeps the previous source path.
            string path = request?.Invoke() ?? string.Empty;
            if (!string.IsNullOrEmpty(path))
            {
                SourcePath = path;
            }
        }

        private async Task RunJobActionAsync(string action, Action<string> jobAction)
        {
            if (SelectedJob is not ScheduledJob job)
            {
                StatusMessage = "Please select a job.";
                return;
            }
            await RunActionAsync(action, job.SourceFilePath, () =>
            {
                jobAction(job.Id);
                return Task.FromResult(true);
            });
        }

        /// <summary>
        /// The scheduler goes first; if it throws, the stored job is kept.
        /// </summary>
        private static void DeleteJob(string jobId)
        {
            SchedulingService.DeleteJob(jobId);
            var jobs = JobManager.LoadJobs();
            jobs.RemoveAll(j => j.Id == jobId);
            JobManager.SaveJobs(jobs);
        }

        /// <summary>
        /// Clears the stored log, not only this list; there is no refresh.
        /// </summary>
        private void ClearLogs()
        {
            _auditLogService.ClearLogs();
            Logs = new ObservableCollection<AuditLogEntry>();
            Stats.TotalRequests = "0";
        }
    }
}
