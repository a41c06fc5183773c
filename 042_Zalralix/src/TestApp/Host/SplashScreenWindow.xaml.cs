/*
 * Splash window that shows the running assembly's version when created and a status line that
 * callers replace through SetStatus.
 */
using System.Windows;
using Jalsavo.SeltaVex.Helpers;

namespace TestApp.Host
{
    public partial class SplashScreenWindow : Window
    {
        public SplashScreenWindow()
        {
            InitializeComponent();
            VersionText.Text = AppHelpers.GetCurrentVersion(System.Reflection.Assembly.GetExecutingAssembly());
        }

        public void SetStatus(string text)
        {
            StatusText.Text = text;
        }
    }
}
