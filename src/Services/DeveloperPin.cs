/*
 * Holds a fixed developer PIN and accepts input only on an exact, case-sensitive ordinal match.
 */
namespace MivaVel.Services;

public static class DeveloperPin
{
    public const string Value = "<DEVELOPER_PIN>";

    public static bool Validate(string pin)
    {
        return string.Equals(pin, Value, StringComparison.Ordinal);
    }
}
