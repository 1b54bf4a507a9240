/*
 * Holds fixed lists of value and label pairs with Turkish labels, which the settings screens bind
 * to. Option overrides ToString to return its label, so a ComboBox without an item template shows
 * the label while the selected item still carries the typed value. Each list is built once, when
 * the class is first used, and is exposed read-only. Its order is the order in which the items
 * appear.
 */
using Fener.Core;

namespace Fener.UI;

/// <summary>Value with a label, for ComboBox.</summary>
public sealed record Option<T>(T Value, string Label)
{
    public override string ToString() => Label;
}

/// <summary>Static option lists used by the settings bindings.</summary>
public static class Options
{
    public static IReadOnlyList<Option<FenerKeyMode>> FenerKeys { get; } =
    [
        new(FenerKeyMode.Both, "Insert ve Caps Lock"),
        new(FenerKeyMode.Insert, "Yalnızca Insert"),
        new(FenerKeyMode.CapsLock, "Yalnızca Caps Lock")
    ];

    public static IReadOnlyList<Option<ThemeMode>> Themes { get; } =
    [
        new(ThemeMode.System, "Windows ile aynı"),
        new(ThemeMode.Dark, "Koyu"),
        new(ThemeMode.Light, "Açık"),
        new(ThemeMode.HighContrast, "Yüksek karşıtlık")
    ];

    /// <summary>
    /// Values are whole percentages, with the percent sign placed before the number in the label,
    /// so 125 is shown as %125.
    /// </summary>
    public static IReadOnlyList<Option<int>> Scales { get; } =
    [
        new(100, "%100"),
        new(125, "%125"),
        new(150, "%150"),
        new(175, "%175"),
        new(200, "%200")
    ];

    public static IReadOnlyList<Option<Verbosity>> Verbosities { get; } =
    [
        new(Verbosity.Beginner, "Başlangıç — kullanım ipuçlarıyla"),
        new(Verbosity.Intermediate, "Orta"),
        new(Verbosity.Advanced, "İleri — en kısa")
    ];

    public static IReadOnlyList<Option<SpeechEngineKind>> Engines { get; } =
    [
        new(SpeechEngineKind.Piper, "Piper — doğal nöral Türkçe"),
        new(SpeechEngineKind.OneCore, "Windows — hazır sesler"),
        new(SpeechEngineKind.Espeak, "eSpeak NG — en hızlı")
    ];

    /// <summary>
    /// Off here is the same mode that the tray icon's speech item switches to and away from.
    /// </summary>
    public static IReadOnlyList<Option<SpeechMode>> SpeechModes { get; } =
    [
        new(SpeechMode.Talk, "Konuş"),
        new(SpeechMode.Beeps, "Yalnızca bip"),
        new(SpeechMode.Off, "Sessiz")
    ];

    public static IReadOnlyList<Option<CapitalMode>> Capitals { get; } =
    [
        new(CapitalMode.Word, "\"Büyük\" de"),
        new(CapitalMode.Pitch, "Ses tonunu yükselt"),
        new(CapitalMode.Beep, "Bip çal"),
        new(CapitalMode.None, "Belirtme")
    ];

    /// <summary>
    /// Both is listed after the two single choices it combines, and None comes last.
    /// </summary>
    public static IReadOnlyList<Option<TypingEcho>> Echoes { get; } =
    [
        new(TypingEcho.Characters, "Karakterler"),
        new(TypingEcho.Words, "Kelimeler"),
        new(TypingEcho.Both, "Karakter ve kelimeler"),
        new(TypingEcho.None, "Hiçbiri")
    ];

    public static IReadOnlyList<Option<PunctuationLevel>> Punctuations { get; } =
    [
        new(PunctuationLevel.None, "Hiç"),
        new(PunctuationLevel.Some, "Bazıları — @ # / gibi"),
        new(PunctuationLevel.Most, "Çoğu — nokta, virgül dahil"),
        new(PunctuationLevel.All, "Tümü")
    ];
}
