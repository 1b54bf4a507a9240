/*
 * Defines a cheat-sheet row: a list of key names with their text.
 */
using System.Collections.Generic;

namespace Fener.UI;

public sealed record CheatRow(IReadOnlyList<string> Keys, string Text);
