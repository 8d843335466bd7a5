/*
 * Settings saved as config.json by ConfigService: server address, screen mode, whether the primary
 * screen may be used, two timing values in seconds, and a device name plus serial for each target
 * screen.
 */
namespace MivaVel.Models;

public enum KioskMode
{
    One,
    TwoSame,
    TwoDiff
}

public sealed class KioskConfig
{
    public string Version { get; set; } = "5.0";
    public string BaseUrl { get; set; } = "https://www.kiosk-portal.example";
    public KioskMode Mode { get; set; } = KioskMode.One;
    public bool IncludePrimary { get; set; } = false;
    public int DelaySeconds { get; set; } = 15;
    public int CheckIntervalSeconds { get; set; } = 3;
    public List<TargetConfig> Targets { get; set; } = new();
}

public sealed class TargetConfig
{
    public string DeviceName { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
}
