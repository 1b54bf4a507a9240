/*
 * The rules the jobs rest on: gesture text, shortcut reassignment and Turkish text for speech.
 */
using Fener.Core;
using Fener.Input;
using Fener.Speech;
using Xunit;

namespace Fener.Tests;

public class RuleTests
{
    /// <summary>
    /// The canonical text puts Fener before Shift and drops spaces. A lower-case "ctrl" is not
    /// kept, so "ctrl+T" comes out as plain T.
    /// </summary>
    [Theory]
    [InlineData("Shift+Fener+F", "Fener+Shift+F")]
    [InlineData(" Ctrl + Alt + Down ", "Ctrl+Alt+Down")]
    [InlineData("ctrl+T", "T")]
    public void GestureTextIsCanonical(string text, string canonical)
        => Assert.Equal(canonical, Gesture.Parse(text)!.Value.ToString());

    /// <summary>
    /// Empty text and text of only separators yield no gesture rather than an empty one.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("+++")]
    public void NonGestureTextParsesToNull(string text) => Assert.Null(Gesture.Parse(text));

    [Fact]
    public void GestureIsSpokenInTurkish()
        => Assert.Equal("Fener artı Shift artı Aşağı Ok", Gesture.Parse("Fener+Shift+Down")!.Value.Spoken());

    /// <summary>
    /// Two commands on Fener+A and Fener+B; Rebuild runs after registering, before the tests look
    /// anything up.
    /// </summary>
    private static (CommandRegistry, FenerSettings) Registry()
    {
        var settings = new FenerSettings();
        var reg = new CommandRegistry(settings);
        reg.Register("a", "A", "K", "Fener+A", () => { });
        reg.Register("b", "B", "K", "Fener+B", () => { });
        reg.Rebuild();
        return (reg, settings);
    }

    [Fact]
    public void AssigningATakenGestureUnbindsItsOwner()
    {
        var (reg, settings) = Registry();
        // Assign returns the command that lost the gesture and records an empty override for it,
        // so a stays unbound. b's old Fener+B is left free.
        var conflict = reg.Assign(reg.Find("b")!, Gesture.Parse("Fener+A")!.Value);

        Assert.Equal("a", conflict?.Id);
        Assert.Equal("", settings.GestureOverrides["a"]);
        Assert.Equal("b", reg.CommandFor(Gesture.Parse("Fener+A")!.Value)?.Id);
        Assert.Null(reg.CommandFor(Gesture.Parse("Fener+B")!.Value));
    }

    [Fact]
    public void ResettingACommandTakesBackItsDefault()
    {
        var (reg, settings) = Registry();
        reg.Assign(reg.Find("b")!, Gesture.Parse("Fener+A")!.Value);
        // Resetting a takes Fener+A back, and b, which held it, is left with an empty override
        // instead of getting Fener+B back.
        reg.ResetToDefault(reg.Find("a")!);

        Assert.Equal("a", reg.CommandFor(Gesture.Parse("Fener+A")!.Value)?.Id);
        Assert.Equal("", settings.GestureOverrides["b"]);
        // ResetAll clears every override, so each command returns to its default gesture.
        reg.ResetAll();
        Assert.Empty(settings.GestureOverrides);
        Assert.Equal("b", reg.CommandFor(Gesture.Parse("Fener+B")!.Value)?.Id);
    }

    /// <summary>
    /// None keeps the marks but still says % as "yüzde". Most names the comma but not "!". All
    /// names both and leaves the colon inside 10:30 alone. Each name goes before its mark, which is
    /// kept.
    /// </summary>
    [Theory]
    [InlineData(PunctuationLevel.None, "Merhaba, dünya! %50", "Merhaba, dünya! yüzde 50")]
    [InlineData(PunctuationLevel.Most, "Merhaba, dünya!", "Merhaba virgül , dünya!")]
    [InlineData(PunctuationLevel.All, "Saat 10:30, tamam!", "Saat 10:30 virgül , tamam ünlem !")]
    public void PunctuationIsNamedByLevel(PunctuationLevel level, string text, string spoken)
        => Assert.Equal(spoken, TurkishText.Normalize(text, level));

    /// <summary>
    /// The colon in 12:45 does not split a sentence, and a last piece with no ending mark is paired
    /// with '\0'.
    /// </summary>
    [Fact]
    public void SentencesSplitOutsideNumbers()
        => Assert.Equal([("Saat 12:45", '.'), ("Tamam", '!'), ("son", '\0')],
            TurkishText.SplitSentences("Saat 12:45. Tamam! son").ToList());

    [Fact]
    public void TurkishLettersAreNamedWithCapitals()
    {
        // CharName returns the spoken name and reports through capital whether the letter was
        // upper case.
        Assert.Equal("yumuşak ge", TurkishText.CharName('Ğ', out var capital));
        Assert.True(capital);
        // Turkish casing turns dotted i into İ rather than I.
        Assert.Equal("İSTANBUL", TurkishText.ToUpperTr("istanbul"));
    }
}
