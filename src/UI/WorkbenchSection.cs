/*
 * Builds a settings panel with a strip of buttons across the top that switches between mini-menus,
 * showing one at a time inside a shared scroll view. WorkbenchSection creates the strip and the
 * scroll area. On each tab change it hides the previous MenuSection, has the new one build its
 * rows into the shared content object, and shows it only while the host panel is open. MenuSection
 * subclasses supply their rows through Controls, using helper factories for labels, buttons,
 * toggles, dropdowns and validated text fields. Every change handler runs inside Run, so failures
 * appear in the Feedback label instead of escaping. HelpHover copies a control's tooltip into the
 * help line while the pointer is over it.
 */
using System;
using Aerolt.UI;
using UnityEngine;
using UnityEngine.UI;
using UniverseLib.UI;
using UniverseLib.UI.Models;
using UniverseLib.UI.Widgets;

namespace AeroLTPlus.UI;

/// <summary>Settings body with a top tab strip; only the selected mini-menu builds.</summary>
internal sealed class WorkbenchSection : IAeroltSection
{
    /// <summary>
    /// Mini-menus in strip order; an index into this array is both the selected tab and the index
    /// into buttons.
    /// </summary>
    private readonly MenuSection[] tabs;
    private GameObject content;
    private ScrollRect scroll;
    private Button[] buttons;
    /// <summary>
    /// Index of the current tab; it starts at 0, so the first tab is the one built by Build.
    /// </summary>
    private int selected;
    /// <summary>
    /// Whether the host has shown the panel, so that a tab selected while hidden is built but left
    /// inactive.
    /// </summary>
    private bool open;

    internal WorkbenchSection(MenuSection[] tabs) => this.tabs = tabs;

    public string Title => "AeroltPlus";
    public GameObject Root { get; private set; }
    public bool ScrollableContent => false;

    public void Build(GameObject contentParent)
    {
        Root = UIFactory.CreateVerticalGroup(contentParent, Title, true, false, true, true, 6, new Vector4(8, 8, 8, 8), new Color(0.07f, 0.09f, 0.115f));
        // The large minimum and flexible heights make the body take all the vertical space the
        // host layout offers.
        UIFactory.SetLayoutElement(Root, minHeight: 9999, flexibleHeight: 9999);

        GameObject strip = MenuSection.Row(Root);
        buttons = new Button[tabs.Length];
        for (int index = 0; index < tabs.Length; index++)
        {
            // The loop variable is copied so each button's closure captures its own index rather
            // than the shared counter, which would equal tabs.Length once the loop ends.
            int copy = index;
            buttons[index] = MenuSection.Button(strip, tabs[index].Title, () => Select(copy));
        }

        // Every tab builds into this one content object; the viewport and scrollbar outputs are
        // discarded.
        GameObject scrollport = UIFactory.CreateScrollView(Root, "Settings", out content, out _, new Color(0.09f, 0.112f, 0.14f));
        scroll = scrollport.GetComponent<ScrollRect>();
        UIFactory.SetLayoutElement(scrollport, minHeight: 9999, flexibleHeight: 9999);
        // Builds the initially selected tab; tabs[selected] is indexed here, so the section needs
        // at least one tab.
        Select(selected);
    }

    /// <summary>
    /// Switches tabs: hides the old one, rebuilds the new one into the shared content, and disables
    /// the new tab's button so only the other tabs stay clickable.
    /// </summary>
    void Select(int index)
    {
        // On the first call the old and new tab can be the same; Visible is still false then, so
        // nothing is hidden.
        if (tabs[selected].Visible)
            tabs[selected].Hide();
        selected = index;
        MenuSection section = tabs[selected];
        // Build runs on every selection, so a tab's rows are recreated each time it is picked.
        section.Build(content);
        if (open)
            section.Show();
        for (int other = 0; other < buttons.Length; other++)
            buttons[other].interactable = other != selected;
        // Resets the view to the top, because the new tab's rows replace the old ones in the same
        // scroll content.
        if (scroll)
            scroll.verticalNormalizedPosition = 1f;
    }

    /// <summary>
    /// Host callbacks; only the selected tab is shown or hidden, and the others keep their inactive
    /// state.
    /// </summary>
    public void OnShown()
    {
        open = true;
        tabs[selected].Show();
    }

    public void OnHidden()
    {
        open = false;
        tabs[selected].Hide();
    }
}

/// <summary>One mini-menu: owns and rebuilds its rows against the host content root.</summary>
internal abstract class MenuSection : IDisposable
{
    protected readonly Plugin Plugin;
    Text helpLine;
    /// <summary>
    /// Language in effect at the last Rebuild, compared in Show to detect a language switch.
    /// </summary>
    bool russian;
    internal abstract string Title { get; }
    protected abstract void Controls(GameObject root);
    protected Configuration Settings => Plugin.Settings;
    protected PersistentState State => Plugin.State;
    protected GameObject Root { get; private set; }
    protected Text Feedback { get; private set; }
    internal bool Visible { get; private set; }
    /// <summary>
    /// Picks the English or Russian string through the plugin's text settings.
    /// </summary>
    protected string L(string english, string russian) => Plugin.Text.Pick(english, russian);
    protected MenuSection(Plugin plugin) => Plugin = plugin;

    /// <summary>
    /// Ensures a root under parent, activates it and recreates all rows, so repeated calls always
    /// produce fresh controls.
    /// </summary>
    internal void Build(GameObject parent)
    {
        // A root made under a different parent is released first.
        if (Root && Root.transform.parent != parent.transform)
            ReleaseRoot();
        if (!Root)
            Root = UIFactory.CreateVerticalGroup(parent, Title, true, false, true, true, 5, new Vector4(12f, 12f, 12f, 12f), new Color(0.09f, 0.112f, 0.14f));
        Root.SetActive(true);
        Rebuild();
    }

    internal void Show()
    {
        Visible = true;
        if (Root)
        {
            Root.SetActive(true);
            // Rows keep the language that was active when they were built, so a switch made while
            // hidden triggers a rebuild on the next show.
            if (russian != Plugin.Text.Russian)
                Rebuild();
        }
    }

    internal void Hide()
    {
        Visible = false;
        if (Root)
            Root.SetActive(false);
    }

    protected void Rebuild()
    {
        // Does nothing until Build has created a root.
        if (!Root)
            return;
        russian = Plugin.Text.Russian;
        Clear(Root);
        // The help and feedback labels are created before the subclass rows, so they stay at the
        // top of the menu.
        helpLine = Label(Root, "", 13, new Color(.75f, .87f, .93f), 24);
        Feedback = Label(Root, "", 13, new Color(.98f, .81f, .48f), 24);
        try
        {
            // A failure in a subclass's Controls keeps the rows built so far and reports the
            // innermost exception message in Feedback.
            Controls(Root);
        }
        catch (Exception exception)
        {
            Message(exception.GetBaseException().Message);
        }
    }
    /// <summary>
    /// Empty hook for subclasses that need per-frame work.
    /// </summary>
    internal virtual void Tick() { }
    protected void Message(string value) { if (Feedback) Feedback.text = value; }
    /// <summary>
    /// Wraps control handlers so an exception becomes a Feedback message instead of propagating
    /// into the UI event system.
    /// </summary>
    protected void Run(Action operation)
    {
        try { operation(); }
        catch (Exception exception) { Message(exception.GetBaseException().Message); }
    }
    /// <summary>
    /// Skips empty tips; otherwise the hover target writes into the help line created by the last
    /// Rebuild.
    /// </summary>
    protected void Help(GameObject control, string message)
    {
        if (!string.IsNullOrEmpty(message))
            control.AddComponent<HelpHover>().Configure(helpLine, message);
    }
    protected Text Header(GameObject root, string caption) => Label(root, caption, 17, new Color(.55f, .88f, .98f), 28);
    internal static Text Label(GameObject root, string caption = "", int size = 14, Color color = default, int height = 22)
    {
        Text label = UIFactory.CreateLabel(root, "Text", caption, TextAnchor.MiddleLeft, color, false, size);
        // Labels take no pointer raycasts, so they never intercept hovers or clicks meant for
        // controls.
        label.raycastTarget = false;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Truncate;
        UIFactory.SetLayoutElement(label.gameObject, minHeight: height, flexibleWidth: 9999);
        return label;
    }
    internal static Button Button(GameObject root, string title, Action action)
    {
        ButtonRef button = UIFactory.CreateButton(root, "Button", title, new Color(.17f, .26f, .33f));
        button.ButtonText.fontSize = 14;
        button.OnClick += action;
        UIFactory.SetLayoutElement(button.Component.gameObject, minHeight: 29, flexibleWidth: 20);
        return button.Component;
    }
    internal static GameObject Row(GameObject root) => UIFactory.CreateHorizontalGroup(root, "Row", true, false, true, true, 6);
    protected Toggle Toggle(GameObject root, string title, bool value, Action<bool> change, string tooltip = null)
    {
        GameObject row = UIFactory.CreateToggle(root, "Toggle", out Toggle control, out Text label, new Color(.14f, .18f, .21f));
        UIFactory.SetLayoutElement(row, minHeight: 27);
        label.text = title;
        label.supportRichText = false;
        // Sets the starting state without firing onValueChanged, so building the row never calls
        // change.
        control.SetIsOnWithoutNotify(value);
        control.onValueChanged.AddListener(next => Run(() => change(next)));
        Help(row, tooltip);
        return control;
    }
    /// <summary>
    /// Binds a toggle directly to a bool config entry and writes the entry on each change.
    /// </summary>
    protected Toggle Toggle(GameObject root, string title, BepInEx.Configuration.ConfigEntry<bool> entry,
        string tooltip = null) => Toggle(root, title, entry.Value, value => entry.Value = value, tooltip);
    /// <summary>
    /// Builds an optionally labelled dropdown; options must be non-empty because options[0] is its
    /// initial caption.
    /// </summary>
    protected Dropdown Select(GameObject root, string name, string[] options, int index, Action<int> change, string tooltip = null)
    {
        GameObject row = Row(root); if (!string.IsNullOrEmpty(name)) Label(row, name);
        GameObject control = UIFactory.CreateDropdown(row, "Select", out Dropdown dropdown, options[0], 14, value => Run(() => change(value)), options);
        // Out-of-range indexes are clamped, so 7 with three options selects index 2 and -1 selects
        // 0; the value is set without notify, so change is not called.
        dropdown.SetValueWithoutNotify(Mathf.Clamp(index, 0, options.Length - 1));
        dropdown.RefreshShownValue();
        UIFactory.SetLayoutElement(control, minWidth: 205, minHeight: 29, flexibleWidth: 50);
        Help(control, tooltip);
        return dropdown;
    }
    protected InputField Field(GameObject root, string label, string value, int limit,
        Action<string> change = null, string tip = null, int height = 29)
    {
        // Without a label the input goes straight into root; with one, the label and input share a
        // new row.
        GameObject row = string.IsNullOrWhiteSpace(label) ? root : Row(root);
        if (row != root) Label(row, label);
        var input = UIFactory.CreateInputField(row, "Input", "").Component; input.characterLimit = limit;
        // Heights over 40 give a multi-line field where Enter inserts a newline; smaller heights
        // give a single line.
        input.lineType = height > 40 ? InputField.LineType.MultiLineNewline : InputField.LineType.SingleLine;
        input.SetTextWithoutNotify(value ?? "");
        UIFactory.SetLayoutElement(input.gameObject, minWidth: 128, minHeight: height, flexibleWidth: 600);
        // Values commit only when editing ends, not on each keystroke.
        if (change != null) input.onEndEdit.AddListener(next => Run(() => change(next)));
        Help(input.gameObject, tip); return input;
    }
    protected void Number(GameObject root, string label, float value, float minimum, float maximum,
        Action<float> change, string tip = null)
    {
        // Shows the current value with up to three decimals in invariant culture, so 0.5 appears
        // as "0.5" and 1.23456 as "1.235".
        Field(root, label, value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), 12, input =>
        {
            // Commas become dots, so "1,5" parses as 1.5; non-finite or out-of-range values leave
            // the setting unchanged and show the allowed range.
            if (!float.TryParse(input.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float parsed) || !float.IsFinite(parsed) || parsed < minimum || parsed > maximum)
            { Message(L($"Enter {minimum}–{maximum}.", $"Допустимый диапазон {minimum}–{maximum}.")); return; }
            change(parsed);
        }, tip ?? L($"Range {minimum}–{maximum}.", $"Диапазон {minimum}–{maximum}."));
    }
    protected void Number(GameObject root, string label, BepInEx.Configuration.ConfigEntry<int> entry, int min, int max)
    {
        // Integer variant bound to a config entry, with input capped at six characters.
        Field(root, label, entry.Value.ToString(System.Globalization.CultureInfo.InvariantCulture), 6, input =>
        {
            if (!int.TryParse(input, out int parsed) || parsed < min || parsed > max)
            { Message(L($"Enter an integer from {min} to {max}.", $"Введите целое число от {min} до {max}.")); return; }
            entry.Value = parsed;
        }, L($"Allowed range {min}–{max}.", $"Диапазон {min}–{max}."));
    }
    protected void Key(GameObject root, string label, BepInEx.Configuration.ConfigEntry<KeyCode> entry)
    {
        Field(root, label, entry.Value.ToString(), 22, input =>
        {
            // Parsing ignores case and surrounding spaces; IsDefined rejects numeric text that
            // parses but matches no KeyCode member.
            if (!Enum.TryParse(input.Trim(), true, out KeyCode parsed) || !Enum.IsDefined(typeof(KeyCode), parsed))
            { Message(L("Enter a key such as LeftAlt, F8 or None.", "Введите клавишу, например LeftAlt, F8 или None.")); return; }
            entry.Value = parsed;
        }, L("Unity key name. None clears the binding.", "Имя клавиши Unity. None снимает назначение."));
    }
    protected void ColorField(GameObject root, string label, BepInEx.Configuration.ConfigEntry<Color> entry)
    {
        // The colour is shown as #RRGGBBAA, nine characters, which is also the input limit.
        Field(root, label, "#" + ColorUtility.ToHtmlStringRGBA(entry.Value), 9, value =>
        {
            if (!ColorUtility.TryParseHtmlString(value, out Color color))
            { Message(L("Enter #RRGGBB or #RRGGBBAA.", "Введите #RRGGBB или #RRGGBBAA.")); return; }
            entry.Value = color;
        }, L("Hex color. Use #RRGGBB or #RRGGBBAA.", "Цвет в формате #RRGGBB или #RRGGBBAA."));
    }
    /// <summary>
    /// Removes all children, iterating backwards; each child is deactivated first because Destroy
    /// takes effect only at the end of the frame, and until then an active child would still show
    /// and take layout space.
    /// </summary>
    protected static void Clear(GameObject container)
    {
        for (int index = container.transform.childCount - 1; index >= 0; index--)
        {
            GameObject child = container.transform.GetChild(index).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
    }
    void ReleaseRoot()
    {
        if (!Root)
            return;
        Root.SetActive(false);
        UnityEngine.Object.Destroy(Root);
        Root = null;
    }
    /// <summary>
    /// Marks the menu hidden and destroys its root.
    /// </summary>
    public void Dispose() { Visible = false; ReleaseRoot(); }
}

public sealed class HelpHover : MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler, UnityEngine.EventSystems.IPointerExitHandler
{
    Text helpLine; string message;
    internal void Configure(Text label, string tip) { helpLine = label; message = tip; }
    public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) { if (helpLine) helpLine.text = message; }
    /// <summary>
    /// Clears the help line only if it still shows this tip, so moving straight onto another
    /// control keeps the newer tip.
    /// </summary>
    public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) { if (helpLine && helpLine.text == message) helpLine.text = ""; }
}
