/*
 * Fills the header bar from the application config's tool object: the title, the subtitle and a
 * licence-status label. The status is read once through a LicenseController created in the
 * constructor, and the same controller and status later decide whether Buy Now and Activate are
 * shown. Other handlers open the buy or contact link with the shell, and write a licence request
 * file for the first module and report its path. The About window is shown while clicks on its
 * owner are blocked, and the licence dialog is opened modally through the dispatcher.
 */
using LicenseApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalleRia.View
{
    /// <summary>
    /// Interaction logic for Header.xaml
    /// </summary>
    public partial class Header : UserControl
    {
        /// <summary>
        /// Licence status cached in the constructor; UpdateBuyNowVisibility compares it against
        /// licPro.
        /// </summary>
        private ToolVersion m_ToolVersion;
        /// <summary>
        /// Built from the tool index and name, and reused by UpdateBuyNowVisibility for the add-on
        /// check.
        /// </summary>
        private LicenseController m_licenseController;
        public Header()
        {
            InitializeComponent();

            txtToolName.Text = ApplicationConfig.GetObject.GetToolObject().MainHeading();
            txtToolSubtitle.Text = ApplicationConfig.GetObject.GetToolObject().GetSubTitle();

            m_licenseController = new LicenseController(ApplicationConfig.GetObject.GetToolObject().GetToolIndex(), ApplicationConfig.GetObject.GetToolObject().GetToolName());

            m_ToolVersion = m_licenseController.GetLicenceStatus(15);

            // Shows the enum name in upper case; for example, licPro is displayed as LICPRO.
            txtToolVersion.Text = m_ToolVersion.ToString().ToUpper();

            // Tool index 31 gets "Upgrade" labels; every other index gets "Buy Now".
            if (ApplicationConfig.GetObject.GetToolObject().GetToolIndex() == 31)
            {
                BuyNowBtnMenu.Header = "Upgrade";
                UpgradeText.Text = "Upgrade Now";
            }
            else
            {
                BuyNowBtnMenu.Header = "Buy Now";
                UpgradeText.Text = "Buy Now";
            }

            // Must run after m_licenseController and m_ToolVersion are set, since it reads both.
            UpdateBuyNowVisibility();
        }

        void UpdateBuyNowVisibility()
        {
            try
            {
                int iToolIndex = ApplicationConfig.GetObject.GetToolObject().GetToolIndex();
                string signature = "";
                // Asks for the add-on status of the first module in the tool's module list.
                ItemStatus statusAddon = m_licenseController.GetItemStatusOnAddItem(ApplicationConfig.GetObject.GetToolObject().GetModuleList()[0].ModuleId, ApplicationConfig.GetObject.GetToolObject().GetToolName(), "", out signature);
                // Both buttons are hidden only when the status is licPro and the add-on is not
                // active; licPro with an active add-on, or any other status, shows them.
                if (m_ToolVersion == ToolVersion.licPro && statusAddon != ItemStatus.isActive)
                {
                    BuyNowBtn.Visibility = Visibility.Collapsed;
                    activateBtn.Visibility = Visibility.Collapsed;
                }
                else
                {
                    BuyNowBtn.Visibility = Visibility.Visible;
                    activateBtn.Visibility = Visibility.Visible;
                }
            }
            catch
            {
                // Any exception from the licence checks leaves both buttons visible.
                BuyNowBtn.Visibility = Visibility.Visible;
                activateBtn.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Attached to the owner's tunneling PreviewMouseDown while About is open, so every click
        /// on the owner shows this warning instead of reaching its controls.
        /// </summary>
        private void BlockBackgroundClick(object sender, MouseButtonEventArgs e)
        {
            // Show message and block the click
            MessageBox.Show(
                "Please close the About Us window first.",
                ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                MessageBoxButton.OK,
                MessageBoxImage.Warning
            );

            // Marking the event handled stops it from tunneling and bubbling to the controls under
            // the pointer.
            e.Handled = true; // Prevent default action
        }

        private void AboutUs_Click(object sender, RoutedEventArgs e)
        {
            // The owner is found from the element that raised the click.
            Window parentWindow = Window.GetWindow((DependencyObject)sender);
            // Create About Us window
            AboutUsWindow aboutWindow = new AboutUsWindow();
            // Owner keeps the About window above the main window and tied to it.
            aboutWindow.Owner = parentWindow;  // Set the parent window (e.g., MainWindow)

            // Block background window clicks
            parentWindow.PreviewMouseDown += BlockBackgroundClick;

            // Unsubscribe when About Us window closes to re-enable main window
            aboutWindow.Closed += (s, args) =>
            {
                // Detaching on close lets the main window take clicks again; if this were left
                // attached, every click would keep showing the warning.
                parentWindow.PreviewMouseDown -= BlockBackgroundClick;
            };

            // Show About Us window
            aboutWindow.Show();
        }

        /// <summary>
        /// Two overloads let mouse-button and routed click events open the same link.
        /// </summary>
        private void BuyNow_Click(object sender, MouseButtonEventArgs e)
        {
            OpenBuyNowLink();
        }

        private void BuyNow_Click(object sender, RoutedEventArgs e)
        {
            OpenBuyNowLink();
        }

        private void OpenBuyNowLink()
        {


            try
            {
                string url = ApplicationConfig.GetObject.GetToolObject().GetBuyLink();
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = url,
                    UseShellExecute = true
                };
                // UseShellExecute true lets the OS open the URL with its default handler; without
                // it, Process.Start would try to run the URL as an executable.
                Process.Start(startInfo);
                return;
            } catch { }
        }

        private void ContactUs_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // Opened the same way as the buy link, through the shell's default handler.
                string url = ApplicationConfig.GetObject.GetToolObject().GetContactLinks();
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = url,
                    UseShellExecute = true
                };
                Process.Start(startInfo);
                return;
            } catch { }

        }

        private void GenerateLicence_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // The request list holds one entry: the first module's id, named after the tool.
                List<SubscriptionRequestModel> lSubscriptionRequestModels = new();
                SubscriptionRequestModel subscriptionRequestModel = new();
                subscriptionRequestModel.ModuleIndex = ApplicationConfig.GetObject.GetToolObject().GetModuleList()[0].ModuleId;
                subscriptionRequestModel.ModelName = ApplicationConfig.GetObject.GetToolObject().GetToolName();
                lSubscriptionRequestModels.Add(subscriptionRequestModel);
                // A new controller is built here rather than reusing m_licenseController; it
                // returns the saved file's path, which the message below shows.
                string strSavedFilePath = new LicenseController(ApplicationConfig.GetObject.GetToolObject().GetToolIndex(), ApplicationConfig.GetObject.GetToolObject().GetToolName()).GenerateCustomLicenceRequest(lSubscriptionRequestModels);
                MessageBox.Show($"Your file has been saved successfully.\n\nSaved to:\n{strSavedFilePath}. Send this file to: support@backuptool.example",
                ApplicationConfig.GetObject.GetToolObject().GetToolName(),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            }
            catch { }
        }

        private void Activate_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                // BeginInvoke queues the dialog on the UI dispatcher, so this click handler
                // returns before the modal dialog opens.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The licence dialog is owned by and centred on the main window.
                        var license = new License()
                        {
                            Owner = Application.Current.MainWindow,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                        };

                        license.ShowDialog();
                    }
                    catch (Exception ex)
                    {
                        // Errors inside the queued action surface here; the outer catch only
                        // covers queuing it.
                        MessageBox.Show(ex.Message, ApplicationConfig.GetObject.GetToolObject().GetToolName());
                    }
                }));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, ApplicationConfig.GetObject.GetToolObject().GetToolName());
            }
        }
    }
}
