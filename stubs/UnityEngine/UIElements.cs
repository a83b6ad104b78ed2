// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): a tree of elements with names, classes,
// style, events (trickle-down, then bubble-up), a scheduler, focus and the controls the scripts use.
// Nothing is drawn; resolvedStyle is worked out once a frame from the inline styles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    public enum ScrollViewMode { Vertical }
    public enum ScrollerVisibility { Auto, Hidden }
    public enum StyleKeyword { Undefined, Null }
    public enum PanelScaleMode { ConstantPixelSize }
    public enum NavigationMoveDirection { None, Left, Up, Right, Down, Previous }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    #region Styles

    public struct Length
    {
        public float value;
        public Length(float value) { this.value = value; }
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        public StyleLength(float v) { value = new Length(v); keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength { keyword = k };
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat { keyword = k };
    }

    public struct StyleEnum<T> where T : struct
    {
        public T value;
        public StyleKeyword keyword;
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T> { keyword = k };
    }

    /// <summary>Inline style of an element; unset values (keyword Null) fall back to the defaults.</summary>
    public sealed class IStyle
    {
        public StyleEnum<DisplayStyle> display { get; set; } = StyleKeyword.Null;
        public StyleFloat opacity { get; set; } = StyleKeyword.Null;
        public StyleLength left { get; set; } = StyleKeyword.Null;
        public StyleLength top { get; set; } = StyleKeyword.Null;
        public StyleLength width { get; set; } = StyleKeyword.Null;
        public StyleLength height { get; set; } = StyleKeyword.Null;
        public StyleLength maxHeight { get; set; } = StyleKeyword.Null;
    }

    public sealed class IResolvedStyle
    {
        public DisplayStyle display { get; internal set; }
        public float opacity { get; internal set; } = 1f;
        public float width { get; internal set; }
        public float height { get; internal set; }
    }

    public sealed class StyleSheet : Object { }

    public sealed class VisualElementStyleSheetSet
    {
        private readonly List<StyleSheet> sheets = new List<StyleSheet>();
        public int count => sheets.Count;
        public StyleSheet this[int index] => sheets[index];
        public void Add(StyleSheet styleSheet) => sheets.Add(styleSheet);
    }

    #endregion

    #region Events

    public abstract class EventBase : IDisposable
    {
        public VisualElement target { get; set; }
        public VisualElement currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public sealed class ClickEvent : EventBase<ClickEvent> { }

    public sealed class PointerDownEvent : EventBase<PointerDownEvent> { }

    public sealed class PointerUpEvent : EventBase<PointerUpEvent> { }

    public sealed class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; set; }
    }

    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent>
    {
        public NavigationMoveDirection direction { get; set; }
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T newValue { get; private set; }

        /// <summary>
        /// previousValue is dropped, while Unity's ChangeEvent keeps it as previousValue.
        /// </summary>
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { newValue = newValue };
    }

    #endregion

    #region Scheduler

    public sealed class IVisualElementScheduler
    {
        /// <summary>
        /// This returns nothing, and the action runs at the next frame end even if the element is
        /// not in a panel, while Unity returns a scheduled item and runs it only while the element
        /// is attached to a panel.
        /// </summary>
        public void Execute(Action timerUpdateEvent) => Scheduler.Add(timerUpdateEvent);
    }

    /// <summary>Scheduled actions run once, on the next frame end, after the scripts.</summary>
    internal static class Scheduler
    {
        private static readonly List<Action> actions = new List<Action>();

        static Scheduler()
        {
            Engine.FrameEnd += Run;
        }

        internal static void Add(Action action) => actions.Add(action);

        private static void Run()
        {
            List<Action> due = actions.ToList();
            actions.Clear();
            foreach (Action action in due) action();
        }
    }

    #endregion

    #region Tree

    public interface IPanel
    {
        VisualElement visualTree { get; }
        VisualElement focusedElement { get; }
    }

    /// <summary>The panel of a UIDocument: the tree's root, its focus and its resolved styles.</summary>
    internal sealed class Panel : IPanel
    {
        private static readonly List<Panel> panels = new List<Panel>();

        public VisualElement visualTree { get; }
        public VisualElement focusedElement { get; internal set; }
        internal PanelSettings settings;

        static Panel()
        {
            Engine.FrameEnd += UpdateAll;
        }

        internal Panel(PanelSettings settings)
        {
            this.settings = settings;
            visualTree = new VisualElement { name = "PanelRoot" };
            visualTree.panelRoot = this;
            panels.Add(this);
        }

        internal void Release() => panels.Remove(this);

        /// <summary>A navigation move that nothing stopped takes focus to the next or previous focusable element.</summary>
        internal void MoveFocus(VisualElement from, NavigationMoveDirection direction)
        {
            List<VisualElement> focusable = visualTree.Query<VisualElement>().ToList().Where(e => e.focusable && e.enabledInHierarchy).ToList();
            if (focusable.Count == 0) return;
            // Up, Left and Previous step back and every other direction steps forward, None
            // included. For example, with three focusable elements, a move forward from the last
            // one gives index (2 + 1 + 3) % 3 = 0, so focus wraps around to the first element;
            // focus only cycles in tree order and ignores layout.
            int step = direction == NavigationMoveDirection.Up || direction == NavigationMoveDirection.Left || direction == NavigationMoveDirection.Previous ? -1 : 1;
            int index = focusable.IndexOf(from);
            // An element that is not in the list, such as a null one or a disabled one, sends
            // focus to the first focusable element.
            focusedElement = focusable[((index < 0 ? 0 : index + step) + focusable.Count) % focusable.Count];
        }

        internal static void UpdateAll()
        {
            foreach (Panel panel in panels.ToList())
            {
                float scale = panel.settings != null && panel.settings.scale > 0f ? panel.settings.scale : 1f;
                panel.visualTree.Resolve(Screen.width / scale, Screen.height / scale, true);
            }
        }
    }

    public class VisualElement
    {
        private readonly List<VisualElement> children = new List<VisualElement>();
        private readonly HashSet<string> classes = new HashSet<string>();
        private readonly List<(Type type, Delegate callback, TrickleDown phase)> callbacks = new List<(Type, Delegate, TrickleDown)>();
        private bool enabledSelfValue = true;
        internal Panel panelRoot;

        public string name { get; set; }
        public string tooltip { get; set; }
        public bool focusable { get; set; }
        public IStyle style { get; } = new IStyle();
        public IResolvedStyle resolvedStyle { get; } = new IResolvedStyle();
        public VisualElementStyleSheetSet styleSheets { get; } = new VisualElementStyleSheetSet();
        public IVisualElementScheduler schedule => new IVisualElementScheduler();
        public VisualElement parent { get; private set; }
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;
        public int childCount => contentContainer.children.Count;
        public bool enabledSelf => enabledSelfValue;
        public bool enabledInHierarchy => enabledSelfValue && (parent == null || parent.enabledInHierarchy);

        public IPanel panel
        {
            get
            {
                VisualElement e = this;
                while (e.parent != null) e = e.parent;
                return e.panelRoot;
            }
        }

        /// <summary>Laid out top-down from the inline left/top/width/height; nothing else is measured.</summary>
        public Rect worldBound { get; private set; }

        public IEnumerable<VisualElement> Children() => contentContainer.children.ToList();

        public void Add(VisualElement child) => contentContainer.hierarchy.Insert(contentContainer.children.Count, child);

        public void Insert(int index, VisualElement child) => contentContainer.hierarchy.Insert(index, child);

        public void Remove(VisualElement child)
        {
            // The child is taken from whatever parent it has, even if that parent is not this
            // element, while Unity throws when asked to remove an element that is not its child.
            if (child?.parent == null) return;
            child.parent.children.Remove(child);
            child.parent = null;
        }

        public void Clear()
        {
            foreach (VisualElement child in contentContainer.children.ToList()) Remove(child);
        }

        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child; e != null; e = e.parent)
            {
                if (e == this) return true;
            }
            return false;
        }

        public void RemoveFromHierarchy() => parent?.Remove(this);

        public void BringToFront()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }

        public void AddToClassList(string className) => classes.Add(className);
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public bool ClassListContains(string className) => classes.Contains(className);
        public IEnumerable<string> GetClasses() => classes.ToList();


        public void SetEnabled(bool value) => enabledSelfValue = value;

        public void Focus()
        {
            // Only focusable is checked here, while Unity also refuses focus to elements that are
            // disabled or not displayed.
            if (panel is Panel p && focusable) p.focusedElement = this;
        }

        public void Blur()
        {
            if (panel is Panel p && p.focusedElement == this) p.focusedElement = null;
        }

        public Vector2 WorldToLocal(Vector2 p) => new Vector2(p.x - worldBound.x, p.y - worldBound.y);

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            // Registering the same callback twice adds it twice, so it runs twice per event, while
            // Unity ignores a duplicate registration.
            callbacks.Add((typeof(TEventType), callback, useTrickleDown));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            int index = callbacks.FindIndex(c => c.type == typeof(TEventType) && Equals(c.callback, callback) && c.phase == useTrickleDown);
            if (index >= 0) callbacks.RemoveAt(index);
        }

        /// <summary>
        /// Dispatches to the ancestors' trickle-down callbacks from the root, then bubbles up from
        /// this element. A disabled element receives nothing.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            // Dispatch is synchronous and needs no panel. The path runs from the root down to this
            // element, so trickle-down callbacks run root-first and bubble callbacks run
            // target-first.
            if (!enabledInHierarchy) return;
            e.target = e.target ?? this;
            var path = new List<VisualElement>();
            for (VisualElement el = this; el != null; el = el.parent) path.Insert(0, el);

            foreach (VisualElement el in path)
            {
                if (el.Invoke(e, TrickleDown.TrickleDown)) return;
            }
            for (int i = path.Count - 1; i >= 0; i--)
            {
                if (path[i].Invoke(e, TrickleDown.NoTrickleDown)) return;
                // The default action runs only on the element the event was sent to, after its own
                // bubble callbacks. A callback that stops propagation anywhere along the path
                // skips it, while in Unity stopping propagation does not cancel a default action.
                if (i == path.Count - 1) path[i].ExecuteDefaultAction(e);
            }
            // Focus moves only if no callback stopped the event, because every stop above returns
            // before this line.
            if (e is NavigationMoveEvent move && panel is Panel p) p.MoveFocus(this, move.direction);
        }

        private bool Invoke(EventBase e, TrickleDown phase)
        {
            e.currentTarget = this;
            foreach (var c in callbacks.Where(c => c.phase == phase && c.type.IsInstanceOfType(e)).ToList())
            {
                c.callback.DynamicInvoke(e);
                if (e.isImmediatePropagationStopped) return true;
            }
            return e.isPropagationStopped;
        }

        /// <summary>What the control does with an event that reached it (a Button's click).</summary>
        protected virtual void ExecuteDefaultAction(EventBase evt) { }

        internal void Resolve(float width, float height, bool isRoot)
        {
            // display None still gives the element full size and a bound, and its children are
            // still resolved. Unity gives such elements no layout.
            resolvedStyle.display = style.display.keyword == StyleKeyword.Undefined ? style.display.value : DisplayStyle.Flex;
            resolvedStyle.opacity = style.opacity.keyword == StyleKeyword.Undefined ? style.opacity.value : 1f;
            resolvedStyle.width = style.width.keyword == StyleKeyword.Undefined ? style.width.value.value : width;
            resolvedStyle.height = style.height.keyword == StyleKeyword.Undefined ? style.height.value.value : height;
            float x = (parent?.worldBound.x ?? 0f) + (style.left.keyword == StyleKeyword.Undefined ? style.left.value.value : 0f);
            float y = (parent?.worldBound.y ?? 0f) + (style.top.keyword == StyleKeyword.Undefined ? style.top.value.value : 0f);
            worldBound = new Rect(x, y, resolvedStyle.width, resolvedStyle.height);
            // Children without an explicit width take the parent's width. Only the root's direct
            // children get a height; deeper ones get 0 unless style.height is set. For example, at
            // 1920x1080 a root child resolves to 1920x1080, and its own child to 1920x0. maxHeight
            // is never applied.
            foreach (VisualElement child in children.ToList()) child.Resolve(resolvedStyle.width, isRoot ? height : 0f, false);
        }

        public struct Hierarchy
        {
            private readonly VisualElement owner;

            internal Hierarchy(VisualElement owner) { this.owner = owner; }

            public int childCount => owner.children.Count;
            public VisualElement this[int index] => owner.children[index];

            public void Add(VisualElement child) => Insert(owner.children.Count, child);

            public void Insert(int index, VisualElement child)
            {
                child.RemoveFromHierarchy();
                // An index past the end is clamped to append, so Insert(99, child) on two children
                // places it third.
                owner.children.Insert(Math.Min(index, owner.children.Count), child);
                child.parent = owner;
            }
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button() { focusable = true; }

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent) clicked?.Invoke();
        }
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement element)) return false;
            element.RegisterCallback(callback);
            return true;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement element)) return false;
            element.UnregisterCallback(callback);
            return true;
        }
    }

    /// <summary>A change of value raises ChangeEvent; SetValueWithoutNotify does not.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        private TValueType rawValue;

        public virtual TValueType value
        {
            get => rawValue;
            set
            {
                TValueType newValue = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(rawValue, newValue)) return;
                TValueType previous = rawValue;
                rawValue = newValue;
                SendEvent(ChangeEvent<TValueType>.GetPooled(previous, newValue));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) => rawValue = Coerce(newValue);

        protected virtual TValueType Coerce(TValueType v) => v;
    }

    public class TextField : BaseField<string>
    {
        public bool isPasswordField { get; set; }
        public int maxLength { get; set; } = -1;

        public TextField() { focusable = true; SetValueWithoutNotify(""); }

        protected override string Coerce(string v)
        {
            v = v ?? "";
            return maxLength >= 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        }
    }

    public class Toggle : BaseField<bool>
    {
        public Toggle() { focusable = true; }

        protected override void ExecuteDefaultAction(EventBase evt)
        {
            if (evt is ClickEvent) value = !value;
        }
    }

    public class SliderInt : BaseField<int>
    {
        public int lowValue { get; set; }
        public int highValue { get; set; } = 10;

        public SliderInt() { focusable = true; }

        protected override int Coerce(int v) => Math.Max(Math.Min(lowValue, highValue), Math.Min(Math.Max(lowValue, highValue), v));
    }

    public class DropdownField : BaseField<string>
    {
        public List<string> choices { get; set; } = new List<string>();

        public DropdownField() { focusable = true; }
    }

    public class ScrollView : VisualElement
    {
        private readonly VisualElement content = new VisualElement { name = "unity-content-container" };

        public ScrollView() { hierarchy.Add(content); }
        public ScrollView(ScrollViewMode scrollViewMode) : this() { mode = scrollViewMode; }

        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public Vector2 scrollOffset { get; set; }
        public override VisualElement contentContainer => content;

        public void ScrollTo(VisualElement child)
        {
            // The offset is always set to the child's top relative to the content, and x is reset
            // to 0. Unity's ScrollTo only scrolls as far as needed to bring the child into view.
            if (child != null && content.Contains(child)) scrollOffset = new Vector2(0f, child.worldBound.y - content.worldBound.y);
        }
    }

    #endregion

    #region Queries

    public sealed class UQueryBuilder<T> where T : VisualElement
    {
        private readonly List<T> matches;

        internal UQueryBuilder(List<T> matches) { this.matches = matches; }

        public List<T> ToList() => matches.ToList();
        public T First() => matches.FirstOrDefault();
        public void ForEach(Action<T> funcCall) => matches.ForEach(funcCall);
    }

    public static class UQueryExtensions
    {
        public static T Q<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement =>
            e.Query<T>(name, className).First();

        /// <summary>Depth-first, the element itself included, over the whole hierarchy.</summary>
        public static UQueryBuilder<T> Query<T>(this VisualElement e, string name = null, string className = null) where T : VisualElement
        {
            var matches = new List<T>();
            // Matches are collected when Query is called, while Unity's query searches when it is
            // enumerated, so elements added between Query and ToList are missed here.
            Collect(e, name, className, matches);
            return new UQueryBuilder<T>(matches);
        }

        private static void Collect<T>(VisualElement e, string name, string className, List<T> matches) where T : VisualElement
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className))) matches.Add(t);
            for (int i = 0; i < e.hierarchy.childCount; i++) Collect(e.hierarchy[i], name, className, matches);
        }
    }

    #endregion

    #region Documents

    public sealed class PanelSettings : Object
    {
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPixelSize;
        public float scale { get; set; } = 1f;
    }

    /// <summary>A view loaded from a .uxml file with VisualTreeAsset.Load (this stand-in's loader).</summary>
    public sealed class VisualTreeAsset : Object
    {
        internal string path;

        public static VisualTreeAsset Load(string path) => new VisualTreeAsset { path = path, name = System.IO.Path.GetFileNameWithoutExtension(path) };

        public void CloneTree(VisualElement target) => UxmlLoader.Load(path, target);
    }

    /// <summary>Builds its panel's tree from visualTreeAsset when it is enabled.</summary>
    public sealed class UIDocument : MonoBehaviour
    {
        private Panel documentPanel;

        public VisualTreeAsset visualTreeAsset { get; set; }
        public PanelSettings panelSettings { get; set; }

        public VisualElement rootVisualElement
        {
            get
            {
                if (documentPanel == null && isActiveAndEnabled) CreatePanel();
                return documentPanel?.visualTree;
            }
        }

        /// <summary>The element that has focus in this document's panel (key events go there).</summary>
        public VisualElement focusedElement => documentPanel?.focusedElement;

        private void OnEnable()
        {
            if (documentPanel == null) CreatePanel();
        }

        private void OnDisable()
        {
            documentPanel?.Release();
            documentPanel = null;
        }

        private void CreatePanel()
        {
            documentPanel = new Panel(panelSettings);
            visualTreeAsset?.CloneTree(documentPanel.visualTree);
            documentPanel.visualTree.Resolve(Screen.width, Screen.height, true);
        }
    }

    #endregion
}
