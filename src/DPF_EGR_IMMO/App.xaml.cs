using System.IO;
using System.Windows;
using DPF_EGR_IMMO.Services;

namespace DPF_EGR_IMMO
{
    public partial class App : Application
    {
        /// <summary>
        /// Splash, licence, update check, then the patch manager as the main window.
        /// </summary>
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            var splash = new SplashWindow();
            splash.Show();

            var licensePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "ObveLia",
                "license.key");
            string license = File.Exists(licensePath) ? LicenseStorage.Read(licensePath) : "";
            if (string.IsNullOrWhiteSpace(license))
            {
                MessageBox.Show("File licenza non trovato.", "ZALNORIO SOLUTION");
                Shutdown();
                return;
            }

            // False means the setup has started or the licence was rejected.
            if (!await ZalnorioAutoUpdate.CheckAfterLicenseAsync(license, HardwareId.Get(), splash))
            {
                Shutdown();
                return;
            }

            MainWindow = new OnlinePatchManager();
            MainWindow.Show();
            splash.Close();
        }
    }
}
