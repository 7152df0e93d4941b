/*
 * Loads the About window's markup and closes the window when its close control is clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalleRia.View
{
    public partial class AboutUsWindow : Window
    {
        public AboutUsWindow()
        {
            InitializeComponent();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
