/*
 * Folders the program uses. NativeDir and BundledVoicesDir lie beside the executable and ship
 * with it; VoicesDir and LogsDir lie under the user's application data folder and are created the
 * first time they are asked for.
 */
namespace Fener.Core;

public static class Paths
{
    /// <summary>%AppData%\Fener</summary>
    public static string AppDataDir => Created(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fener"));

    /// <summary>espeak-ng.dll and its espeak-ng-data folder.</summary>
    public static string NativeDir => Path.Combine(AppContext.BaseDirectory, "native");

    public static string BundledVoicesDir => Path.Combine(AppContext.BaseDirectory, "voices");

    /// <summary>İndirilen Piper sesleri.</summary>
    public static string VoicesDir => Created(Path.Combine(AppDataDir, "voices"));

    public static string LogsDir => Created(Path.Combine(AppDataDir, "logs"));

    private static string Created(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
