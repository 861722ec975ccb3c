using System;
using System.IO;
using Xunit;

// The tests point process-wide environment variables at their own folders, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelreZo.Tests;

/// <summary>
/// A temporary folder for one test. Under Mono, AppData, LocalAppData and the desktop follow these
/// variables, so the setup's folders all lie inside it.
/// </summary>
internal sealed class Sandbox : IDisposable
{
    private static readonly string[] Variables = { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_DESKTOP_DIR" };

    public Sandbox()
    {
        foreach (var name in Variables)
        {
            Environment.SetEnvironmentVariable(name, Path.Combine(Root, name));
        }
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "alsatro-test-" + Guid.NewGuid().ToString("N"));

    public string AppData => Path.Combine(Root, "XDG_CONFIG_HOME");

    public string Desktop => Path.Combine(Root, "XDG_DESKTOP_DIR");

    /// <summary>Writes a file below the sandbox, creating its folders.</summary>
    public string Write(string relativePath, string text = "")
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    public void Dispose()
    {
        foreach (var name in Variables)
        {
            Environment.SetEnvironmentVariable(name, null);
        }
        Directory.Delete(Root, true);
    }
}
