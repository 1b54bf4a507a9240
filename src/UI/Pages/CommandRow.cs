/*
 * Wraps a Command for list display. It passes through the title and category and adds gesture
 * text, keycaps and a spoken form.
 */
using Fener.Input;
namespace Fener.UI.Pages;

/// <summary>A command on the Commands page, shaped for the list template.</summary>
public sealed class CommandRow : Core.Observable
{
    public required Command Command { get; init; }
    public string Title => Command.Title;
    public string Category => Command.Category;
    public string GestureText { get; set; } = "";

    private IReadOnlyList<string> _keycaps = new List<string>();
    public IReadOnlyList<string> Keycaps { get => _keycaps; set => Set(ref _keycaps, value); }

    private string _spoken = "";
    public string Spoken { get => _spoken; set => Set(ref _spoken, value); }

    /// <summary>
    /// Returns the spoken form, so anything that turns a row into plain text gets that string.
    /// </summary>
    public override string ToString() => Spoken;
}
