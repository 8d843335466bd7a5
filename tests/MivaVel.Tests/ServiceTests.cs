/*
 * Covers three small services: how URLs are built and normalized, exact matching of the developer
 * PIN, and the format of error lines that the logger appends to the daily file.
 */
using MivaVel.Services;

namespace MivaVel.Tests;

public sealed class ServiceTests : IsolatedFolders
{
    [Fact]
    public void UrlBuilderKeepsSchemeHostAndPortOnly()
    {
        // With no scheme, https is assumed, the path is dropped, and the trimmed serial is escaped
        // (space becomes %20, slash becomes %2F).
        Assert.Equal(
            "https://portal.example/display.php?serial_number=AB%20C%2F1",
            UrlBuilder.Build("portal.example/some/path/", "  AB C/1 "));
        Assert.Equal("http://localhost:8080", UrlBuilder.NormalizeServerUrl("http://localhost:8080/x/?a=1"));
        // The default port 443 is dropped for https, while 8080 is kept for http.
        Assert.Equal("https://portal.example", UrlBuilder.NormalizeServerUrl("https://portal.example:443/"));
        Assert.Equal("", UrlBuilder.Build(" ", "SN-1"));
    }

    [Fact]
    public void DeveloperPinMatchesOnlyExactly()
    {
        Assert.True(DeveloperPin.Validate(DeveloperPin.Value));
        // The comparison is exact and case-sensitive, so a trailing space or a case change fails,
        // and null also fails.
        Assert.False(DeveloperPin.Validate(DeveloperPin.Value + " "));
        Assert.False(DeveloperPin.Validate(DeveloperPin.Value.ToLowerInvariant()));
        Assert.False(DeveloperPin.Validate(null!));
    }

    [Fact]
    public void LoggerAppendsErrorsToTheDailyFile()
    {
        Logger.Initialize();
        Logger.Error("Prova errore", new InvalidOperationException("dettaglio"));
        // The line ends with the message, then the exception type name and its message, separated
        // by a pipe.
        Assert.EndsWith("[ERROR] Prova errore | InvalidOperationException: dettaglio" + Environment.NewLine, File.ReadAllText(TodayLog));
    }
}
