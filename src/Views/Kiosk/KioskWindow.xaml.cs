using System.IO;
using System.Windows;
using MivaVel.Models;
using MivaVel.Services;
using Microsoft.Web.WebView2.Wpf;

namespace MivaVel.Views.Kiosk
{
    /// <summary>
    /// Borderless, not topmost window that fills one display and shows the portal's display page
    /// in a WebView2.
    /// </summary>
    public partial class KioskWindow : Window
    {
        public KioskWindow(DisplayInfo display, string url)
        {
            InitializeComponent();

            // DisplayInfo is in device pixels; the window is placed in device-independent units
            // once its handle gives the conversion, and then maximized on that display.
            SourceInitialized += (_, _) =>
            {
                var fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice
                    ?? System.Windows.Media.Matrix.Identity;
                var topLeft = fromDevice.Transform(new System.Windows.Point(display.X, display.Y));
                var size = fromDevice.Transform(new Vector(display.Width, display.Height));
                Left = topLeft.X;
                Top = topLeft.Y;
                Width = size.X;
                Height = size.Y;
            };
            Loaded += (_, _) => WindowState = WindowState.Maximized;

            // The program's own folder may be read-only, so the browser data lives beside the logs.
            Browser.CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MivaVel",
                    "WebView2")
            };
            Browser.CoreWebView2InitializationCompleted += (_, e) =>
            {
                if (!e.IsSuccess)
                {
                    Logger.Error($"WebView2 non disponibile per {display.DeviceName}", e.InitializationException);
                }
            };

            if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                Browser.Source = uri;
            }
            else
            {
                Logger.Warn($"URL non valido per {display.DeviceName}: {url}");
            }
        }
    }
}
