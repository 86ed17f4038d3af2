// Stand-in for UniverseLib's UI factory (UniverseLib.UI, .Models, .Widgets): builds the Unity UI
// stand-in controls under GameObjects; layout values are kept but nothing is laid out.
using System;
using UnityEngine;
using UnityEngine.UI;
using UniverseLib.UI.Models;
using UniverseLib.UI.Widgets;

namespace UniverseLib.UI.Models
{
    public sealed class ButtonRef
    {
        public Button Component { get; }
        public Text ButtonText { get; }
        public Action OnClick;

        public ButtonRef(Button button, Text text)
        {
            Component = button; ButtonText = text;
            button.onClick.AddListener(() => OnClick?.Invoke());
        }
    }

    public sealed class InputFieldRef
    {
        public InputField Component { get; }
        public InputFieldRef(InputField field) => Component = field;
    }
}

namespace UniverseLib.UI.Widgets
{
    public sealed class AutoSliderScrollbar { }
}

namespace UniverseLib.UI
{
    public sealed class LayoutElement : MonoBehaviour
    {
        public int? minWidth, minHeight, flexibleWidth, flexibleHeight, preferredWidth, preferredHeight;
    }

    public static class UIFactory
    {
        public static GameObject CreateUIObject(string name, GameObject parent)
        {
            var created = new GameObject(name);
            if (parent) created.transform.SetParent(parent.transform);
            return created;
        }

        /// <summary>
        /// This stub only creates a named child object and ignores the spacing, padding, background
        /// and force and child-control flags, whereas UniverseLib also adds a vertical layout group
        /// and a background image configured from them.
        /// </summary>
        public static GameObject CreateVerticalGroup(GameObject parent, string name, bool forceWidth, bool forceHeight,
            bool childControlWidth, bool childControlHeight, int spacing = 0, Vector4 padding = default, Color background = default) =>
            CreateUIObject(name, parent);

        public static GameObject CreateHorizontalGroup(GameObject parent, string name, bool forceWidth, bool forceHeight,
            bool childControlWidth, bool childControlHeight, int spacing = 0, Vector4 padding = default, Color background = default) =>
            CreateUIObject(name, parent);

        /// <summary>
        /// The ignoreLayout argument is dropped in this stub, whereas UniverseLib sets it on the
        /// layout element when it is given.
        /// </summary>
        public static void SetLayoutElement(GameObject target, int? minWidth = null, int? minHeight = null, int? flexibleWidth = null,
            int? flexibleHeight = null, int? preferredWidth = null, int? preferredHeight = null, bool? ignoreLayout = null)
        {
            var element = target.GetComponent<LayoutElement>() ?? target.AddComponent<LayoutElement>();
            element.minWidth = minWidth ?? element.minWidth; element.minHeight = minHeight ?? element.minHeight;
            element.flexibleWidth = flexibleWidth ?? element.flexibleWidth; element.flexibleHeight = flexibleHeight ?? element.flexibleHeight;
            element.preferredWidth = preferredWidth ?? element.preferredWidth; element.preferredHeight = preferredHeight ?? element.preferredHeight;
        }

        public static Text CreateLabel(GameObject parent, string name, string text, TextAnchor alignment = TextAnchor.MiddleLeft,
            Color color = default, bool supportRichText = true, int fontSize = 14)
        {
            var label = CreateUIObject(name, parent).AddComponent<Text>();
            label.text = text; label.alignment = alignment; label.color = color; label.supportRichText = supportRichText; label.fontSize = fontSize;
            return label;
        }

        public static ButtonRef CreateButton(GameObject parent, string name, string text, Color? color = null)
        {
            var holder = CreateUIObject(name, parent);
            var button = holder.AddComponent<Button>();
            return new ButtonRef(button, CreateLabel(holder, "Text", text));
        }

        public static GameObject CreateToggle(GameObject parent, string name, out Toggle toggle, out Text text, Color background = default)
        {
            var holder = CreateUIObject(name, parent);
            toggle = holder.AddComponent<Toggle>();
            text = CreateLabel(holder, "Label", "");
            return holder;
        }

        public static GameObject CreateDropdown(GameObject parent, string name, out Dropdown dropdown, string defaultItemText,
            int itemFontSize, Action<int> onValueChanged, string[] defaultOptions = null)
        {
            var holder = CreateUIObject(name, parent);
            dropdown = holder.AddComponent<Dropdown>();
            dropdown.captionText = CreateLabel(holder, "Label", defaultItemText);
            if (defaultOptions != null) foreach (var option in defaultOptions) dropdown.options.Add(new Dropdown.OptionData(option));
            if (onValueChanged != null) dropdown.onValueChanged.AddListener(value => onValueChanged(value));
            return holder;
        }

        /// <summary>
        /// The placeholder text is ignored in this stub, whereas UniverseLib builds a placeholder
        /// child that shows it.
        /// </summary>
        public static InputFieldRef CreateInputField(GameObject parent, string name, string placeHolderText) =>
            new InputFieldRef(CreateUIObject(name, parent).AddComponent<InputField>());

        public static GameObject CreateScrollView(GameObject parent, string name, out GameObject content, out AutoSliderScrollbar autoScrollbar,
            Color color = default)
        {
            var view = CreateUIObject(name, parent);
            view.AddComponent<ScrollRect>();
            content = CreateUIObject("Content", CreateUIObject("Viewport", view));
            autoScrollbar = new AutoSliderScrollbar();
            return view;
        }
    }
}
