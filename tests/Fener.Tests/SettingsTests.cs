/*
 * The settings store: what is saved comes back, and a missing or broken file gives the defaults.
 */
using Fener.Core;
using Xunit;

namespace Fener.Tests;

public class SettingsTests
{
    [Fact]
    public void ChangedSettingsSurviveReload()
    {
        var file = TestSetup.SettingsFile();
        // Settings are set with no save call, yet a new store reads them back, so changes reach
        // the file as they are made.
        var store = new SettingsStore(file);
        store.Settings.Engine = SpeechEngineKind.OneCore;
        store.Settings.Rate = 73;
        store.Settings.ShowWelcome = false;

        var again = new SettingsStore(file).Settings;
        Assert.Equal(SpeechEngineKind.OneCore, again.Engine);
        Assert.Equal(73, again.Rate);
        Assert.False(again.ShowWelcome);
    }

    /// <summary>
    /// No file at all, a cut-off JSON document, and an unknown engine name each give the full
    /// defaults rather than partly read settings.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("{ \"Rate\": ")]
    [InlineData("{ \"Engine\": \"Loudspeaker\" }")]
    public void MissingOrBrokenFileGivesDefaults(string? content)
    {
        var file = TestSetup.SettingsFile();
        if (content != null) File.WriteAllText(file, content);

        var s = new SettingsStore(file).Settings;
        Assert.True(s.ShowWelcome);
        // The defaults are eSpeak, rate 50, the welcome shown and no gesture overrides.
        Assert.Equal(SpeechEngineKind.Espeak, s.Engine);
        Assert.Equal(50, s.Rate);
        Assert.Empty(s.GestureOverrides);
    }
}
