/*
 * Puts every test folder under one temporary root for the run and points XDG_DATA_HOME into it
 * before any test runs.
 */
using System.Runtime.CompilerServices;

namespace Talrarix.Launcher.Tests;

/// <summary>Every test writes under one temporary folder: the launcher's data folder follows XDG_DATA_HOME.</summary>
static class TestData
{
    /// <summary>
    /// The random suffix keeps runs that happen at the same time apart.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "talrarix-tests-" + Guid.NewGuid().ToString("N")[..8]);

    /// <summary>
    /// Runs once as the assembly loads, before any test code.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }

    public static string NewFolder(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }
}
