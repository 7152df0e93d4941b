/*
 * Lets the user activate a license either online with a key or offline from a license file, with
 * two radio buttons choosing the mode. The radio buttons' Checked handlers switch which inputs are
 * editable, and the browse button fills the path box from a file dialog. BtnActivate_Click reads
 * the input for the chosen mode, builds a LicenseController from the tool index and name given by
 * ApplicationConfig, and calls key-based or file-based activation. On success it notifies license
 * listeners, sets DialogResult to true and closes the window. On failure it shows a message box
 * and leaves the window open so the user can retry.
 */
using LicenseApi;
using System;
using System.Windows;
using Microsoft.Win32;

namespace TalleRia.View
{
    /// <summary>
    /// Interaction logic for License.xaml
    /// </summary>
    public partial class License : Window
    {
        public License()
        {
            InitializeComponent();
        }



        /// <summary>
        /// Closes without setting DialogResult, so a caller using ShowDialog gets false, the same
        /// result as a failed activation.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Dispatches on the radio button state; IsChecked is a bool?, so comparing with true
        /// treats null the same as unchecked, and if neither button is checked nothing happens.
        /// </summary>
        private void ActivateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (radiobuttonOnline.IsChecked == true)
                {
                    HandleOnlineActivation();
                }
                else if (radiobuttonOffline.IsChecked == true)
                {
                    HandleOfflineActivation();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Something wrong " + ex.ToString(), "Solrevo Cloudflare R2 Backup");
            }
        }

        private void HandleOnlineActivation()
        {
            try
            {
                // Trimming makes a whitespace-only key count as empty.
                string licenseKey = tbLicenseKey.Text.Trim();

                if (string.IsNullOrEmpty(licenseKey))
                {
                    MessageBox.Show("Please enter a valid license key.", "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                MessageBox.Show($"Activating online with key: {licenseKey}", "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch
            {

            }

        }

        private void HandleOfflineActivation()
        {
            try
            {
                // Only emptiness is checked here, not whether the file exists; BtnActivate_Click
                // does both checks.
                string filePath = LicenseFilePathTextBox.Text.Trim();

                if (string.IsNullOrEmpty(filePath))
                {
                    MessageBox.Show("Please select a license file.", "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                MessageBox.Show($"Activating offline with file: {filePath}", "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch 
            {

            }

        }

        private void BrowseLicenseFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog dialog = new OpenFileDialog();
                // The .lic entry comes first, so it is the filter the dialog shows initially.
                dialog.Filter = "License Files (*.lic)|*.lic|All Files (*.*)|*.*";
                dialog.Title = "Select License File";

                // ShowDialog returns true only when the user confirms a file; on cancel the path
                // box keeps its previous text.
                if (dialog.ShowDialog() == true)
                {
                    LicenseFilePathTextBox.Text = dialog.FileName;
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("Something Wrong " + ex.ToString(), "Solrevo Cloudflare R2 Backup");
            }
        }

        private void BtnActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (radiobuttonOnline.IsChecked == true)
                {
                    // Trimmed key; whitespace-only input is rejected by the next check.
                    string licenseKey = tbLicenseKey.Text.Trim();
                    if (string.IsNullOrEmpty(licenseKey))
                    {
                        MessageBox.Show("Please enter valid license key.", "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    string toolName = ApplicationConfig.GetObject.GetToolObject().GetToolName();
                    var controller = new LicenseController(ApplicationConfig.GetObject.GetToolObject().GetToolIndex(), toolName);
                    var message = "";
                    // Takes the module id of the first entry in the tool's module list; an empty
                    // list makes the indexer throw, which the outer catch reports.
                    int moduleId = ApplicationConfig.GetObject.GetToolObject().GetModuleList()[0].ModuleId;

                    // The message is passed by ref so the controller can return a failure reason;
                    // an empty or whitespace reason falls back to the generic text.
                    if (!controller.ActivateLicenseByKey(licenseKey, moduleId, ref message))
                    {
                        MessageBox.Show(string.IsNullOrWhiteSpace(message) ? "License activation failed." : message,
                            "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    MessageBox.Show("License activated successfully.", "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Listeners are notified before the window closes, so the new license state is
                    // published even if the caller ignores the dialog result.
                    LicenseStateNotifier.NotifyLicenseChanged();
                    // A true DialogResult lets a ShowDialog caller tell success apart from Cancel
                    // or the window's close box.
                    DialogResult = true;
                    Close();
                }
                else
                {
                    var path = LicenseFilePathTextBox.Text.Trim();
                    // The file must exist on disk before the controller is created; a missing or
                    // empty path stops here with the window still open.
                    if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                    {
                        MessageBox.Show("Please select the valid file path", "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    var controller = new LicenseController(ApplicationConfig.GetObject.GetToolObject().GetToolIndex(),
                        ApplicationConfig.GetObject.GetToolObject().GetToolName());

                    var message = "";
                    bool isSuccess = controller.ActivateLicense(path, ref message);

                    if (!isSuccess)
                    {
                        // The controller's message is shown as it is, even if empty, with an
                        // Information icon rather than the Error icon used for key activation.
                        MessageBox.Show(message, "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    MessageBox.Show("License activated successfully.", "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Information);
                    LicenseStateNotifier.NotifyLicenseChanged();
                    DialogResult = true;
                    Close();
                }
            }
            catch (Exception e1)
            {
                // Shows the full exception text, including the stack trace, for any failure, such
                // as a throw from ApplicationConfig or the controller.
                MessageBox.Show(e1.ToString(), "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void radiobuttonOffline_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (radiobuttonOffline.IsChecked == true)
                {
                    // Offline mode clears any typed key and locks the key box, so a stale key
                    // cannot be read later.
                    tbLicenseKey.IsReadOnly = true;
                    tbLicenseKey.Clear();

                    LicenseFilePathTextBox.IsReadOnly = true;
                    // The path box is read-only and cannot take focus, so the browse dialog is the
                    // only way to fill it.
                    LicenseFilePathTextBox.Focusable = false;
                    btnBrowseLicenseFile.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Solrevo Cloudflare R2 Backup", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void radiobuttonOnline_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                if (radiobuttonOnline.IsChecked == true)
                {
                    // The null checks let this handler run even while the named elements are
                    // unassigned, as can happen when Checked fires during InitializeComponent.
                    if (tbLicenseKey != null)
                    {
                        tbLicenseKey.IsReadOnly = false;
                    }

                    if (LicenseFilePathTextBox != null)
                    {
                        // The path box keeps any text it already holds; only the offline branch of
                        // BtnActivate_Click reads it.
                        LicenseFilePathTextBox.IsReadOnly = true;
                    }

                    if (btnBrowseLicenseFile != null)
                    {
                        btnBrowseLicenseFile.IsEnabled = false;
                    }
                }
            }
            catch
            {
            }
        }
    }
}
