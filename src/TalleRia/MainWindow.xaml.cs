/*
 * At runtime, creates a MainViewModel, hands it delegates that open the file, save and folder
 * dialogs, and makes it the window's DataContext. Because PasswordBox.Password cannot be
 * data-bound, the two key boxes are synced by hand in both directions. PasswordChanged handlers
 * push typed text into the view model, and a PropertyChanged handler pushes view-model values back
 * into the boxes. Closing the window asks for a yes/no confirmation first.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TalleRia.ViewModel;

namespace TalleRia
{
    public partial class MainWindow : Window
    {
        public string Message { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            
            // The designer would otherwise build a view model and hook dialogs, so design mode
            // gets an empty DataContext.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                var viewModel = new MainViewModel();
                // ShowDialog returns bool?, so "== true" treats both false and null as cancel, and
                // the delegate then returns an empty string.
                viewModel.RequestFileBrowse = () =>
                {
                    var dialog = new OpenFileDialog();
                    return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
                };
                viewModel.RequestFileSave = (defaultName) =>
                {
                    // defaultName pre-fills the file name box of the save dialog.
                    var dialog = new SaveFileDialog { FileName = defaultName };
                    return dialog.ShowDialog() == true ? dialog.FileName : string.Empty;
                };
                viewModel.RequestFolderBrowse = () =>
                {
                    var dialog = new OpenFolderDialog();
                    return dialog.ShowDialog() == true ? dialog.FolderName : string.Empty;
                };
                DataContext = viewModel;
                
                viewModel.PropertyChanged += (s, args) =>
                {
                    // When the settings panel becomes visible, both boxes are refilled from the
                    // view model, with null keys shown as empty.
                    if (args.PropertyName == nameof(MainViewModel.IsSettingsVisible) && viewModel.IsSettingsVisible)
                    {
                        AccessKeyBox.Password = viewModel.AccessKey ?? string.Empty;
                        SecretKeyBox.Password = viewModel.SecretAccessKey ?? string.Empty;
                    }
                    else if (args.PropertyName == nameof(MainViewModel.AccessKey) && AccessKeyBox.Password != viewModel.AccessKey)
                    {
                        // The inequality check stops a loop: setting Password raises
                        // PasswordChanged, which writes AccessKey back, and the next
                        // PropertyChanged then finds the values equal.
                        AccessKeyBox.Password = viewModel.AccessKey ?? string.Empty;
                    }
                    else if (args.PropertyName == nameof(MainViewModel.SecretAccessKey) && SecretKeyBox.Password != viewModel.SecretAccessKey)
                    {
                        SecretKeyBox.Password = viewModel.SecretAccessKey ?? string.Empty;
                    }
                };
            }
        }

        private void AccountIdBox_TextChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to exit the application?", "Solrevo Cloudflare R2 Backup",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
            {
                // Choosing No cancels the close; Yes lets it proceed.
                e.Cancel = true;
            }
        }

        private void AccessKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Without a MainViewModel DataContext, as in design mode, the handler does nothing.
            if (DataContext is MainViewModel vm)
            {
                vm.AccessKey = AccessKeyBox.Password;
            }
        }

        private void SecretKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.SecretAccessKey = SecretKeyBox.Password;
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                // Copies both boxes into the view model again on click, so the stored keys match
                // what is shown at that moment.
                vm.AccessKey = AccessKeyBox.Password;
                vm.SecretAccessKey = SecretKeyBox.Password;
            }
        }
    }
}
