// The tests share the environment and the portable config folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivaVel.Tests;

/// <summary>
/// Points HOME and the XDG folders, which Environment.GetFolderPath follows on Linux, at a new
/// temporary tree, and empties the portable config folder, the first candidate here.
/// </summary>
public abstract class IsolatedFolders : IDisposable
{
    protected static readonly string PortableDir = Path.Combine(AppContext.BaseDirectory, "config");
    protected readonly string Root = Directory.CreateTempSubdirectory("mivavel-").FullName;
    protected string DataDir => Path.Combine(Root, "data");
    protected string TodayLog => Path.Combine(DataDir, "MivaVel", "logs", $"kiosk-{DateTime.Now:yyyy-MM-dd}.log");

    protected IsolatedFolders()
    {
        // GetFolderPath gives "" for a folder that does not exist yet.
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        RemovePortable();
    }

    private static void RemovePortable()
    {
        if (Directory.Exists(PortableDir))
        {
            Directory.Delete(PortableDir, true);
        }

        File.Delete(PortableDir);
    }

    public void Dispose()
    {
        RemovePortable();
        Directory.Delete(Root, true);
    }
}
