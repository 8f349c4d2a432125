using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrisaTro
{
    /// <summary>
    /// AboutPage.xaml 的交互逻辑
    /// </summary>
    public partial class AboutPage : Page
    {
        /// <summary>
        /// The version label binds to VersionInfo.XSecVersionInfo, which App startup fills
        /// before any page is shown.
        /// </summary>
        public AboutPage()
        {
            InitializeComponent();
            TbAboutProductVer.DataContext = VersionInfo.XSecVersionInfo;
        }

        /// <summary>
        /// Every link shares this handler, and the clicked TextBlock's own text is the address that
        /// opens.
        /// </summary>
        private void TbAboutUrl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var obj = sender as TextBlock;
            try
            {
                if (obj != null)
                {
                    Process.Start("explorer.exe", obj.Text);
                }
            }
            catch
            {
                // Any launch failure is shown as a message and never rethrown.
                MessageBox.Show(App.GetString("OpenUrlError"), App.GetString("Error"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
