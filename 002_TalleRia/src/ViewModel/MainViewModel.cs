using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TalleRia.Services;

namespace TalleRia.ViewModel
{
    /// <summary>
    /// State and commands of the main window. It holds no WPF type: file and folder dialogs are
    /// asked of the view through the Request delegates, where an empty string means cancelled.
    /// </summary>
    public class MainViewModel : ObservableObject
    {
        private readonly string _configFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.dat");
        private R2StorageService? _r2Service;

        public Func<string>? RequestFileBrowse { get; set; }
        public Func<string, string>? RequestFileSave { get; set; }
        public Func<string>? RequestFolderBrowse { get; set; }

        public IRelayCommand ToggleSettingsCommand { get; }
        public IRelayCommand SaveSettingsCommand { get; }

        public MainViewModel()
        {
            ToggleSettingsCommand = new RelayCommand(() => IsSettingsVisible = !IsSettingsVisible);
            SaveSettingsCommand = new RelayCommand(SaveSettings);

            LoadSettings();
        }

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
                byte[] decryptedData = ProtectedData.Unprotect(File.ReadAllBytes(_configFilePath), null, DataProtectionScope.CurrentUser);
                var doc = JsonDocument.Parse(Encoding.UTF8.GetString(decryptedData));
                AccountId = doc.RootElement.GetProperty("AccountId").GetString() ?? "";
                AccessKey = doc.RootElement.GetProperty("AccessKey").GetString() ?? "";
                SecretAccessKey = doc.RootElement.GetProperty("SecretAccessKey").GetString() ?? "";
                Connect();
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
        private void SaveSettings()
        {
            if (string.IsNullOrWhiteSpace(AccountId) || string.IsNullOrWhiteSpace(AccessKey) || string.IsNullOrWhiteSpace(SecretAccessKey))
            {
                StatusMessage = "Please fill in the account id, access key and secret access key.";
                return;
            }

            string json = JsonSerializer.Serialize(new { AccountId, AccessKey, SecretAccessKey });
            File.WriteAllBytes(_configFilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
            IsSettingsVisible = false;
            StatusMessage = "Settings saved.";
            Connect();
        }

        private void Connect()
        {
            _r2Service = new R2StorageService(AccountId, AccessKey, SecretAccessKey);
        }
    }
}
