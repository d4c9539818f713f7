using System.Runtime.CompilerServices;

namespace SEOTool.Tests;

/// <summary>
/// Points the program's data folders (settings, database, licensing, documents) at a fresh
/// temporary folder before any program type is touched.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "seotool-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(Root, "documents"));
        // The folder lookups give "" for a folder that does not exist yet.
        foreach (var dir in new[] { "config", "data", "documents" }) Directory.CreateDirectory(Path.Combine(Root, dir));
    }
}
