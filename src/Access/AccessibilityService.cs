/*
 * Runs a UI Automation session on its own background MTA thread and turns focus changes, app
 * notifications and keys passed to the application into Turkish speech. Public methods, key events
 * and the focus handler do not call UI Automation directly; they enqueue closures with Post, and
 * the thread runs them one at a time in arrival order. Key handling schedules short delayed reads
 * so the target control can update before its text is read. After each caret read, the line, caret
 * offset and selection are cached, so Backspace can name the text as it stood before the key. The
 * notification handler speaks directly, and the read-all loop runs as a separate task. Dispose
 * cancels reading and ends the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Interop.UIAutomationClient;
using Fener.Core;
using Fener.Input;
using Fener.Speech;

namespace Fener.Access;

/// <summary>
/// UI Automation tabanlı erişilebilirlik motoru. Kendi MTA iş parçacığında çalışır;
/// diğer iş parçacıkları işi kuyruğa koyar.
/// Odak okuma, metin imleci takibi, yazım yankısı ve uygulama bildirimlerini seslendirir.
/// </summary>
public sealed class AccessibilityService : IDisposable
{
    private readonly FenerSettings _settings;
    private readonly SpeechManager _speech;
    private readonly ElementDescriber _describer;
    private readonly Thread _thread;
    /// <summary>
    /// Work for the UIA thread, run in arrival order; once Dispose completes adding, Post drops new
    /// work and the thread exits after draining what is left.
    /// </summary>
    private readonly BlockingCollection<Action> _queue = new();

    private IUIAutomation? _uia;
    private FocusHandler? _focusHandler;
    private NotificationHandler? _notificationHandler;
    /// <summary>
    /// Last announced focus and the tick it was spoken at; a repeat of the same element within 250
    /// ms is dropped.
    /// </summary>
    private IUIAutomationElement? _lastFocus;
    private long _lastFocusTick;
    /// <summary>
    /// Window title waiting to be spoken, with the tick it was set; whichever comes first, OnFocus
    /// or the delayed check in NotifyForeground, speaks it and clears it.
    /// </summary>
    private string? _pendingTitle;
    private long _pendingTitleTick;
    /// <summary>
    /// Cancels the running read-all loop when a new one starts or on Dispose.
    /// </summary>
    private CancellationTokenSource? _sayAllCts;

    // ---- metin imleci takibi (silinen metni anons etmek için) ----
    private string _caretLine = "";
    private int _caretOffset = -1;          // imlecin satır İÇİ karakter ofseti
    /// <summary>
    /// Selection text from the last caret read; SpeakSelectionDelta diffs against it, and a focus
    /// change resets it.
    /// </summary>
    private string _lastSelection = "";
    /// <summary>
    /// Letters and digits typed since the last separator, spoken as a word when a separator
    /// arrives.
    /// </summary>
    private readonly StringBuilder _typedWord = new();

    // ============================ başlatma ============================
    public AccessibilityService(FenerSettings settings, SpeechManager speech)
    {
        _settings = settings;
        _speech = speech;
        _describer = new ElementDescriber(settings);
        // Background, so the thread does not keep the process alive; the apartment state must be
        // set before Start. Outside Windows there are no apartments and the request is declined.
        _thread = new Thread(Run) { IsBackground = true, Name = "Fener.UIA" };
        _thread.TrySetApartmentState(ApartmentState.MTA);
        _thread.Start();
    }

    private void Run()
    {
        try
        {
            // The automation object is created on this thread; if creation fails, the queue still
            // runs and actions that check _uia for null do nothing.
            _uia = new CUIAutomation8();
            _focusHandler = new FocusHandler(this);
            // A null cache request means handlers receive elements without cached properties; each
            // property is fetched live later.
            _uia.AddFocusChangedEventHandler(null, _focusHandler);
            try
            {
                // Notification events need IUIAutomation5; if the interface is absent or
                // registration throws, focus tracking still works.
                if (_uia is IUIAutomation5 u5)
                {
                    _notificationHandler = new NotificationHandler(this);
                    u5.AddNotificationEventHandler(_uia.GetRootElement(), TreeScope.TreeScope_Subtree,
                        null, _notificationHandler);
                }
            }
            catch (Exception ex) { Log.Warn("Bildirim olayları kaydedilemedi: " + ex.Message); }
            Log.Info("UI Automation hazır");
        }
        catch (Exception ex) { Log.Error("UI Automation başlatılamadı", ex); }

        // Blocks until work arrives or adding is completed; an exception in one action is logged
        // so later actions still run.
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception ex) { Log.Warn("UIA işlemi başarısız: " + ex.Message); }
        }
    }

    private void Post(Action a)
    {
        if (!_queue.IsAddingCompleted) _queue.Add(a);
    }

    // ============================ etkinlikler ============================
    public void NotifyForeground(nint hwnd)
    {
        // The title is read on the caller's thread and carried into the queued closures.
        if (!_settings.AnnounceWindowTitle) return;
        string title = NativeMethods.WindowTitle(hwnd);
        if (string.IsNullOrWhiteSpace(title)) return;
        Post(() => { _pendingTitle = title; _pendingTitleTick = Environment.TickCount64; });
        // After 250 ms a second check speaks the title only if nothing consumed or replaced it.
        // Example: set at tick 1000, checked near 1250, the age is at least 240 and it is spoken;
        // if OnFocus used it first, _pendingTitle is null and nothing is said. If the same title
        // is posted again, the tick moves forward, the earlier check fails and only the later one
        // speaks.
        Task.Delay(250).ContinueWith(_ => Post(() =>
        {
            // Yalnızca gecikmenin ardından başka bir şey konuşulmadıysa ve başlık hâlâ güncelse duyur
            if (_pendingTitle == title && Environment.TickCount64 - _pendingTitleTick >= 240)
            {
                _pendingTitle = null;
                _speech.Speak(title, interrupt: true);
            }
        }));
    }

    private void OnFocus(IUIAutomationElement el)
    {
        if (_uia == null) return;
        long now = Environment.TickCount64;
        // Aynı öğe için kısa süre içinde yinelenen odak olayı yok sayılır
        if (_lastFocus != null && now - _lastFocusTick < 250)
        {
            try
            {
                // A non-zero comparison means the same element, so the repeated event is dropped;
                // if comparing throws, the event is handled normally.
                if (_uia.CompareElements(el, _lastFocus) != 0) return;
            }
            catch { }
        }

        // A missing control type becomes 0, which matches neither window nor pane.
        int type = ElementDescriber.Int(el, UIA_PropertyIds.UIA_ControlTypePropertyId) ?? 0;
        string ctlName = ElementDescriber.Str(el, UIA_PropertyIds.UIA_NamePropertyId) ?? "";
        // Adsız pencere/bölme odakları, bekleyen bir başlık yoksa duyurulmaz
        if ((type == UIA_ControlTypeIds.UIA_WindowControlTypeId || type == UIA_ControlTypeIds.UIA_PaneControlTypeId)
            && string.IsNullOrWhiteSpace(ctlName)
            && _pendingTitle == null)
            return;
        _lastFocus = el;
        _lastFocusTick = now;
        // Clearing the word buffer and the remembered selection stops typing echo and selection
        // diffs from carrying over into the new control.
        _typedWord.Clear();
        _lastSelection = "";

        string text = _describer.Describe(el);
        // Bekleyen pencere başlığı önce, ardından eleman bilgisi okunur
        if (_pendingTitle != null)
        {
            string title = _pendingTitle;
            _pendingTitle = null;
            // Skips the title when the description already starts with it, so it is not said
            // twice.
            if (!text.StartsWith(title, StringComparison.CurrentCulture))
                text = title + ". " + text;
        }
        _speech.Speak(text, interrupt: true);
        // Fills the caret cache right away, so Backspace works before any other key has refreshed
        // it.
        UpdateCaretCache(el);
    }

    /// <summary>Uygulamaya geçirilen tuş olayları — kısayol anonsları, yazım yankısı ve imleç takibi.</summary>
    public void OnKeyPassed(KeyEvent e)
    {
        Post(() => HandleKey(e));
    }

    private void HandleKey(KeyEvent e)
    {
        // MouseMove is removed so it does not change which of the shortcut and navigation cases
        // match.
        var mods = e.Mods & ~Mods.MouseMove;
        bool ctrl = mods.HasFlag(Mods.Ctrl), shift = mods.HasFlag(Mods.Shift), alt = mods.HasFlag(Mods.Alt);

        // ---- dünya anonsları (her uygulamada) ----
        if (ctrl && !alt)
        {
            switch (e.KeyName)
            {
                // Each shortcut is announced after the default delay. Copy and select all return,
                // so they skip typing echo and caret tracking; cut, paste, undo and redo change the
                // text, so they go on to caret tracking, which refreshes the cache for Backspace.
                // The Shift variants fall through.
                case "C" when !shift: Delayed(() => _speech.Speak("kopyalandı")); return;
                case "X" when !shift: Delayed(() => _speech.Speak("kesildi")); break;
                case "V" when !shift: Delayed(() => _speech.Speak("yapıştırıldı")); break;
                case "Z" when !shift: Delayed(() => _speech.Speak("geri alındı")); break;
                case "Y" when !shift: Delayed(() => _speech.Speak("yinelendi")); break;
                // The focus is checked after the delay, so "tümü seçildi" is spoken only when the
                // focused control is editable.
                case "A" when !shift: Delayed(() => { if (IsEditable(Focused())) _speech.Speak("tümü seçildi"); }); return;
            }
        }

        // ---- yazım yankısı ----
        if (e.Char is char ch && !ctrl && !alt)
            EchoTyped(ch);

        // ---- imleç / metin takibi (metin alanlarında) ----
        var el = Focused();
        // The element is read at key time and captured by the delayed closures, so they act on
        // that element even if focus moves in between.
        if (el == null || !IsEditable(el)) return;
        string key = e.KeyName;
        switch (key)
        {
            // The guard applies to every key in this case, and it must come before the plain
            // navigation cases; otherwise Shift+arrows would read a unit instead of the selection
            // change. Ctrl+Shift combinations also land here.
            case "Left" or "Right" or "Home" or "End" or "Up" or "Down" or "PageUp" or "PageDown" when shift && !alt:
                Delayed(() => SpeakSelectionDelta(el));
                break;
            case "Left" or "Right":
                // Ctrl yalnızca ok tuşlarda karakter/kelime atlama farkını belirler
                Delayed(() => SpeakUnit(el, ctrl ? TextUnit.TextUnit_Word : TextUnit.TextUnit_Character));
                break;
            case "Home" or "End":
                Delayed(() => SpeakUnit(el, ctrl ? TextUnit.TextUnit_Line : TextUnit.TextUnit_Character));
                break;
            case "Up" or "Down" or "PageUp" or "PageDown":
                // Ctrl changes only Up and Down, to paragraphs; Ctrl+PageUp and Ctrl+PageDown
                // still read a line.
                Delayed(() => SpeakUnit(el, ctrl && (key is "Up" or "Down") ? TextUnit.TextUnit_Paragraph : TextUnit.TextUnit_Line));
                break;
            case "Backspace":
                // Spoken at once from the cache of the last caret read, which still holds the text
                // before this key; the delayed refresh then rebuilds the cache.
                SpeakDeletedBeforeCaret(ctrl);
                Delayed(() => UpdateCaretCache(el));
                break;
            case "Delete":
                // After Delete, the character now at the caret is read.
                Delayed(() => SpeakUnit(el, TextUnit.TextUnit_Character));
                break;
            default:
                // Any other key, typing included, refreshes the cache so a later Backspace has
                // current text.
                Delayed(() => UpdateCaretCache(el));
                break;
        }
    }

    private void Delayed(Action a, int ms = 35)
    {
        // The timer fires on the thread pool and only enqueues, so the action still runs on the
        // UIA thread, after any work already queued.
        Task.Delay(ms).ContinueWith(_ => Post(a));
    }

    /// <summary>
    /// Example in Both mode, typing "ev ": 'e' and 'v' are spoken as characters and buffered, the
    /// space is spoken, then "ev" is queued without interrupting. In Words mode the word
    /// interrupts. In other modes the buffer still fills and is cleared at the separator.
    /// </summary>
    private void EchoTyped(char ch)
    {
        var mode = _settings.TypingEcho;
        bool isWordChar = char.IsLetterOrDigit(ch);
        if (mode == TypingEcho.Characters || mode == TypingEcho.Both)
            _speech.SpeakChar(ch, interrupt: true);
        if (isWordChar) { _typedWord.Append(ch); return; }
        if ((mode == TypingEcho.Words || mode == TypingEcho.Both) && _typedWord.Length > 0)
            _speech.Speak(_typedWord.ToString(), interrupt: mode == TypingEcho.Words);
        _typedWord.Clear();
    }

    // ============================ yardımcılar ============================
    private IUIAutomationElement? Focused()
    {
        try { return _uia?.GetFocusedElement(); } catch { return null; }
    }

    /// <summary>
    /// Edit controls always count. A document counts unless it reports read-only, in which case it
    /// counts only with a text pattern. A missing read-only value counts as writable. Every other
    /// type is not editable.
    /// </summary>
    private static bool IsEditable(IUIAutomationElement? el)
    {
        if (el == null) return false;
        int type = ElementDescriber.Int(el, UIA_PropertyIds.UIA_ControlTypePropertyId) ?? 0;

        // 1) Native metin alanları
        if (type == UIA_ControlTypeIds.UIA_EditControlTypeId) return true;

        // 2) Belgeler: salt okunur olanlar yalnız metin deseni varsa sayılır
        if (type == UIA_ControlTypeIds.UIA_DocumentControlTypeId)
        {
            if (ElementDescriber.Bool(el, UIA_PropertyIds.UIA_ValueIsReadOnlyPropertyId) == true)
                return ElementDescriber.Bool(el, UIA_PropertyIds.UIA_IsTextPatternAvailablePropertyId) == true;
            return true;
        }

        return false;
    }

    public void SayFocus()
    {
        Post(() =>
        {
            var el = Focused();
            _speech.Speak(el == null ? "odak bulunamadı" : _describer.Describe(el));
        });
    }

    public void SayLine()
    {
        Post(() =>
        {
            var el = Focused();
            if (el == null) return;
            // Anything that is not editable and has no text pattern gets its description instead
            // of a line.
            if (IsEditable(el) || TextPatternOf(el) != null)
                SpeakUnit(el, TextUnit.TextUnit_Line);
            else
                _speech.Speak(_describer.Describe(el));
        });
    }

    public void SaySelection()
    {
        Post(() =>
        {
            var el = Focused();
            var range = el == null ? null : Caret(el);
            // The first selection range, up to 20000 characters; an empty caret range gives no
            // text and speaks "seçili metin yok".
            string? sel = range?.GetText(20000);
            _speech.Speak(string.IsNullOrWhiteSpace(sel) ? "seçili metin yok" : sel + ", seçili");
        });
    }

    // ============================ metin çekme ============================
    private static IUIAutomationTextPattern? TextPatternOf(IUIAutomationElement el)
    {
        try
        {
            // A missing pattern or a failed call both give null, so callers need only a null
            // check.
            if (el.GetCurrentPattern(UIA_PatternIds.UIA_TextPatternId) is IUIAutomationTextPattern tp)
                return tp;
            return null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The first selection range stands for the caret; null when there is no text pattern or no
    /// range.
    /// </summary>
    private static IUIAutomationTextRange? Caret(IUIAutomationElement el)
    {
        var tp = TextPatternOf(el);
        if (tp == null) return null;
        var sel = tp.GetSelection();
        if (sel == null || sel.Length == 0) return null;
        return sel.GetElement(0);
    }

    private void SpeakUnit(IUIAutomationElement el, TextUnit unit)
    {
        var caret = Caret(el);
        // Metin deseni olmayan alanlarda yalnızca satır isteği değerle yanıtlanır
        if (caret == null)
        {
            // Without a text pattern, only line requests are answered, with the Value property or
            // "boş"; other units stay silent.
            if (unit == TextUnit.TextUnit_Line)
            {
                _speech.Speak(ElementDescriber.Str(el, UIA_PropertyIds.UIA_ValueValuePropertyId) is { Length: > 0 } v
                    ? v : "boş");
            }
            return;
        }

        var range = caret.Clone();
        range.ExpandToEnclosingUnit(unit);
        // Two characters are enough because only the first is used; other units are capped at
        // 4000.
        string t = range.GetText(unit == TextUnit.TextUnit_Character ? 2 : 4000) ?? "";
        if (unit == TextUnit.TextUnit_Character)
        {
            // A caret on a line break, such as at the end of a line, is reported as "boş".
            if (t.Length == 0 || t[0] is '\n' or '\r') _speech.Speak("boş");
            else _speech.SpeakChar(t[0], interrupt: true);
        }
        else
        {
            // The trailing break is removed, so "abc\r\n" is spoken as "abc" and a blank line as
            // "boş".
            t = t.TrimEnd('\r', '\n');
            if (string.IsNullOrWhiteSpace(t)) _speech.Speak("boş");
            // tek karakterli kelimeler metin olarak değil, karakter olarak duyulsun
            else if (unit == TextUnit.TextUnit_Word && t.Trim().Length == 1) _speech.SpeakChar(t.Trim()[0], interrupt: true);
            else _speech.Speak(t);
        }
        // Reuses this caret, which the clone left unexpanded, to refresh the cache.
        UpdateCaretCache(el, caret);
    }

    /// <summary>
    /// Example: line "merhaba dünya" with the caret after "merhaba ": the range from line start to
    /// caret start holds "merhaba ", so the offset is 8. Any failure sets the offset to -1, which
    /// keeps Backspace silent until the next good read.
    /// </summary>
    private void UpdateCaretCache(IUIAutomationElement el, IUIAutomationTextRange? caret = null)
    {
        try
        {
            caret ??= Caret(el);
            if (caret == null) { _caretOffset = -1; return; }
            var line = caret.Clone();
            line.ExpandToEnclosingUnit(TextUnit.TextUnit_Line);
            var toCaret = line.Clone();
            toCaret.MoveEndpointByRange(TextPatternRangeEndpoint.TextPatternRangeEndpoint_End, caret,
                TextPatternRangeEndpoint.TextPatternRangeEndpoint_Start);
            _caretLine = line.GetText(4000) ?? "";
            _caretOffset = (toCaret.GetText(4000) ?? "").Length;
            _lastSelection = caret.GetText(4000) ?? "";
        }
        catch { _caretOffset = -1; }
    }

    private void SpeakDeletedBeforeCaret(bool word)
    {
        // An unknown offset (-1) or one past the cached line is silent; offset 0 announces the
        // start of the line.
        if (_caretOffset <= 0 || _caretOffset > _caretLine.Length)
        {
            if (_caretOffset == 0) _speech.Speak("satır başı");
            return;
        }
        if (word)
        {
            // Example: line "bir iki  " with offset 9 skips the two spaces back to 7, then "iki"
            // back to 4; the slice "iki  " is trimmed to "iki".
            int end = _caretOffset, p = end;
            while (p > 0 && char.IsWhiteSpace(_caretLine[p - 1])) p--;
            while (p > 0 && !char.IsWhiteSpace(_caretLine[p - 1])) p--;
            string deletedWord = _caretLine[p..end].Trim();
            if (deletedWord.Length > 0) _speech.Speak(deletedWord);
        }
        else _speech.SpeakChar(_caretLine[_caretOffset - 1]);
    }

    private void SpeakSelectionDelta(IUIAutomationElement el)
    {
        var range = Caret(el);
        if (range == null) return;
        string now = range.GetText(10000) ?? "";
        string before = _lastSelection;
        _lastSelection = now;
        if (now == before) return;
        string delta;
        bool grew = now.Length > before.Length;
        string shorter = grew ? before : now, longer = grew ? now : before;
        // Example: "ab" to "abc" grows by the suffix "c", which is selected; "abc" to "bc" loses
        // the prefix "a", which is unselected. If neither string frames the other, the whole new
        // selection is spoken as selected.
        if (longer.StartsWith(shorter, StringComparison.Ordinal))
            delta = longer[shorter.Length..];
        else if (longer.EndsWith(shorter, StringComparison.Ordinal))
            delta = longer[..^shorter.Length];
        else { delta = now; grew = true; }
        // A single character is spoken by name; a longer delta of only whitespace trims to empty
        // and becomes "boşluk".
        string spoken = delta.Length == 1 ? TurkishText.CharName(delta[0], out _) : delta.Trim();
        if (spoken.Length == 0) spoken = "boşluk";
        _speech.Speak(spoken + (grew ? " seçildi" : " seçim kaldırıldı"));
    }

    // ============================ ek özellikleri ============================
    public void SayTitle()
    {
        Post(() =>
        {
            string t = NativeMethods.WindowTitle(NativeMethods.GetForegroundWindow());
            _speech.Speak(string.IsNullOrWhiteSpace(t) ? "başlıksız pencere" : t);
        });
    }

    public void SayFont()
    {
        Post(SpeakFont);
    }

    public void SayWindow()
    {
        Post(() =>
        {
            if (_uia == null) return;
            nint hwnd = NativeMethods.GetForegroundWindow();
            var root = _uia.ElementFromHandle(hwnd);
            if (root == null) return;
            // All control-view descendants of the foreground window, capped at 400 elements to
            // bound the work.
            var all = root.FindAll(TreeScope.TreeScope_Descendants, _uia.ControlViewCondition);
            var seen = new HashSet<string>();
            var parts = new List<string> { NativeMethods.WindowTitle(hwnd) };
            int count = Math.Min(all?.Length ?? 0, 400);
            for (int i = 0; i < count; i++)
            {
                var item = all!.GetElement(i);
                if (ElementDescriber.Bool(item, UIA_PropertyIds.UIA_IsOffscreenPropertyId) == true) continue;
                int type = ElementDescriber.Int(item, UIA_PropertyIds.UIA_ControlTypePropertyId) ?? 0;
                // Off-screen items and window chrome (menu bars, scroll bars, thumbs, title bars)
                // are skipped.
                if (type is UIA_ControlTypeIds.UIA_MenuBarControlTypeId or UIA_ControlTypeIds.UIA_ScrollBarControlTypeId
                    or UIA_ControlTypeIds.UIA_ThumbControlTypeId or UIA_ControlTypeIds.UIA_TitleBarControlTypeId)
                    continue;
                string name = ElementDescriber.Clean(ElementDescriber.Str(item, UIA_PropertyIds.UIA_NamePropertyId));
                // HashSet.Add returns false for a name already seen, so each name is spoken once.
                if (name.Length == 0 || !seen.Add(name)) continue;
                string typeName = ElementDescriber.TypeName(type);
                // Text elements are spoken by name alone; others get their type name when it is
                // non-empty.
                parts.Add(type == UIA_ControlTypeIds.UIA_TextControlTypeId || typeName.Length == 0 ? name : name + " " + typeName);
            }
            // The window title comes first; empty entries, such as a blank title, are dropped.
            _speech.Speak(string.Join(". ", parts.Where(p => p.Length > 0)), interrupt: true);
        });
    }

    public void SayStatusBar()
    {
        Post(() =>
        {
            if (_uia == null) return;
            var root = _uia.ElementFromHandle(NativeMethods.GetForegroundWindow());
            var condition = _uia.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId,
                UIA_ControlTypeIds.UIA_StatusBarControlTypeId);
            // Only the first status bar among the window's descendants is read.
            var bar = root?.FindFirst(TreeScope.TreeScope_Descendants, condition);
            if (bar == null)
            {
                _speech.Speak("durum çubuğu bulunamadı", interrupt: true);
                return;
            }
            var parts = new List<string>();
            string barName = ElementDescriber.Clean(ElementDescriber.Str(bar, UIA_PropertyIds.UIA_NamePropertyId));
            if (barName.Length > 0) parts.Add(barName);
            var children = bar.FindAll(TreeScope.TreeScope_Children, _uia.ControlViewCondition);
            for (int i = 0; i < (children?.Length ?? 0); i++)
            {
                string name = ElementDescriber.Clean(ElementDescriber.Str(children!.GetElement(i), UIA_PropertyIds.UIA_NamePropertyId));
                // The bar's own name and child names repeated are listed once, in order.
                if (name.Length > 0 && !parts.Contains(name)) parts.Add(name);
            }
            _speech.Speak(parts.Count == 0 ? "durum çubuğu boş" : string.Join(", ", parts), interrupt: true);
        });
    }

    public void SayAll()
    {
        Post(() =>
        {
            var el = Focused();
            var caret = el == null ? null : Caret(el);
            if (caret == null)
            {
                // Without a caret, the whole window is read instead; SayWindow enqueues its own
                // work, which runs after this item.
                SayWindow();
                return;
            }
            // Any earlier loop is cancelled, so only the newest read-all continues.
            _sayAllCts?.Cancel();
            var cts = _sayAllCts = new CancellationTokenSource();
            var range = caret.Clone();
            range.ExpandToEnclosingUnit(TextUnit.TextUnit_Paragraph);
            // The loop runs as a task outside the queue, so other queued work keeps running while
            // reading goes on.
            Task.Run(async () =>
            {
                bool first = true;
                for (int i = 0; i < 5000 && !cts.IsCancellationRequested; i++)
                {
                    string text = (range.GetText(8000) ?? "").Trim();
                    if (text.Length > 0)
                    {
                        _speech.Speak(text, interrupt: first);
                        first = false;
                        long generation = _speech.CurrentGeneration;
                        if (!await _speech.WaitUntilDoneAsync(generation)) return;
                    }
                    // A move of zero means the end of the text; the loop is also capped at 5000
                    // paragraphs.
                    if (range.Move(TextUnit.TextUnit_Paragraph, 1) == 0) break;
                    range.ExpandToEnclosingUnit(TextUnit.TextUnit_Paragraph);
                }
                // The boundary earcon marks the end of reading unless it was cancelled.
                if (!cts.IsCancellationRequested)
                    _speech.PlayEarcon(Earcon.Boundary);
            });
        });
    }

    private void SpeakFont()
    {
        var el = Focused();
        var caret = el == null ? null : Caret(el);
        if (caret == null)
        {
            _speech.Speak("yazı tipi bilgisi yok", interrupt: true);
            return;
        }
        var range = caret.Clone();
        // Attributes are read from the single character at the caret; a value not of the expected
        // type fails its test and is left out.
        range.ExpandToEnclosingUnit(TextUnit.TextUnit_Character);
        var parts = new List<string>();
        if (range.GetAttributeValue(UIA_TextAttributeIds.UIA_FontNameAttributeId) is string font && font.Length > 0)
            parts.Add(font);
        if (range.GetAttributeValue(UIA_TextAttributeIds.UIA_FontSizeAttributeId) is double size)
            parts.Add($"{size:0.#} punto");
        // Weights of 600 or more, such as 700, are spoken as bold.
        if (range.GetAttributeValue(UIA_TextAttributeIds.UIA_FontWeightAttributeId) is int weight && weight >= 600)
            parts.Add("kalın");
        if (range.GetAttributeValue(UIA_TextAttributeIds.UIA_IsItalicAttributeId) is bool italic && italic)
            parts.Add("italik");
        if (range.GetAttributeValue(UIA_TextAttributeIds.UIA_UnderlineStyleAttributeId) is int underline && underline != 0)
            parts.Add("altı çizili");
        _speech.Speak(parts.Count == 0 ? "yazı tipi bilgisi yok" : string.Join(", ", parts), interrupt: true);
    }

    private sealed class FocusHandler : IUIAutomationFocusChangedEventHandler
    {
        private readonly AccessibilityService _svc;
        public FocusHandler(AccessibilityService svc) => _svc = svc;
        /// <summary>
        /// Called by UI Automation on its own threads; the element is handed to the queue so
        /// OnFocus runs on the service thread.
        /// </summary>
        public void HandleFocusChangedEvent(IUIAutomationElement sender)
        {
            _svc.Post(() => _svc.OnFocus(sender));
        }
    }

    private sealed class NotificationHandler : IUIAutomationNotificationEventHandler
    {
        private readonly AccessibilityService _svc;
        public NotificationHandler(AccessibilityService svc) => _svc = svc;
        public void HandleNotificationEvent(IUIAutomationElement sender, NotificationKind notificationKind,
            NotificationProcessing notificationProcessing, string displayString, string activityId)
        {
            // Speaks straight from the callback thread, not through the queue; empty strings are
            // ignored and the two MostRecent processing kinds interrupt current speech.
            if (string.IsNullOrWhiteSpace(displayString)) return;
            bool important = notificationProcessing is NotificationProcessing.NotificationProcessing_ImportantMostRecent
                             or NotificationProcessing.NotificationProcessing_MostRecent;
            _svc._speech.Speak(displayString, interrupt: important);
        }
    }

    public void Dispose()
    {
        // Stops read-all, ends the queue loop after pending work, then unregisters every handler,
        // ignoring failures.
        _sayAllCts?.Cancel();
        _queue.CompleteAdding();
        try { _uia?.RemoveAllEventHandlers(); } catch { }
    }
}
