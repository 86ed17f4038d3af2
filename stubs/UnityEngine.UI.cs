// Stand-in for Unity's UI, EventSystems, Events, SceneManagement, AddressableAssets and
// ResourceManagement parts: controls that hold their state and fire their events, pointer
// hover handlers, scene-change events and an asset registry that loads at once.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveListener(UnityAction call) => listeners.Remove(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => listeners.Remove(call);
        public void Invoke(T0 value) { foreach (var call in listeners.ToArray()) call(value); }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData { }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public class EventSystem : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public bool supportRichText { get; set; } = true;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        bool value;
        public ToggleEvent onValueChanged { get; } = new ToggleEvent();
        public bool isOn { get => value; set { if (this.value == value) return; this.value = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => this.value = value;
    }

    public class Dropdown : Selectable
    {
        public class OptionData { public string text; public OptionData(string text) => this.text = text; }
        public class DropdownEvent : UnityEvent<int> { }
        int chosen;
        public List<OptionData> options { get; } = new List<OptionData>();
        public Text captionText { get; set; }
        public DropdownEvent onValueChanged { get; } = new DropdownEvent();
        public int value { get => chosen; set { if (chosen == value) return; SetValueWithoutNotify(value); onValueChanged.Invoke(chosen); } }
        public void SetValueWithoutNotify(int value) { chosen = Mathf.Clamp(value, 0, Math.Max(0, options.Count - 1)); RefreshShownValue(); }
        public void RefreshShownValue() { if (captionText) captionText.text = options.Count > 0 ? options[chosen].text : ""; }
    }

    public class InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }
        string value = "";
        public int characterLimit { get; set; }
        public LineType lineType { get; set; }
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        /// <summary>Typing cuts the text to characterLimit and fires onValueChanged.</summary>
        public string text
        {
            get => value;
            set
            {
                var next = value ?? "";
                if (characterLimit > 0 && next.Length > characterLimit) next = next.Substring(0, characterLimit);
                if (next == this.value) return;
                this.value = next; onValueChanged.Invoke(next);
            }
        }

        public void SetTextWithoutNotify(string value) => this.value = value ?? "";
    }

    public class ScrollRect : MonoBehaviour
    {
        public float verticalNormalizedPosition { get; set; } = 1f;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
    }

    public static class SceneManager
    {
        static Scene active = new Scene { name = "title" };
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// Switches the active scene and raises activeSceneChanged inside this call, whereas
        /// Unity's LoadScene finishes the switch in a later frame.
        /// </summary>
        public static void LoadScene(string name)
        {
            var previous = active; active = new Scene { name = name };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    /// <summary>A load that ends at once; Release makes it invalid.</summary>
    public struct AsyncOperationHandle<T>
    {
        internal sealed class Operation { internal T result; internal AsyncOperationStatus status; internal bool valid = true; }
        internal Operation operation;
        public bool IsDone => operation != null;
        public AsyncOperationStatus Status => operation?.status ?? AsyncOperationStatus.None;
        public T Result => operation != null ? operation.result : default;
        public bool IsValid() => operation != null && operation.valid;
        /// <summary>
        /// Adding a handler calls it at once for any handle that holds an operation; removing one
        /// does nothing here, unlike Unity, which unsubscribes it.
        /// </summary>
        public event Action<AsyncOperationHandle<T>> Completed { add { if (operation != null) value(this); } remove { } }
    }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        public object RuntimeKey { get; }
        public AssetReference(string key) => RuntimeKey = key;
        /// <summary>
        /// Any non-empty string key counts as valid here, whereas Unity's AssetReference checks
        /// that the key is a GUID.
        /// </summary>
        public bool RuntimeKeyIsValid() => RuntimeKey is string key && key.Length > 0;
    }

    /// <summary>Assets the host registers under a key.</summary>
    public static class Addressables
    {
        public static readonly Dictionary<object, object> assets = new Dictionary<object, object>();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            var found = assets.TryGetValue(key, out var asset) && asset is T;
            return new AsyncOperationHandle<T>
            {
                operation = new AsyncOperationHandle<T>.Operation { result = found ? (T)asset : default, status = found ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed }
            };
        }

        public static void Release<T>(AsyncOperationHandle<T> handle) { if (handle.operation != null) handle.operation.valid = false; }
    }
}
