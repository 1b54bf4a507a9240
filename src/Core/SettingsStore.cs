/*
 * Loads the settings from a JSON file in the user's application data folder and writes them back
 * whenever a property changes and on SaveNow. A missing or unreadable file gives the defaults and
 * a warning in the log; a failed save is logged and does not stop the program.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fener.Core;

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly object _gate = new();
    private readonly string _file;

    public FenerSettings Settings { get; }

    public SettingsStore(string? file = null)
    {
        _file = file ?? Path.Combine(Paths.AppDataDir, "settings.json");
        Settings = Load(_file);
        Settings.PropertyChanged += (_, _) => SaveNow();
    }

    private static FenerSettings Load(string file)
    {
        try
        {
            if (!File.Exists(file))
            {
                Log.Warn("Ayar dosyası yok, varsayılanlar kullanılıyor: " + file);
                return new FenerSettings();
            }
            return JsonSerializer.Deserialize<FenerSettings>(File.ReadAllText(file), Json) ?? new FenerSettings();
        }
        catch (Exception ex)
        {
            Log.Warn($"Ayar dosyası okunamadı, varsayılanlar kullanılıyor: {ex.Message}");
            return new FenerSettings();
        }
    }

    public void SaveNow()
    {
        try
        {
            lock (_gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // Written to a side file first, so a crash mid-write leaves the old settings intact.
                var tmp = _file + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(Settings, Json));
                File.Move(tmp, _file, true);
            }
        }
        catch (Exception ex) { Log.Error("Ayarlar kaydedilemedi", ex); }
    }
}
