/*
 * A key that the keyboard hook passed on to the application: its KeyNames name, the modifiers held
 * and the character it typed, if any.
 */
namespace Fener.Input;

public sealed record KeyEvent(string KeyName, Mods Mods, char? Char);
