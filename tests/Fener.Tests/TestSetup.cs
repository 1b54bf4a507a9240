/*
 * Runs before any test: points the user's application data at a temporary folder, and gives
 * Paths.NativeDir the Windows names that EspeakNative loads, as links to Debian's libespeak-ng.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Fener.Core;

namespace Fener.Tests;

internal static class TestSetup
{
    /// <summary>Debian's multiarch folder for this machine: x86_64-linux-gnu or aarch64-linux-gnu.</summary>
    private static readonly string DebianLib = RuntimeInformation.ProcessArchitecture == Architecture.Arm64
        ? "/usr/lib/aarch64-linux-gnu" : "/usr/lib/x86_64-linux-gnu";

    [ModuleInitializer]
    internal static void Init()
    {
        var home = Directory.CreateTempSubdirectory("fener-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Directory.CreateDirectory(Paths.NativeDir);
        Link("espeak-ng.dll", Path.Combine(DebianLib, "libespeak-ng.so.1"));
        Link("espeak-ng-data", Path.Combine(DebianLib, "espeak-ng-data"));
    }

    private static void Link(string name, string target)
    {
        var path = Path.Combine(Paths.NativeDir, name);
        if (!File.Exists(path) && !Directory.Exists(path)) File.CreateSymbolicLink(path, target);
    }

    /// <summary>A settings file of its own for each test.</summary>
    internal static string SettingsFile() =>
        Path.Combine(Directory.CreateTempSubdirectory("fener-settings-").FullName, "settings.json");
}
