/*
 * Turns a UI Automation element into one Turkish sentence for speech: name, control type, value
 * and state. Verbosity sets the detail: Advanced says only those, Intermediate adds the element's
 * help text, and Beginner also adds a short hint on how to use the control. The static helpers read
 * single properties, giving null when the property is absent or of another type, so callers need
 * only a null check.
 */
using System.Text.RegularExpressions;
using Interop.UIAutomationClient;
using Fener.Core;

namespace Fener.Access;

public sealed partial class ElementDescriber
{
    private readonly FenerSettings _settings;

    public ElementDescriber(FenerSettings settings) => _settings = settings;

    public string Describe(IUIAutomationElement el)
    {
        int type = Int(el, UIA_PropertyIds.UIA_ControlTypePropertyId) ?? 0;
        string name = Clean(Str(el, UIA_PropertyIds.UIA_NamePropertyId));
        var parts = new List<string>();
        if (name.Length > 0) parts.Add(name);
        string typeName = TypeName(type);
        if (typeName.Length > 0) parts.Add(typeName);

        // A value equal to the name, common for edit fields labelled by their content, is said once.
        string value = Clean(Str(el, UIA_PropertyIds.UIA_ValueValuePropertyId));
        if (value.Length > 0 && value != name) parts.Add(value);

        if (Int(el, UIA_PropertyIds.UIA_ToggleToggleStatePropertyId) is int toggle && IsToggle(type))
            parts.Add(toggle switch { 1 => "işaretli", 2 => "kısmen işaretli", _ => "işaretli değil" });
        if (Int(el, UIA_PropertyIds.UIA_ExpandCollapseExpandCollapseStatePropertyId) is int ec)
        {
            // 3 is a leaf node, which has nothing to expand.
            if (ec == 0) parts.Add("daraltılmış");
            else if (ec is 1 or 2) parts.Add("genişletilmiş");
        }
        if (Bool(el, UIA_PropertyIds.UIA_SelectionItemIsSelectedPropertyId) == true
            && type is UIA_ControlTypeIds.UIA_RadioButtonControlTypeId or UIA_ControlTypeIds.UIA_TabItemControlTypeId)
            parts.Add("seçili");
        if (Bool(el, UIA_PropertyIds.UIA_IsEnabledPropertyId) == false) parts.Add("kullanılamaz");

        if (_settings.Verbosity != Verbosity.Advanced)
        {
            string help = Clean(Str(el, UIA_PropertyIds.UIA_HelpTextPropertyId));
            if (help.Length > 0 && help != name) parts.Add(help);
        }
        if (_settings.Verbosity == Verbosity.Beginner && Hint(type) is { } hint)
            parts.Add(hint);

        return parts.Count == 0 ? "adsız öğe" : string.Join(", ", parts);
    }

    private static bool IsToggle(int type) =>
        type is UIA_ControlTypeIds.UIA_CheckBoxControlTypeId or UIA_ControlTypeIds.UIA_ButtonControlTypeId
            or UIA_ControlTypeIds.UIA_MenuItemControlTypeId or UIA_ControlTypeIds.UIA_TreeItemControlTypeId
            or UIA_ControlTypeIds.UIA_ListItemControlTypeId or UIA_ControlTypeIds.UIA_DataItemControlTypeId;

    private static string? Hint(int type) => type switch
    {
        UIA_ControlTypeIds.UIA_ButtonControlTypeId => "basmak için Boşluk",
        UIA_ControlTypeIds.UIA_CheckBoxControlTypeId => "değiştirmek için Boşluk",
        UIA_ControlTypeIds.UIA_RadioButtonControlTypeId => "seçmek için ok tuşları",
        UIA_ControlTypeIds.UIA_ComboBoxControlTypeId => "açmak için Alt artı Aşağı Ok",
        UIA_ControlTypeIds.UIA_EditControlTypeId => "yazmak için metin girin",
        UIA_ControlTypeIds.UIA_ListControlTypeId or UIA_ControlTypeIds.UIA_TreeControlTypeId => "gezinmek için ok tuşları",
        UIA_ControlTypeIds.UIA_SliderControlTypeId => "değiştirmek için ok tuşları",
        UIA_ControlTypeIds.UIA_TabItemControlTypeId => "sekmeler arasında Ctrl artı Tab",
        UIA_ControlTypeIds.UIA_HyperlinkControlTypeId => "açmak için Enter",
        _ => null
    };

    /// <summary>Turkish name of a control type; empty for plain text and unknown types.</summary>
    public static string TypeName(int type) => type switch
    {
        UIA_ControlTypeIds.UIA_ButtonControlTypeId => "düğme",
        UIA_ControlTypeIds.UIA_CheckBoxControlTypeId => "onay kutusu",
        UIA_ControlTypeIds.UIA_ComboBoxControlTypeId => "açılır liste",
        UIA_ControlTypeIds.UIA_EditControlTypeId => "düzenleme alanı",
        UIA_ControlTypeIds.UIA_DocumentControlTypeId => "belge",
        UIA_ControlTypeIds.UIA_HyperlinkControlTypeId => "bağlantı",
        UIA_ControlTypeIds.UIA_ImageControlTypeId => "resim",
        UIA_ControlTypeIds.UIA_ListControlTypeId => "liste",
        UIA_ControlTypeIds.UIA_ListItemControlTypeId => "liste öğesi",
        UIA_ControlTypeIds.UIA_MenuControlTypeId => "menü",
        UIA_ControlTypeIds.UIA_MenuBarControlTypeId => "menü çubuğu",
        UIA_ControlTypeIds.UIA_MenuItemControlTypeId => "menü öğesi",
        UIA_ControlTypeIds.UIA_ProgressBarControlTypeId => "ilerleme çubuğu",
        UIA_ControlTypeIds.UIA_RadioButtonControlTypeId => "seçenek düğmesi",
        UIA_ControlTypeIds.UIA_ScrollBarControlTypeId => "kaydırma çubuğu",
        UIA_ControlTypeIds.UIA_SliderControlTypeId => "kaydırıcı",
        UIA_ControlTypeIds.UIA_SpinnerControlTypeId => "sayaç",
        UIA_ControlTypeIds.UIA_StatusBarControlTypeId => "durum çubuğu",
        UIA_ControlTypeIds.UIA_TabControlTypeId => "sekme denetimi",
        UIA_ControlTypeIds.UIA_TabItemControlTypeId => "sekme",
        UIA_ControlTypeIds.UIA_ToolBarControlTypeId => "araç çubuğu",
        UIA_ControlTypeIds.UIA_ToolTipControlTypeId => "araç ipucu",
        UIA_ControlTypeIds.UIA_TreeControlTypeId => "ağaç",
        UIA_ControlTypeIds.UIA_TreeItemControlTypeId => "ağaç öğesi",
        UIA_ControlTypeIds.UIA_GroupControlTypeId => "grup",
        UIA_ControlTypeIds.UIA_DataGridControlTypeId => "tablo",
        UIA_ControlTypeIds.UIA_DataItemControlTypeId => "tablo öğesi",
        UIA_ControlTypeIds.UIA_HeaderControlTypeId => "başlık",
        UIA_ControlTypeIds.UIA_HeaderItemControlTypeId => "sütun başlığı",
        UIA_ControlTypeIds.UIA_TableControlTypeId => "tablo",
        UIA_ControlTypeIds.UIA_TitleBarControlTypeId => "başlık çubuğu",
        UIA_ControlTypeIds.UIA_SplitButtonControlTypeId => "bölünmüş düğme",
        UIA_ControlTypeIds.UIA_WindowControlTypeId => "pencere",
        UIA_ControlTypeIds.UIA_PaneControlTypeId => "bölme",
        UIA_ControlTypeIds.UIA_CalendarControlTypeId => "takvim",
        _ => ""
    };

    /// <summary>Collapses runs of whitespace and trims; null gives "".</summary>
    public static string Clean(string? s) => s == null ? "" : Spaces().Replace(s, " ").Trim();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    public static int? Int(IUIAutomationElement el, int propertyId) => Value(el, propertyId) is int i ? i : null;

    public static string? Str(IUIAutomationElement el, int propertyId) => Value(el, propertyId) as string;

    public static bool? Bool(IUIAutomationElement el, int propertyId) => Value(el, propertyId) is bool b ? b : null;

    /// <summary>A failed call, such as on an element that has gone away, counts as absent.</summary>
    private static object? Value(IUIAutomationElement el, int propertyId)
    {
        try { return el.GetCurrentPropertyValue(propertyId); }
        catch { return null; }
    }
}
