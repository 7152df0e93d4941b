/*
 * Holds the dashboard's summary figures as bindable properties, with each setter going through
 * SetProperty, which raises PropertyChanged only when the value actually changes. Bucket and file
 * counts are integers starting at zero. Storage used and total requests are preformatted strings
 * starting at "0 B" and "0".
 */
using Amazon.S3;
using Amazon.S3.Model;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Runtime.CompilerServices;
using TalleRia.Core.Services;
using System.Windows;

namespace TalleRia.ViewModel
{
    public class DashboardStats : ObservableObject
    {
        private int _totalBuckets;
        public int TotalBuckets
        {
            get => _totalBuckets;
            set => SetProperty(ref _totalBuckets, value);
        }

        private int _totalFiles;
        public int TotalFiles
        {
            get => _totalFiles;
            set => SetProperty(ref _totalFiles, value);
        }

        private string _storageUsed = "0 B";
        public string StorageUsed
        {
            get => _storageUsed;
            set => SetProperty(ref _storageUsed, value);
        }

        private string _totalRequests = "0";
        public string TotalRequests
        {
            get => _totalRequests;
            set => SetProperty(ref _totalRequests, value);
        }
    }
}
