/*
 * Dialog that edits the kiosk configuration: one or two target monitors, each paired with a
 * serial, plus the server URL and start-at-login. The constructor takes one snapshot of the
 * displays, and LoadExistingConfig fills the controls from the saved or default config.
 * UpdateMonitorLists and UpdateModeAvailability keep the combo items and the two-monitor option in
 * line with the primary-display checkbox. Save checks the input, applies the autostart choice,
 * validates against a fresh display list through ConfigService, then saves and closes with a true
 * DialogResult. The server URL stays read-only until a PIN is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using MivaVel.Models;
using MivaVel.Services;
using MivaVel.Views.Shared;

namespace MivaVel.Views.Config
{
    public partial class ConfiguratorWindow : Window
    {
        private readonly ConfigService _configService;
        private readonly MonitorService _monitorService;
        /// <summary>
        /// Snapshot taken once in the constructor and not refreshed while the window is open.
        /// </summary>
        private readonly List<DisplayInfo> _allDisplays;
        /// <summary>
        /// Subset shown in both combos, rebuilt by UpdateMonitorLists. SelectMonitor searches only
        /// this list.
        /// </summary>
        private List<DisplayInfo> _availableDisplays;
        /// <summary>
        /// Set when the PIN is accepted and reset by LoadExistingConfig. Once set, further unlock
        /// clicks do nothing.
        /// </summary>
        private bool _isServerUrlUnlocked;

        /// <summary>
        /// With no display detected the window shows an error, wires no other handler, fills no
        /// control and closes with a false DialogResult as soon as it is shown.
        /// </summary>
        public ConfiguratorWindow(ConfigService configService, MonitorService monitorService)
        {
            _configService = configService;
            _monitorService = monitorService;
            InitializeComponent();

            _allDisplays = _monitorService.GetDisplays().ToList();
            _availableDisplays = new List<DisplayInfo>();

            if (_allDisplays.Count == 0)
            {
                MessageBox.Show(
                    "Nessun monitor rilevato. Collegare almeno un monitor.",
                    "MivaVel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
                // DialogResult can be set only on a window shown as a dialog, so it closes once loaded.
                Loaded += (_, _) =>
                {
                    DialogResult = false;
                    Close();
                };
                return;
            }

            Monitor1Combo.DisplayMemberPath = "Label";
            Monitor2Combo.DisplayMemberPath = "Label";

            // Handlers are wired before LoadExistingConfig, so setting IsChecked there can already
            // fire UpdateUi or UpdateMonitorLists. The explicit calls that follow make the final
            // state the same either way.
            ModeOne.Checked += (_, _) => UpdateUi();
            ModeTwoDiff.Checked += (_, _) => UpdateUi();
            IncludePrimaryCheck.Checked += (_, _) => UpdateMonitorLists();
            IncludePrimaryCheck.Unchecked += (_, _) => UpdateMonitorLists();
            SaveButton.Click += (_, _) => Save();
            CancelButton.Click += (_, _) => Cancel();
            UnlockUrlButton.Click += (_, _) => UnlockServerUrl();

            LoadExistingConfig();
            // Runs even if no Checked event fired during loading, so the second monitor controls
            // always match the loaded mode.
            UpdateUi();
        }

        private void LoadExistingConfig()
        {
            // A missing or unreadable config yields null here, and the defaults are shown instead.
            var cfg = _configService.Load() ?? _configService.CreateDefault();

            BaseUrlBox.Text = cfg.BaseUrl;
            BaseUrlBox.IsReadOnly = true;
            _isServerUrlUnlocked = false;
            // TwoSame has no control in this window, so it is shown, and later saved, as TwoDiff.
            if (cfg.Mode == KioskMode.TwoSame)
            {
                cfg.Mode = KioskMode.TwoDiff;
            }
            ModeOne.IsChecked = cfg.Mode == KioskMode.One;
            ModeTwoDiff.IsChecked = cfg.Mode == KioskMode.TwoDiff;
            IncludePrimaryCheck.IsChecked = cfg.IncludePrimary;

            // Must run before SelectMonitor, because the combos need their ItemsSource and
            // SelectMonitor searches _availableDisplays.
            UpdateMonitorLists();

            AutostartCheck.IsChecked = AutostartService.IsEnabled();

            // The first saved target fills Monitor 1 and Serial 1, the second fills Monitor 2 and
            // Serial 2. Extra targets are ignored.
            if (cfg.Targets.Count > 0)
            {
                Serial1Box.Text = cfg.Targets[0].Serial;
                SelectMonitor(Monitor1Combo, cfg.Targets[0].DeviceName);
            }

            if (cfg.Targets.Count > 1)
            {
                Serial2Box.Text = cfg.Targets[1].Serial;
                SelectMonitor(Monitor2Combo, cfg.Targets[1].DeviceName);
            }

            // If no saved device name matches, the first listed display is chosen. The list is
            // never empty here, because the constructor returned when no display was found and
            // UpdateMonitorLists falls back to all displays. Both combos may then show the same
            // display, which Save rejects in two-monitor mode.
            if (Monitor1Combo.SelectedItem == null) Monitor1Combo.SelectedIndex = 0;
            if (Monitor2Combo.SelectedItem == null) Monitor2Combo.SelectedIndex = 0;

            UpdateModeAvailability();
        }

        /// <summary>
        /// Matches by device name, ignoring case. When nothing matches, the combo keeps its current
        /// selection.
        /// </summary>
        private void SelectMonitor(System.Windows.Controls.ComboBox combo, string deviceName)
        {
            var match = _availableDisplays
                .FirstOrDefault(d => string.Equals(d.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                combo.SelectedItem = match;
            }
        }

        /// <summary>
        /// Clearing Serial 2 in single mode means switching back to two monitors requires typing it
        /// again.
        /// </summary>
        private void UpdateUi()
        {
            var isOne = ModeOne.IsChecked == true;
            Monitor2Combo.IsEnabled = !isOne;
            Serial2Box.IsEnabled = !isOne;
            if (isOne)
            {
                Serial2Box.Text = string.Empty;
            }
        }

        private void UpdateMonitorLists()
        {
            var includePrimary = IncludePrimaryCheck.IsChecked == true;
            // Example: three displays, one of them primary, with the box unchecked, leaves two
            // entries, so two-monitor mode stays available.
            _availableDisplays = includePrimary
                ? _allDisplays.ToList()
                : _allDisplays.Where(d => !d.IsPrimary).ToList();

            // If the only displays are primary, the user is warned and all displays are listed,
            // even though the checkbox remains unchecked.
            if (_availableDisplays.Count == 0)
            {
                MessageBox.Show(
                    "Nessun monitor disponibile. Verifica le impostazioni dei monitor.",
                    "MivaVel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
                _availableDisplays = _allDisplays.ToList();
            }

            // Selections are read before the item sources are replaced and then restored by device
            // name. A display missing from the new list leaves that combo as the new source leaves
            // it.
            var selected1 = Monitor1Combo.SelectedItem as DisplayInfo;
            var selected2 = Monitor2Combo.SelectedItem as DisplayInfo;

            Monitor1Combo.ItemsSource = _availableDisplays;
            Monitor2Combo.ItemsSource = _availableDisplays;

            if (selected1 != null) SelectMonitor(Monitor1Combo, selected1.DeviceName);
            if (selected2 != null) SelectMonitor(Monitor2Combo, selected2.DeviceName);

            UpdateModeAvailability();
        }

        /// <summary>
        /// Two-monitor mode needs at least two listed displays. With fewer, the option is disabled,
        /// and a checked TwoDiff falls back to One, which fires UpdateUi through its Checked
        /// handler.
        /// </summary>
        private void UpdateModeAvailability()
        {
            var canTwo = _availableDisplays.Count >= 2;
            ModeTwoDiff.IsEnabled = canTwo;

            if (!canTwo)
            {
                if (ModeTwoDiff.IsChecked == true)
                {
                    ModeOne.IsChecked = true;
                }
            }
        }

        private void Save()
        {
            // The mode comes only from ModeOne: anything other than One is treated as TwoDiff.
            var mode = ModeOne.IsChecked == true ? KioskMode.One : KioskMode.TwoDiff;
            var baseUrl = (BaseUrlBox.Text ?? string.Empty).Trim();
            var serial1 = ConfigService.NormalizeSerial(Serial1Box.Text);
            var serial2 = ConfigService.NormalizeSerial(Serial2Box.Text);

            // The checks run in order: serials first, then monitor selection, then ConfigService
            // validation. The first failure shows a warning and leaves the window open.
            if (string.IsNullOrWhiteSpace(serial1))
            {
                MessageBox.Show("Inserisci il Serial 1.", "MivaVel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (mode == KioskMode.TwoDiff && string.IsNullOrWhiteSpace(serial2))
            {
                MessageBox.Show("Inserisci il Serial 2.", "MivaVel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var monitor1 = Monitor1Combo.SelectedItem as DisplayInfo;
            var monitor2 = Monitor2Combo.SelectedItem as DisplayInfo;

            if (monitor1 == null)
            {
                MessageBox.Show("Seleziona il Monitor 1.", "MivaVel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The first target always pairs Monitor 1 with Serial 1. A second is added only in
            // two-monitor mode, after its own checks.
            var targets = new List<TargetConfig>
            {
                new TargetConfig { DeviceName = monitor1.DeviceName, Serial = serial1 }
            };

            if (mode == KioskMode.TwoDiff)
            {
                if (monitor2 == null)
                {
                    MessageBox.Show(
                        "Seleziona il Monitor 2.",
                        "MivaVel",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                if (string.Equals(monitor1.DeviceName, monitor2.DeviceName, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(
                        "Seleziona due monitor diversi.",
                        "MivaVel",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                    return;
                }

                targets.Add(new TargetConfig { DeviceName = monitor2.DeviceName, Serial = serial2 });
            }

            // Version, DelaySeconds and CheckIntervalSeconds are fixed here rather than taken from
            // the loaded config, so saving overwrites any other stored values.
            var config = new KioskConfig
            {
                Version = "5.0",
                BaseUrl = baseUrl,
                Mode = mode,
                IncludePrimary = IncludePrimaryCheck.IsChecked == true,
                DelaySeconds = 15,
                CheckIntervalSeconds = 3,
                Targets = targets
            };

            // Autostart is applied before validation and saving, so it changes even when the save
            // below is stopped. A failure here only warns, and saving continues.
            if (!ApplyAutostartSetting())
            {
                MessageBox.Show(
                    "Impossibile aggiornare l'avvio automatico. Verifica i permessi.",
                    "MivaVel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }

            // Displays are queried again so validation sees the current hardware rather than the
            // constructor's snapshot.
            var displays = _monitorService.GetDisplays();
            var validationError = _configService.Validate(config, displays);
            if (validationError != null)
            {
                MessageBox.Show(validationError, "MivaVel", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (_configService.Save(config))
            {
                // ConfigService reports through these properties when the default location could
                // not be used and where the file was written.
                if (_configService.LastSaveUsedFallback)
                {
                    var path = _configService.LastSavePath ?? "percorso non disponibile";
                    MessageBox.Show(
                        $"Configurazione salvata in:\n{path}\n\nNota: il percorso predefinito non era disponibile. E' stato usato un percorso alternativo.",
                        "MivaVel",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information
                    );
                }
                DialogResult = true;
                Close();
            }
            else
            {
                // Parts of LastSaveError separated by " | " are shown one per line.
                var details = string.IsNullOrWhiteSpace(_configService.LastSaveError)
                    ? string.Empty
                    : $"\nDettaglio:\n{_configService.LastSaveError.Replace(" | ", "\n")}";
                MessageBox.Show(
                    $"Impossibile salvare la configurazione.{details}",
                    "MivaVel",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// A rejected PIN leaves the field read-only and can be retried. An accepted PIN unlocks it
        /// for the rest of the window's life.
        /// </summary>
        private void UnlockServerUrl()
        {
            if (_isServerUrlUnlocked)
            {
                return;
            }

            var ok = PinDialog.ShowAndValidate(
                "PIN Sviluppatore",
                "Inserisci il PIN sviluppatore per modificare il Server URL."
            );

            if (ok)
            {
                _isServerUrlUnlocked = true;
                BaseUrlBox.IsReadOnly = false;
                BaseUrlBox.Focus();
                return;
            }

            MessageBox.Show("PIN non valido.", "MivaVel", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Cancel()
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The checkbox state decides the call: checked runs Enable, unchecked runs Disable. Either
        /// returns false on failure.
        /// </summary>
        private bool ApplyAutostartSetting()
        {
            return AutostartCheck.IsChecked == true
                ? AutostartService.Enable()
                : AutostartService.Disable();
        }
    }
}
