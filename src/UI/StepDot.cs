using System.Windows.Media;

namespace Fener.UI;

/// <summary>One step row for the progress list.</summary>
public sealed record StepDot(string Number, string Title, Brush Fill, Brush Stroke, Brush NumberBrush, Brush TitleBrush);
