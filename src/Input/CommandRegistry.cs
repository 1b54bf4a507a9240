/*
 * Holds registered commands and maps gestures to them. A command's effective gesture is its
 * GestureOverrides entry, else its default; an empty override leaves it unbound because
 * Gesture.Parse returns null. Assign, ResetToDefault and ResetAll edit the overrides, notify the
 * settings and call Rebuild, which swaps in a new lookup map and raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fener.Core;

namespace Fener.Input;

/// <summary>
/// Id is the key used in GestureOverrides.
/// </summary>
public sealed class Command
{
    public required string Id { get; init; }
    public required string Title { get; init; }          // Okunma adı (Türkçe)
    public required string Category { get; init; }
    public required string DefaultGesture { get; init; } // Örn: "Fener+T"
    public required Action Execute { get; init; }
}

/// <summary>Komutlar + kısayollar.</summary>
public sealed class CommandRegistry
{
    private readonly List<Command> _commands = [];
    /// <summary>
    /// Replaced whole by Rebuild, never edited in place; volatile makes lookups on other threads
    /// read the newest map.
    /// </summary>
    private volatile Dictionary<Gesture, Command> _byGesture = new();
    private readonly FenerSettings _settings;

    public CommandRegistry(FenerSettings settings) => _settings = settings;

    public IReadOnlyList<Command> All => _commands;

    /// <summary>
    /// Does not call Rebuild, so a new command is not found by gesture until Rebuild runs.
    /// </summary>
    public void Register(string id, string title, string category, string gesture, Action execute)
        => _commands.Add(new Command { Id = id, Title = title, Category = category, DefaultGesture = gesture, Execute = execute });

    /// <summary>Etkin jestleri (varsayılan + özelleştirilmiş) hesaplar.</summary>
    public void Rebuild()
    {
        var map = new Dictionary<Gesture, Command>();
        foreach (var c in _commands)
            if (Gesture.Parse(GestureFor(c)) is { } g) map[g] = c;
        _byGesture = map;                 // swap; okuyanlar eski sözlükle devam eder
        Changed?.Invoke();
    }

    public string GestureFor(Command c)
        => _settings.GestureOverrides.TryGetValue(c.Id, out var g) ? g : c.DefaultGesture;

    public bool TryFind(Gesture g, out Command cmd) => _byGesture.TryGetValue(g, out cmd!);

    public Command? Find(string id) => _commands.FirstOrDefault(c => c.Id == id);

    /// <summary>Tuşu önceden kullanan komutu döndürür (çakışma yoksa null).</summary>
    public Command? Assign(Command c, Gesture g)
    {
        // Çakışma: eski sahibin tuşu boşaltılır ("")
        Command? conflict = null;
        // Judged against the current map; the previous owner gets an empty override, so it is
        // unbound instead of falling back to its default.
        if (_byGesture.TryGetValue(g, out var owner) && owner.Id != c.Id)
        {
            _settings.GestureOverrides[owner.Id] = "";
            conflict = owner;
        }
        // Varsayılana dönüldüyse override gereksiz
        if (g.ToString() == c.DefaultGesture)
            _settings.GestureOverrides.Remove(c.Id);
        else
            _settings.GestureOverrides[c.Id] = g.ToString();
        _settings.NotifyGesturesChanged();
        Rebuild();
        return conflict;
    }

    public void ResetToDefault(Command c)
    {
        // Example: if A's default is "Fener+T" and B was reassigned to "Fener+T", resetting A
        // unbinds B. Gestures are compared as strings, and ToList fixes the affected commands
        // before any override is written.
        _settings.GestureOverrides.Remove(c.Id);
        // Bu komutun varsayılan tuşunu kullanan diğer komutların tuşu boşaltılır
        foreach (var o in _commands.Where(o => o.Id != c.Id && GestureFor(o) == c.DefaultGesture).ToList())
            _settings.GestureOverrides[o.Id] = "";
        _settings.NotifyGesturesChanged();
        Rebuild();
    }

    public void ResetAll()
    {
        // Defaults that coincide stay as they are; Rebuild keeps the later command for such a
        // gesture.
        _settings.GestureOverrides.Clear();
        _settings.NotifyGesturesChanged();
        Rebuild();
    }

    public Command? CommandFor(Gesture g) => _byGesture.TryGetValue(g, out var c) ? c : null;

    public event Action? Changed;   // tuş haritası değiştiğinde
}
