/*
 * The command table and key dispatch as FenerHost joins them: every registered gesture finds its
 * command, overrides from the settings file move it, keyboard help and the capture dialog keep
 * commands from running, window commands raise the host's requests, and a reading command reaches
 * speech through the accessibility service.
 */
using Fener.Core;
using Fener.Input;
using Xunit;

namespace Fener.Tests;

public class HostTests
{
    /// <summary>
    /// The null-forgiving Value throws if Parse returns null, so a mistyped gesture fails the test
    /// instead of looking up nothing.
    /// </summary>
    private static Gesture G(string text) => Gesture.Parse(text)!.Value;

    [Fact]
    public void EveryRegisteredGestureFindsItsCommand()
    {
        using var host = new FenerHost(new SettingsStore(TestSetup.SettingsFile()));
        Assert.True(host.Commands.All.Count >= 14);
        foreach (var c in host.Commands.All)
        {
            // c.Id is the failure message, so the assertion names the command whose default
            // gesture does not lead back to it.
            Assert.True(host.Commands.TryFind(G(c.DefaultGesture), out var found), c.Id);
            Assert.Same(c, found);
        }
        Assert.Equal("say_title", host.Commands.CommandFor(G("Fener+T"))?.Id);
        // Ctrl+C has no command, so HandleGesture returns false and the key is left for the
        // application.
        Assert.False(host.Keyboard.HandleGesture(G("Ctrl+C")));
    }

    [Fact]
    public void OverrideInSavedSettingsMovesTheCommand()
    {
        var file = TestSetup.SettingsFile();
        var store = new SettingsStore(file);
        // Fener+T moves to a new gesture, and the empty string leaves quit with no gesture at all.
        store.Settings.GestureOverrides["say_title"] = "Fener+Ctrl+T";
        store.Settings.GestureOverrides["quit"] = "";
        store.Settings.NotifyGesturesChanged();

        // A new store reads the same file, so these overrides must already be saved there when the
        // host builds its table.
        using var host = new FenerHost(new SettingsStore(file));
        Assert.Equal("say_title", host.Commands.CommandFor(G("Fener+Ctrl+T"))?.Id);
        // After the move, the old default no longer finds say_title.
        Assert.Null(host.Commands.CommandFor(G("Fener+T")));
        Assert.Null(host.Commands.CommandFor(G("Fener+Q")));
    }

    [Fact]
    public void KeyboardHelpSpeaksKeysInsteadOfRunningThem()
    {
        using var host = new FenerHost(new SettingsStore(TestSetup.SettingsFile()));
        var spoken = new List<string>();
        host.Speech.Spoken += spoken.Add;

        // Fener+1 turns keyboard help on; from then on gestures are taken (true) and described
        // rather than run.
        Assert.True(host.Keyboard.HandleGesture(G("Fener+1")));
        Assert.True(host.Keyboard.HelpMode);
        Assert.True(host.Keyboard.HandleGesture(G("Fener+S")));
        Assert.True(host.Keyboard.HandleGesture(G("A")));
        // Speech is still on, which shows Fener+S was only spoken as "gesture: command name" and
        // did not run.
        Assert.Equal(SpeechMode.Talk, host.Settings.SpeechMode);
        Assert.Contains("Fener artı S: Konuşmayı aç veya kapat", spoken);
        // A gesture with no command is spoken as its own name.
        Assert.Contains("A", spoken);

        // Fener+1 is still acted on in help mode, so pressing it again turns help off.
        host.Keyboard.HandleGesture(G("Fener+1"));
        Assert.False(host.Keyboard.HelpMode);
        Assert.True(host.Keyboard.HandleGesture(G("Fener+S")));
        // With help off, the same Fener+S now runs and turns speech off.
        Assert.Equal(SpeechMode.Off, host.Settings.SpeechMode);
    }

    [Fact]
    public void CaptureHandlerTakesEveryGesture()
    {
        using var host = new FenerHost(new SettingsStore(TestSetup.SettingsFile()));
        var captured = new List<Gesture>();
        // While a capture handler is set, every gesture goes to it and HandleGesture returns true,
        // Escape included.
        host.Keyboard.CaptureHandler = captured.Add;

        Assert.True(host.Keyboard.HandleGesture(G("Fener+S")));
        Assert.True(host.Keyboard.HandleGesture(G("Escape")));
        Assert.Equal([G("Fener+S"), G("Escape")], captured);
        // Speech stays on, so the captured Fener+S ran no command.
        Assert.Equal(SpeechMode.Talk, host.Settings.SpeechMode);
    }

    [Fact]
    public void WindowCommandsRaiseTheHostRequests()
    {
        using var host = new FenerHost(new SettingsStore(TestSetup.SettingsFile()));
        var requests = new List<string>();
        host.ShowControlCenterRequested += page => requests.Add("center:" + page);
        host.ShowSpeechViewerRequested += () => requests.Add("viewer");
        host.QuitRequested += () => requests.Add("quit");

        foreach (var g in new[] { "Fener+H", "Fener+N", "Fener+V", "Fener+Q" })
            host.Keyboard.HandleGesture(G(g));
        // Fener+H asks for the control center on its keyboard page and Fener+N asks with an empty
        // page name. V then Q give the viewer and quit requests, in the order pressed.
        Assert.Equal(["center:keyboard", "center:", "viewer", "quit"], requests);
    }

    [Fact]
    public void SayFocusSpeaksThroughTheAccessibilityService()
    {
        using var host = new FenerHost(new SettingsStore(TestSetup.SettingsFile()));
        // Speech arrives asynchronously, so the first spoken text completes this task;
        // TrySetResult ignores any later text.
        var said = new TaskCompletionSource<string>();
        host.Speech.Spoken += t => said.TrySetResult(t);

        host.Keyboard.HandleGesture(G("Fener+Tab"));
        // UI Automation does not exist here, so there is no focused element to describe.
        Assert.True(said.Task.Wait(5000));
        // With no focused element, the command speaks its fallback text.
        Assert.Equal("odak bulunamadı", said.Task.Result);
    }
}
