/*
 * Reduces a configured server address to its scheme and authority, and builds the display page URL
 * for an escaped serial.
 */
namespace MivaVel.Services;

public static class UrlBuilder
{
    public static string Build(string baseUrl, string serial)
    {
        var normalizedBase = NormalizeServerUrl(baseUrl);
        if (string.IsNullOrWhiteSpace(normalizedBase))
        {
            return string.Empty;
        }

        var encoded = Uri.EscapeDataString(serial?.Trim() ?? string.Empty);
        return $"{normalizedBase}/display.php?serial_number={encoded}";
    }

    public static string NormalizeServerUrl(string baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return string.Empty;
        }

        var raw = baseUrl.Trim();
        var candidate = raw.Contains("://", StringComparison.Ordinal) ? raw : $"https://{raw}";
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
        {
            return raw.TrimEnd('/');
        }

        var authority = uri.IsDefaultPort ? uri.Host : $"{uri.Host}:{uri.Port}";
        return $"{uri.Scheme}://{authority}";
    }
}
