/*
 * Opens the log viewer, trust list and quarantine windows when their panels on the toolbox page
 * are clicked. Each handler gets its window through GetInstance three times: once to show it, once
 * to restore it to the normal state if it was minimized or maximized, and once to activate it so
 * it comes to the front.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrisaTro
{
    /// <summary>
    /// ToolboxPage.xaml 的交互逻辑
    /// </summary>
    public partial class ToolboxPage : Page
    {
        public ToolboxPage()
        {
            InitializeComponent();
        }

        private void DPLogViewer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            LogViewerWindow.GetInstance().Show();
            LogViewerWindow.GetInstance().WindowState = WindowState.Normal;
            LogViewerWindow.GetInstance().Activate();
        }

        private void DPTrustList_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            TrustListWindow.GetInstance().Show();
            TrustListWindow.GetInstance().WindowState = WindowState.Normal;
            TrustListWindow.GetInstance().Activate();
        }

        private void DPQuarantine_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            QuarantineWindow.GetInstance().Show();
            QuarantineWindow.GetInstance().WindowState = WindowState.Normal;
            QuarantineWindow.GetInstance().Activate();
        }
    }
}
