using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using MivaVel.Models;
using MivaVel.Services;
using MivaVel.Views.Config;
using MivaVel.Views.Kiosk;

namespace MivaVel
{
    /// <summary>
    /// Tray program: starts the services, asks for a configuration when none is usable, opens a
    /// kiosk window on each target display after DelaySeconds and re-checks the displays every
    /// CheckIntervalSeconds.
    /// </summary>
    public partial class App : Application
    {
        private readonly ConfigService _configService = new();
        private readonly MonitorService _monitorService = new();
        private readonly TrayService _trayService = new();
        private readonly HotkeyService _hotkeyService = new();
        private readonly UpdateService _updateService = new();
        private readonly Dictionary<string, KioskWindow> _kioskWindows = new(StringComparer.OrdinalIgnoreCase);
        private readonly DispatcherTimer _delayTimer = new();
        private readonly DispatcherTimer _checkTimer = new();
        private KioskConfig? _config;
        private ConfiguratorWindow? _configurator;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Logger.Initialize();
            Logger.Info("Avvio MivaVel");

            // UpdateService makes MainWindow the owner of its dialog. This hidden window, with a
            // handle but never shown, lives until exit, so that owner is never closed nor the dialog.
            MainWindow = new Window { ShowInTaskbar = false };
            new WindowInteropHelper(MainWindow).EnsureHandle();

            _trayService.Initialize(OpenConfigurator, ExitProgram);
            _hotkeyService.Initialize(OpenConfigurator, ExitProgram);

            _delayTimer.Tick += (_, _) =>
            {
                _delayTimer.Stop();
                RefreshKioskWindows();
                _checkTimer.Start();
            };
            _checkTimer.Tick += (_, _) => RefreshKioskWindows();

            var config = _configService.Load();
            var problem = config is null ? "configurazione assente" : _configService.Validate(config, _monitorService.GetDisplays());
            if (problem is not null)
            {
                Logger.Warn("Configurazione non utilizzabile: " + problem);
                config = ShowConfigurator() ? _configService.Load() : null;
            }

            StartKiosk(config);
            _ = _updateService.CheckForUpdatesAsync();
        }

        /// <summary>
        /// Opens the kiosk windows of the given config after its DelaySeconds. Without a config
        /// the program stays in the tray until one is saved.
        /// </summary>
        private void StartKiosk(KioskConfig? config)
        {
            _config = config;
            if (config is null)
            {
                Logger.Warn("Nessuna configurazione valida: kiosk non avviato");
                return;
            }

            _delayTimer.Interval = TimeSpan.FromSeconds(config.DelaySeconds);
            _checkTimer.Interval = TimeSpan.FromSeconds(config.CheckIntervalSeconds);
            _delayTimer.Start();
        }

        /// <summary>
        /// Closes the window of each target whose display is gone and opens one for each target
        /// whose display is present and has none.
        /// </summary>
        private void RefreshKioskWindows()
        {
            if (_config is null)
            {
                return;
            }

            var displays = _monitorService.GetDisplays();
            foreach (var target in _config.Targets)
            {
                var display = displays.FirstOrDefault(d => string.Equals(d.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase));
                var isOpen = _kioskWindows.TryGetValue(target.DeviceName, out var window);
                if (display is null && isOpen)
                {
                    Logger.Warn($"Monitor non trovato: {target.DeviceName}");
                    _kioskWindows.Remove(target.DeviceName);
                    window!.Close();
                }
                else if (display is not null && !isOpen)
                {
                    try
                    {
                        window = new KioskWindow(display, UrlBuilder.Build(_config.BaseUrl, target.Serial));
                        window.Show();
                        _kioskWindows[target.DeviceName] = window;
                        Logger.Info($"Kiosk avviato su {target.DeviceName}");
                    }
                    catch (Exception ex)
                    {
                        Logger.Error($"Errore apertura kiosk su {target.DeviceName}", ex);
                    }
                }
            }
        }

        private void StopKiosk()
        {
            _delayTimer.Stop();
            _checkTimer.Stop();
            foreach (var window in _kioskWindows.Values)
            {
                window.Close();
            }

            _kioskWindows.Clear();
        }

        /// <summary>
        /// One configurator at a time; a saved config restarts the kiosk from the file.
        /// </summary>
        private void OpenConfigurator()
        {
            if (_configurator is not null)
            {
                _configurator.Activate();
                return;
            }

            if (ShowConfigurator())
            {
                StopKiosk();
                StartKiosk(_configService.Load());
            }
        }

        private bool ShowConfigurator()
        {
            try
            {
                _configurator = new ConfiguratorWindow(_configService, _monitorService);
                return _configurator.ShowDialog() == true;
            }
            catch (Exception ex)
            {
                Logger.Error("Errore apertura configurazione", ex);
                return false;
            }
            finally
            {
                _configurator = null;
            }
        }

        private void ExitProgram()
        {
            Logger.Info("Chiusura MivaVel");
            StopKiosk();
            // Hotkeys go first, while their hidden window is still valid.
            _hotkeyService.Dispose();
            _trayService.Dispose();
            Shutdown();
        }
    }
}
