/*
 * Holds the enums that the settings, the speech manager and the settings screens share. Options
 * lists the user-facing Turkish labels; the member order of PunctuationLevel matters because
 * TurkishText compares levels with < and >=.
 */
namespace Fener.Core;

public enum ThemeMode { System, Dark, Light, HighContrast }

/// <summary>Fener değiştirici tuşu olarak hangi tuşların sayılacağı.</summary>
public enum FenerKeyMode { Both, Insert, CapsLock }

public enum Verbosity { Beginner, Intermediate, Advanced }

public enum SpeechEngineKind { Piper, OneCore, Espeak }

/// <summary>Talk konuşur, Beeps yalnızca bip çalar, Off susar (metin yine de görüntüleyiciye gider).</summary>
public enum SpeechMode { Talk, Beeps, Off }

public enum CapitalMode { Word, Pitch, Beep, None }

public enum TypingEcho { Characters, Words, Both, None }

/// <summary>Ordered from least to most punctuation spoken.</summary>
public enum PunctuationLevel { None, Some, Most, All }

/// <summary>Kısa bildirim sesleri.</summary>
public enum Earcon { Startup, Shutdown, Error, ModeOn, ModeOff, Focus, Boundary, Capital }
