using System.Globalization;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BrariTor.Tests;

/// <summary>Gives the test process its own HOME with Documents and .local/share, before any path is read.</summary>
internal static class TestHome
{
    /// <summary>
    /// A fresh name per run keeps separate runs from sharing files.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "braritor-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// Runs when the test assembly loads, so HOME and XDG_DATA_HOME point here before any test
    /// reads a path.
    /// </summary>
    [ModuleInitializer]
    internal static void Create()
    {
        Directory.CreateDirectory(Path.Combine(Root, "Documents"));
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
    }

    /// <summary>
    /// Each caller gets its own empty folder under Root.
    /// </summary>
    public static string NewFolder()
    {
        var folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Runs a call under a culture, then gives the test back its own culture.</summary>
    public static T InCulture<T>(CultureInfo culture, Func<T> call)
    {
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = culture;
        // The finally restores the culture even when the call throws, which the refusal tests rely
        // on.
        try { return call(); }
        finally { CultureInfo.CurrentCulture = previous; }
    }
}
