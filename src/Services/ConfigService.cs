/*
 * Loads, saves and checks the kiosk configuration, kept as config.json in one of several candidate
 * folders. BuildCandidateList fixes the folder order and GetBaseDirs drops duplicates. Load reads
 * from the first folder that already holds the file. Save writes to the first folder that accepts
 * the write and records where the file went and why earlier folders failed. The folder beside the
 * executable comes first unless the program runs from under Program Files or the Windows folder,
 * in which case it comes last. Validate checks a configuration against the attached screens, and
 * NormalizeSerial cleans pasted serial text.
 */
using System.IO;
using System.Text.Json;
using MivaVel.Models;

namespace MivaVel.Services;

public sealed class ConfigService
{
    /// <summary>
    /// Reading uses these same options, and case-insensitive matching is not enabled, so JSON
    /// property names have to match the C# property names exactly.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true
    };

    private readonly string _programDataBaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "MivaVel");
    private readonly string _commonDocumentsBaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
        "MivaVel");
    private readonly string _localBaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MivaVel");
    private readonly string _roamingBaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "MivaVel");
    /// <summary>
    /// The portable location is a config folder beside the executable; PreferPortableConfig decides
    /// whether it is tried first or last.
    /// </summary>
    private readonly string _portableBaseDir = Path.Combine(AppContext.BaseDirectory, "config");
    /// <summary>
    /// LocalLow has no Environment.SpecialFolder value, so its path is built from the user profile.
    /// </summary>
    private readonly string _localLowBaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "AppData",
        "LocalLow",
        "MivaVel");

    public bool LastSaveUsedFallback { get; private set; }
    public string? LastSavePath { get; private set; }
    public string? LastSaveError { get; private set; }

    /// <summary>
    /// Checks the disk on every read: it returns the first existing config.json in candidate order,
    /// otherwise the path Save would try first.
    /// </summary>
    public string ConfigPath => GetExistingConfigPath() ?? GetDefaultConfigPath();

    /// <summary>
    /// Returns null both when no config.json exists anywhere and when reading or parsing fails;
    /// only the failure is logged.
    /// </summary>
    public KioskConfig? Load()
    {
        try
        {
            var path = GetExistingConfigPath();
            if (path is null)
            {
                return null;
            }

            return ReadConfig(path);
        }
        catch (Exception ex)
        {
            Logger.Error("Errore caricamento configurazione", ex);
            return null;
        }
    }

    public bool Save(KioskConfig config)
    {
        LastSaveUsedFallback = false;
        LastSavePath = null;
        LastSaveError = null;
        var errors = new List<string>();
        var dirIndex = 0;
        // Folders are tried in candidate order, and the loop stops at the first successful write,
        // so later folders are not touched.
        foreach (var baseDir in GetBaseDirs())
        {
            if (TrySaveTo(baseDir, config, out var error))
            {
                // Example with the portable folder last: the LocalApplicationData folder is denied
                // and LocalLow succeeds, so dirIndex is 1, LastSaveUsedFallback is true, and
                // LastSaveError still carries the denied folder's message.
                LastSaveUsedFallback = dirIndex > 0;
                LastSavePath = Path.Combine(baseDir, "config.json");
                if (errors.Count > 0)
                {
                    LastSaveError = string.Join(" | ", errors);
                }
                return true;
            }

            if (!string.IsNullOrWhiteSpace(error))
            {
                errors.Add($"{baseDir}: {error}");
            }

            dirIndex++;
        }

        // The generic text is used only when no candidate folder was tried at all.
        LastSaveError = errors.Count > 0 ? string.Join(" | ", errors) : "Errore sconosciuto";
        Logger.Error("Errore salvataggio configurazione", new InvalidOperationException(LastSaveError));
        return false;
    }

    private string? GetExistingConfigPath()
    {
        foreach (var dir in GetBaseDirs())
        {
            var path = Path.Combine(dir, "config.json");
            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    private string GetDefaultConfigPath()
    {
        var dir = PreferPortableConfig() ? _portableBaseDir : _localBaseDir;
        return Path.Combine(dir, "config.json");
    }

    private KioskConfig? ReadConfig(string path)
    {
        var json = File.ReadAllText(path);
        var config = JsonSerializer.Deserialize<KioskConfig>(json, _jsonOptions);
        if (config is null)
        {
            return null;
        }

        // A TwoSame value read from disk is turned into TwoDiff, so callers of Load never see
        // TwoSame; the file keeps the old value until the next Save.
        if (config.Mode == KioskMode.TwoSame)
        {
            config.Mode = KioskMode.TwoDiff;
        }

        return config;
    }

    /// <summary>
    /// Creates the folder if needed and overwrites config.json. Each exception becomes a message
    /// naming the folder, so the caller sees only true or false plus that text.
    /// </summary>
    private bool TrySaveTo(string baseDir, KioskConfig config, out string error)
    {
        try
        {
            Directory.CreateDirectory(baseDir);
            var json = JsonSerializer.Serialize(config, _jsonOptions);
            var path = Path.Combine(baseDir, "config.json");
            File.WriteAllText(path, json);
            error = null!;
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            error = $"Accesso negato al percorso: {baseDir}";
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            error = $"Percorso non trovato: {baseDir}";
            return false;
        }
        catch (IOException)
        {
            error = $"Errore di I/O durante il salvataggio su: {baseDir}";
            return false;
        }
        catch (Exception ex)
        {
            error = $"Errore imprevisto durante il salvataggio su: {baseDir} ({ex.GetType().Name})";
            return false;
        }
    }

    private IEnumerable<string> GetBaseDirs()
    {
        // Duplicates are dropped case-insensitively, so when two special folders resolve to the
        // same path, that folder is tried only once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var dir in BuildCandidateList())
        {
            if (string.IsNullOrWhiteSpace(dir))
            {
                continue;
            }

            if (seen.Add(dir))
            {
                yield return dir;
            }
        }
    }

    /// <summary>
    /// The order is: portable (when preferred), LocalApplicationData, LocalLow, roaming
    /// ApplicationData, public Documents, ProgramData, then portable (when not preferred). Load and
    /// Save both follow it.
    /// </summary>
    private IEnumerable<string> BuildCandidateList()
    {
        var list = new List<string>();
        var preferPortable = PreferPortableConfig();

        if (preferPortable)
        {
            list.Add(_portableBaseDir);
        }

        list.Add(_localBaseDir);
        list.Add(_localLowBaseDir);
        list.Add(_roamingBaseDir);
        list.Add(_commonDocumentsBaseDir);
        list.Add(_programDataBaseDir);

        if (!preferPortable)
        {
            list.Add(_portableBaseDir);
        }

        return list;
    }

    public KioskConfig CreateDefault()
    {
        return new KioskConfig
        {
            BaseUrl = "https://www.kiosk-portal.example"
        };
    }

    /// <summary>
    /// Returns the first problem found as a message, or null when the configuration fits the given
    /// screens; checks run top to bottom and stop at the first failure.
    /// </summary>
    public string? Validate(KioskConfig config, IReadOnlyList<DisplayInfo> displays)
    {
        if (config is null)
        {
            return "Configurazione mancante.";
        }

        if (string.IsNullOrWhiteSpace(config.BaseUrl))
        {
            return "URL base obbligatorio.";
        }

        // TwoDiff needs exactly two targets, and every other mode needs exactly one, so a TwoSame
        // configuration with two targets fails here.
        var targetCount = config.Mode == KioskMode.TwoDiff ? 2 : 1;
        if (config.Targets is null || config.Targets.Count != targetCount)
        {
            return "Numero di monitor non compatibile con la modalita selezionata.";
        }

        var selectedDevices = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var target in config.Targets)
        {
            if (string.IsNullOrWhiteSpace(target.DeviceName))
            {
                return "Monitor selezionato mancante.";
            }

            if (string.IsNullOrWhiteSpace(target.Serial))
            {
                return "Seriale obbligatorio.";
            }

            selectedDevices.Add(target.DeviceName);

            var display = displays.FirstOrDefault(d => string.Equals(d.DeviceName, target.DeviceName, StringComparison.OrdinalIgnoreCase));
            if (display is null)
            {
                return $"Monitor non trovato: {target.DeviceName}";
            }

            if (display.IsPrimary && !config.IncludePrimary)
            {
                return "Il monitor primario non puo essere usato.";
            }
        }

        // Two targets naming the same device collapse into one set entry; for example, DISPLAY2
        // twice gives a count of 1 and this error.
        if (targetCount == 2 && selectedDevices.Count != 2)
        {
            return "Seleziona due monitor diversi.";
        }

        return null;
    }

    /// <summary>
    /// Example: "=serial_number=AB12" is trimmed and loses its leading equals signs, then
    /// everything after the case-insensitive marker is kept, giving "AB12". Input without the
    /// marker comes back only trimmed.
    /// </summary>
    public static string NormalizeSerial(string input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var trimmed = input.Trim();
        if (trimmed.StartsWith("=", StringComparison.Ordinal))
        {
            trimmed = trimmed.TrimStart('=');
        }

        const string marker = "serial_number=";
        var index = trimmed.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (index >= 0)
        {
            trimmed = trimmed[(index + marker.Length)..];
        }

        return trimmed;
    }

    /// <summary>
    /// True when the executable folder lies outside Program Files, Program Files (x86) and the
    /// Windows folder; an empty base directory gives false.
    /// </summary>
    private static bool PreferPortableConfig()
    {
        var baseDir = AppContext.BaseDirectory;
        if (string.IsNullOrWhiteSpace(baseDir))
        {
            return false;
        }

        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        return !IsUnder(baseDir, programFiles)
            && !IsUnder(baseDir, programFilesX86)
            && !IsUnder(baseDir, windows);
    }

    private static bool IsUnder(string path, string root)
    {
        // An empty root, as returned for a special folder that does not exist on this system, is
        // never treated as containing the path.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root))
        {
            return false;
        }

        // A trailing separator is forced on both paths so that C:\Program Files does not count as
        // the root of C:\Program Files Extra.
        var fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;

        return fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase);
    }
}
