/*
 * Checks whether the server publishes a newer version and, if so, shows an update dialog, skipping
 * the check when one is already recorded for today. The server comes from the saved
 * configuration's BaseUrl or a built-in default. The manifest is latest.json on that server, and
 * missing links are filled with fixed paths there. The date goes into update-state.json whether
 * the download succeeds or throws.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using MivaVel.Views.Shared;
using System.Windows;
using System.Reflection;

namespace MivaVel.Services;

public sealed class UpdateService
{
    private const string DefaultServerUrl = "https://www.kiosk-portal.example";
    private const string StateFileName = "update-state.json";
    /// <summary>
    /// One HttpClient is shared by every instance for the lifetime of the process.
    /// </summary>
    private static readonly HttpClient Client = new();
    /// <summary>
    /// Case-insensitive names let a manifest key such as version bind to Version; the same options
    /// read and write the state file.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
    private readonly ConfigService _configService = new();

    public async Task CheckForUpdatesAsync()
    {
        // The local date as yyyy-MM-dd is compared ordinally with the stored value, so a check
        // runs on the first call of each new day.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var state = LoadState();
        if (string.Equals(state.LastCheckDate, today, StringComparison.Ordinal))
        {
            return;
        }

        try
        {
            var serverUrl = GetServerUrl();
            var manifestUrl = BuildManifestUrl(serverUrl);
            var manifest = await FetchManifestAsync(manifestUrl, serverUrl);

            // The date is saved before the version comparison, so an empty or older manifest also
            // counts as today's check.
            state.LastCheckDate = today;
            SaveState(state);

            if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            {
                return;
            }

            var currentVersion = GetCurrentVersion();
            // Only a strictly newer server version leads to the dialog.
            if (CompareVersion(manifest.Version, currentVersion) <= 0)
            {
                return;
            }

            ShowUpdateDialog(manifest, currentVersion, serverUrl);
        }
        catch (Exception ex)
        {
            state.LastCheckDate = today;
            SaveState(state);
            Logger.Warn("Controllo aggiornamenti fallito: " + ex.Message);
        }
    }

    private async Task<UpdateManifest?> FetchManifestAsync(string manifestUrl, string serverUrl)
    {
        var json = await Client.GetStringAsync(manifestUrl);
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, _jsonOptions);
        if (manifest is null)
        {
            return null;
        }

        // ??= fills only null links; an empty string from the manifest stays as it is, which is
        // why ShowUpdateDialog tests for whitespace again.
        manifest.DownloadPageUrl ??= BuildDownloadPageUrl(serverUrl);
        manifest.InstallerUrl ??= BuildInstallerUrl(serverUrl);
        manifest.PortableUrl ??= BuildPortableUrl(serverUrl);
        return manifest;
    }

    private void ShowUpdateDialog(UpdateManifest manifest, string currentVersion, string serverUrl)
    {
        var downloadPage = string.IsNullOrWhiteSpace(manifest.DownloadPageUrl)
            ? BuildDownloadPageUrl(serverUrl)
            : manifest.DownloadPageUrl;

        // The dialog is created on the application's dispatcher thread and shown without blocking;
        // with no running Application nothing is shown.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            var dialog = new UpdateDialog(manifest.Version, currentVersion, downloadPage);
            dialog.Owner = Application.Current?.MainWindow;
            dialog.Show();
        });
    }

    private string GetServerUrl()
    {
        var config = _configService.Load();
        var baseUrl = UrlBuilder.NormalizeServerUrl(config?.BaseUrl);
        return string.IsNullOrWhiteSpace(baseUrl) ? DefaultServerUrl : baseUrl;
    }

    private static string BuildManifestUrl(string serverUrl) =>
        $"{serverUrl}/downloads/mivavel/latest.json";

    private static string BuildDownloadPageUrl(string serverUrl) =>
        $"{serverUrl}/download-renvevio.php";

    private static string BuildInstallerUrl(string serverUrl) =>
        $"{serverUrl}/downloads/kiosk/MivaVel_Setup.exe";

    private static string BuildPortableUrl(string serverUrl) =>
        $"{serverUrl}/downloads/kiosk/MivaVel_portable.zip";

    private static string GetCurrentVersion()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        return version?.ToString(3) ?? "0.0.0";
    }

    /// <summary>
    /// Any read or parse failure gives a fresh state with no date, so the check runs.
    /// </summary>
    private UpdateState LoadState()
    {
        try
        {
            var path = GetStatePath();
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                var state = JsonSerializer.Deserialize<UpdateState>(json, _jsonOptions);
                if (state is not null)
                {
                    return state;
                }
            }
        }
        catch
        {
        }

        return new UpdateState();
    }

    /// <summary>
    /// Write failures are ignored; the next call then finds no date for today and checks again.
    /// </summary>
    private void SaveState(UpdateState state)
    {
        try
        {
            var path = GetStatePath();
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var json = JsonSerializer.Serialize(state, _jsonOptions);
            File.WriteAllText(path, json);
        }
        catch
        {
        }
    }

    private static string GetStatePath()
    {
        var baseDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MivaVel");
        return Path.Combine(baseDir, StateFileName);
    }

    /// <summary>
    /// Compares part by part as integers and pads the shorter version with zeros. For example, 1.10
    /// against 1.9 gives 1, 1.3 against 1.3.0 gives 0, and a non-numeric part such as 0-beta counts
    /// as 0.
    /// </summary>
    private static int CompareVersion(string a, string b)
    {
        var partsA = a.Split('.');
        var partsB = b.Split('.');
        var max = Math.Max(partsA.Length, partsB.Length);

        for (var i = 0; i < max; i++)
        {
            var va = i < partsA.Length ? ParsePart(partsA[i]) : 0;
            var vb = i < partsB.Length ? ParsePart(partsB[i]) : 0;
            if (va > vb)
            {
                return 1;
            }

            if (va < vb)
            {
                return -1;
            }
        }

        return 0;
    }

    private static int ParsePart(string value)
    {
        return int.TryParse(value, out var n) ? n : 0;
    }
}

public sealed class UpdateManifest
{
    public string Version { get; set; } = string.Empty;
    public string? InstallerUrl { get; set; }
    public string? PortableUrl { get; set; }
    public string? DownloadPageUrl { get; set; }
}

public sealed class UpdateState
{
    public string? LastCheckDate { get; set; }
}
