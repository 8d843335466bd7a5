using System.Diagnostics;
using System.Windows;
using MivaVel.Services;

namespace MivaVel.Views.Shared
{
    /// <summary>
    /// Non-modal notice that a newer version is published, with a button that opens the download
    /// page in the default browser.
    /// </summary>
    public partial class UpdateDialog : Window
    {
        public UpdateDialog(string latestVersion, string currentVersion, string downloadPageUrl)
        {
            InitializeComponent();
            MessageText.Text =
                $"E' disponibile una nuova versione di MivaVel: {latestVersion}.\nVersione installata: {currentVersion}.";
            DownloadButton.Click += (_, _) => OpenDownloadPage(downloadPageUrl);
            CloseButton.Click += (_, _) => Close();
        }

        private static void OpenDownloadPage(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Error("Impossibile aprire la pagina di download", ex);
            }
        }
    }
}
