/*
 * Checks the configuration service end to end: a configurator-style save that loads back
 * identically, a fallback to a second folder when the first cannot be written, rejection of
 * malformed JSON and the TwoSame-to-TwoDiff mapping on load, and the order in which validation
 * reports problems. The tests share the fixed display list and the two-monitor config builder, and
 * rely on the isolated portable and data folders from the base class.
 */
using MivaVel.Models;
using MivaVel.Services;

namespace MivaVel.Tests;

public sealed class ConfigServiceTests : IsolatedFolders
{
    /// <summary>
    /// DISPLAY1 is the only primary display, so the primary-monitor check can be triggered by
    /// pointing a target at it.
    /// </summary>
    private static readonly IReadOnlyList<DisplayInfo> Displays = new List<DisplayInfo>
    {
        new() { DeviceName = @"\\.\DISPLAY1", Index = 1, IsPrimary = true, Width = 1920, Height = 1080 },
        new() { DeviceName = @"\\.\DISPLAY2", Index = 2, X = 1920, Width = 1920, Height = 1080 },
        new() { DeviceName = @"\\.\DISPLAY3", Index = 3, X = 3840, Width = 1280, Height = 1024 }
    };

    /// <summary>
    /// Builds a config that passes validation against the display list, so each test can break
    /// exactly one rule.
    /// </summary>
    private static KioskConfig TwoMonitors() => new()
    {
        BaseUrl = "https://portal.example",
        Mode = KioskMode.TwoDiff,
        Targets =
        {
            new TargetConfig { DeviceName = @"\\.\DISPLAY2", Serial = "SN-1" },
            new TargetConfig { DeviceName = @"\\.\DISPLAY3", Serial = "SN-2" }
        }
    };

    [Fact]
    public void ConfiguratorSavePathLoadsTheSameConfigBack()
    {
        var service = new ConfigService();
        var config = TwoMonitors();
        // Normalizing strips the surrounding spaces and the leading serial_number= part, leaving
        // ABC123, which the loaded targets must match.
        config.Targets[0].Serial = ConfigService.NormalizeSerial("  =serial_number=ABC123 ");
        Assert.Null(service.Validate(config, Displays));

        Assert.True(service.Save(config));
        Assert.Equal(Path.Combine(PortableDir, "config.json"), service.LastSavePath);
        Assert.False(service.LastSaveUsedFallback);

        // A fresh service, not the one that saved, has to find and read the file.
        var loaded = new ConfigService().Load();
        Assert.NotNull(loaded);
        Assert.Equal(KioskMode.TwoDiff, loaded.Mode);
        Assert.Equal(
            new[] { (@"\\.\DISPLAY2", "ABC123"), (@"\\.\DISPLAY3", "SN-2") },
            loaded.Targets.Select(t => (t.DeviceName, t.Serial)));
    }

    [Fact]
    public void SaveFallsBackToTheNextFolderWhenTheFirstCannotBeWritten()
    {
        // A file where the folder should be stops even root from writing there.
        File.WriteAllText(PortableDir, "");
        var service = new ConfigService();

        Assert.True(service.Save(TwoMonitors()));

        var expected = Path.Combine(DataDir, "MivaVel", "config.json");
        Assert.True(service.LastSaveUsedFallback);
        Assert.Equal(expected, service.LastSavePath);
        Assert.Contains(PortableDir, service.LastSaveError);
        // Load on a new instance must search the fallback folder as well, and ConfigPath then
        // points at it.
        var other = new ConfigService();
        Assert.NotNull(other.Load());
        Assert.Equal(expected, other.ConfigPath);
    }

    [Fact]
    public void LoadRejectsAnUnreadableFileAndReadsTwoSameAsTwoDiff()
    {
        // The logger has to be initialized before Load so the error line reaches today's log file.
        Logger.Initialize();
        Directory.CreateDirectory(PortableDir);
        File.WriteAllText(Path.Combine(PortableDir, "config.json"), "{ not json");
        Assert.Null(new ConfigService().Load());
        Assert.Contains("[ERROR] Errore caricamento configurazione", File.ReadAllText(TodayLog));

        var config = TwoMonitors();
        config.Mode = KioskMode.TwoSame;
        Assert.True(new ConfigService().Save(config));
        // A config saved as TwoSame comes back as TwoDiff.
        Assert.Equal(KioskMode.TwoDiff, new ConfigService().Load()!.Mode);
    }

    [Fact]
    public void ValidateNamesTheFirstProblem()
    {
        // Applies one change to a fresh valid config and returns the validation message, or null
        // when nothing is wrong.
        string? Problem(Action<KioskConfig> change)
        {
            var config = TwoMonitors();
            change(config);
            return new ConfigService().Validate(config, Displays);
        }

        Assert.Equal("URL base obbligatorio.", Problem(c => c.BaseUrl = " "));
        // Mode One does not accept the two targets the config still has.
        Assert.Equal("Numero di monitor non compatibile con la modalita selezionata.", Problem(c => c.Mode = KioskMode.One));
        Assert.Equal("Monitor selezionato mancante.", Problem(c => c.Targets[0].DeviceName = ""));
        Assert.Equal("Seriale obbligatorio.", Problem(c => c.Targets[1].Serial = " "));
        Assert.Equal(@"Monitor non trovato: \\.\DISPLAY9", Problem(c => c.Targets[1].DeviceName = @"\\.\DISPLAY9"));
        Assert.Equal("Il monitor primario non puo essere usato.", Problem(c => c.Targets[0].DeviceName = @"\\.\DISPLAY1"));
        // With IncludePrimary set, the primary display becomes an accepted target.
        Assert.Null(Problem(c =>
        {
            c.IncludePrimary = true;
            c.Targets[0].DeviceName = @"\\.\DISPLAY1";
        }));
        // Device names are compared without regard to case, so display2 counts as a duplicate of
        // DISPLAY2.
        Assert.Equal("Seleziona due monitor diversi.", Problem(c => c.Targets[1].DeviceName = @"\\.\display2"));
        Assert.Null(Problem(_ => { }));
    }
}
