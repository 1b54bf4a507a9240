/*
 * Represents a key combination as modifier flags plus a key name, converting to and from the
 * canonical text stored in settings and producing on-screen and spoken forms. Record equality on
 * Mods and Key, with Key compared case-sensitively, lets a Gesture act as a dictionary key in
 * CommandRegistry.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Fener.Input;

[Flags]
public enum Mods
{
    /// <summary>
    /// Powers of two, so modifiers combine with |.
    /// </summary>
    None  = 0,
    Fener = 1,
    Ctrl  = 2,
    Shift = 4,
    Alt   = 8,
    /// <summary>Set on key events while the mouse is moving; not part of any gesture.</summary>
    MouseMove = 16,
}

/// <summary>Bir tuş kombinasyonu. Ayarlar/UI için canonical form: "Fener+Ctrl+F".</summary>
public readonly record struct Gesture(Mods Mods, string Key)
{
    public override string ToString()
    {
        // Modifiers are always written in Fener, Ctrl, Shift, Alt order, so "Shift+Fener+F" parses
        // and prints as "Fener+Shift+F".
        var sb = new StringBuilder();
        if (Mods.HasFlag(Mods.Fener))  sb.Append("Fener+");
        if (Mods.HasFlag(Mods.Ctrl))   sb.Append("Ctrl+");
        if (Mods.HasFlag(Mods.Shift))  sb.Append("Shift+");
        if (Mods.HasFlag(Mods.Alt))    sb.Append("Alt+");
        sb.Append(Key);
        return sb.ToString();
    }

    /// <summary>Metin biçimini ayrıştırır. Geçersizse null.</summary>
    public static Gesture? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Text made only of '+' signs leaves no parts.
        if (parts.Length == 0) return null;
        var mods = Mods.None;
        // All parts but the last are modifiers, matched case-sensitively; unknown ones add
        // nothing, so "ctrl+T" parses as key "T" with no modifiers.
        foreach (var p in parts[..^1])
            mods |= p switch { "Fener" => Mods.Fener, "Ctrl" => Mods.Ctrl, "Shift" => Mods.Shift, "Alt" => Mods.Alt, _ => Mods.None };
        return new Gesture(mods, parts[^1]);
    }

    /// <summary>Komut ekranında rozet olarak gösterilen parçalar: ["Fener", "Ctrl", "F"].</summary>
    public IReadOnlyList<string> DisplayParts()
    {
        var parts = new List<string>();
        if (Mods.HasFlag(Mods.Fener))  parts.Add("Fener");
        if (Mods.HasFlag(Mods.Ctrl))   parts.Add("Ctrl");
        if (Mods.HasFlag(Mods.Shift))  parts.Add("Shift");
        if (Mods.HasFlag(Mods.Alt))    parts.Add("Alt");
        // The key goes through KeyNames.Display, so Spoken also reads screen labels, e.g. "Fener
        // artı Yukarı Ok".
        parts.Add(KeyNames.Display(Key));
        return parts;
    }

    /// <summary>Seslendirme için: "Ctrl artı Shift artı F".</summary>
    public string Spoken() => string.Join(" artı ", DisplayParts());
}
