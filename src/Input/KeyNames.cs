/*
 * Maps Windows virtual-key codes to fixed English key names, which are the Key strings stored in
 * gestures, and turns those names into Turkish screen labels and spoken words. Display checks
 * exact names before the prefix rules, so "NumPadPlus" becomes "Num +" while "NumPad7" becomes
 * "Num 7" and "Oem1" becomes "Özel 1"; Spoken renames a few keys and otherwise uses Display.
 */
using System;
using System.Collections.Generic;

namespace Fener.Input;

/// <summary>VirtualKey → kalıcı tuş adı (US-QWERTY sanal tuş kodundan — tuş düzen-bağımsız).</summary>
public static class KeyNames
{
    private static Dictionary<int, string> Build()
    {
        var d = new Dictionary<int, string>
        {
            [0x08] = "Backspace", [0x09] = "Tab", [0x0D] = "Enter", [0x1B] = "Escape", [0x20] = "Space",
            [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End", [0x24] = "Home",
            [0x25] = "Left", [0x26] = "Up", [0x27] = "Right", [0x28] = "Down",
            [0x2C] = "PrintScreen", [0x2D] = "Insert", [0x2E] = "Delete", [0x5D] = "Apps",
            [0x14] = "CapsLock", [0x90] = "NumLock", [0x91] = "ScrollLock", [0x13] = "Pause",
            [0x60] = "NumPad0", [0x61] = "NumPad1", [0x62] = "NumPad2", [0x63] = "NumPad3", [0x64] = "NumPad4",
            [0x65] = "NumPad5", [0x66] = "NumPad6", [0x67] = "NumPad7", [0x68] = "NumPad8", [0x69] = "NumPad9",
            [0x6A] = "NumPadMultiply", [0x6B] = "NumPadPlus", [0x6D] = "NumPadMinus", [0x6E] = "NumPadDecimal", [0x6F] = "NumPadDivide",
            [0xBA] = "Oem1", [0xBB] = "OemPlus", [0xBC] = "OemComma", [0xBD] = "OemMinus", [0xBE] = "OemPeriod",
            [0xBF] = "Oem2", [0xC0] = "Oem3", [0xDB] = "Oem4", [0xDC] = "Oem5", [0xDD] = "Oem6", [0xDE] = "Oem7", [0xE2] = "Oem102",
        };
        // Letters and digits use their own character codes: i = 2 gives 0x43, "C"; F keys start at
        // 0x70, so i = 11 gives 0x7B, "F12".
        for (var i = 0; i < 26; i++) d[0x41 + i] = ((char)(0x41 + i)).ToString();   // A-Z
        for (var i = 0; i < 10; i++) d[0x30 + i] = i.ToString();                    // 0-9
        for (var i = 0; i < 24; i++) d[0x70 + i] = "F" + (i + 1);                   // F1-F24
        return d;
    }

    /// <summary>
    /// Built once, when the class is first used.
    /// </summary>
    private static readonly Dictionary<int, string> VkToName = Build();

    /// <summary>
    /// Returns null for codes missing from the table, which includes every code IsModifierVk
    /// accepts.
    /// </summary>
    public static string? FromVk(int vk) => VkToName.TryGetValue(vk, out var n) ? n : null;

    public static bool IsModifierVk(int vk) => vk is 0x10 or 0x11 or 0x12 or 0x5B or 0x5C or (>= 0xA0 and <= 0xA5);

    /// <summary>Ekranda gösterilen etiket (Türkçe).</summary>
    public static string Display(string key) => key switch
    {
        "Up" => "Yukarı Ok", "Down" => "Aşağı Ok", "Left" => "Sol Ok", "Right" => "Sağ Ok",
        "PageUp" => "Page Up", "PageDown" => "Page Down", "Space" => "Boşluk", "Escape" => "Esc",
        "Apps" => "Uygulama", "PrintScreen" => "Print Screen",
        "NumPadPlus" => "Num +", "NumPadMinus" => "Num -", "NumPadMultiply" => "Num *", "NumPadDivide" => "Num /", "NumPadDecimal" => "Num Delete",
        _ when key.StartsWith("NumPad") => "Num " + key[6..],
        _ when key.StartsWith("Oem") => "Özel " + key[3..],
        _ => key
    };

    /// <summary>Seslendirme için Türkçe tuş adı.</summary>
    public static string Spoken(string key) => key switch
    {
        "Up" => "yukarı ok", "Down" => "aşağı ok", "Left" => "sol ok", "Right" => "sağ ok",
        "Space" => "boşluk", "Enter" => "enter", "Escape" => "escape", "Backspace" => "geri silme",
        "Delete" => "delete", "Tab" => "tab",
        _ => Display(key)
    };
}
