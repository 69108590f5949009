// Unity UI Toolkit 替身（UnityEngine.UIElements）：元素树、按名查找、启用状态、显示样式、值变化事件，
// 以及只认 src/UI/*.uxml 用到的标签和属性（name、text、label、style 的 display）的 UXML 读取。
// 不做布局和绘制；Button.Click 代替鼠标点击，由播放器替身和测试调用。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }

    public class IStyle
    {
        public DisplayStyle display { get; set; }
    }

    public class ChangeEvent<T>
    {
        public T previousValue { get; init; }
        public T newValue { get; init; }
    }

    public class VisualElementScheduler
    {
        /// <summary>
        /// Runs the action once on the next frame and returns nothing, unlike Unity, which returns
        /// a scheduled item that can be delayed or repeated.
        /// </summary>
        public void Execute(Action timerUpdateEvent) => PlayerLoop.Scheduled.Add(timerUpdateEvent);
    }

    public class VisualElement
    {
        readonly List<VisualElement> _children = new List<VisualElement>();
        readonly List<Delegate> _callbacks = new List<Delegate>();
        readonly HashSet<string> _classes = new HashSet<string>();

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public IStyle style { get; } = new IStyle();
        public VisualElementScheduler schedule { get; } = new VisualElementScheduler();
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);

        public IEnumerable<VisualElement> Children() => _children;

        public void Add(VisualElement child)
        {
            // The child is not removed from a previous parent's children here; Unity's Add
            // detaches it from its old parent first.
            child.parent = this;
            _children.Add(child);
        }

        public void Clear() => _children.Clear();

        public void SetEnabled(bool value) => enabledSelf = value;

        public void EnableInClassList(string className, bool enable)
        {
            if (enable)
                _classes.Add(className);
            else
                _classes.Remove(className);
        }

        public bool ClassListContains(string cls) => _classes.Contains(cls);

        // 和 Unity 一样先序遍历，包括自身
        public T Q<T>(string name) where T : VisualElement => SelfAndDescendants().OfType<T>().FirstOrDefault(e => e.name == name);

        IEnumerable<VisualElement> SelfAndDescendants() => _children.SelectMany(c => c.SelfAndDescendants()).Prepend(this);

        public void RegisterCallback<TEventType>(Action<TEventType> callback) => _callbacks.Add(callback);

        protected void SendEvent<TEventType>(TEventType evt)
        {
            foreach (var callback in _callbacks.OfType<Action<TEventType>>().ToList())
                callback(evt);
        }
    }

    public class TextElement : VisualElement
    {
        public string text { get; set; }
    }

    public class Label : TextElement { }

    public class Button : TextElement
    {
        public event Action clicked;

        // 禁用的按钮不响应点击
        public void Click()
        {
            if (enabledInHierarchy)
                clicked?.Invoke();
        }
    }

    public class BaseField<TValueType> : VisualElement
    {
        TValueType _value;
        public string label { get; set; }

        public TValueType value
        {
            get => _value;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(_value, value))
                    return;
                var previous = _value;
                _value = value;
                SendEvent(new ChangeEvent<TValueType> { previousValue = previous, newValue = value });
            }
        }

        public void SetValueWithoutNotify(TValueType newValue) => _value = newValue;
    }

    public class TextField : BaseField<string> { }

    public class Toggle : BaseField<bool> { }

    public class ProgressBar : VisualElement
    {
        public float value { get; set; }
    }

    public class ScrollView : VisualElement { }

    public class UIDocument : MonoBehaviour
    {
        VisualElement _root;
        public VisualTreeAsset visualTreeAsset { get; set; }
        /// <summary>
        /// Built on first access and never rebuilt, so assigning another visualTreeAsset later has
        /// no effect, unlike Unity's UIDocument.
        /// </summary>
        public VisualElement rootVisualElement => _root ??= visualTreeAsset.CloneTree();
    }

    public class VisualTreeAsset
    {
        readonly XElement _uxml;

        // 代替 Unity 的资源导入：直接读 UXML 文件
        public VisualTreeAsset(string uxmlPath) => _uxml = XElement.Load(uxmlPath);

        public VisualElement CloneTree() => Build(_uxml);

        static VisualElement Build(XElement node)
        {
            var type = Type.GetType("UnityEngine.UIElements." + node.Name.LocalName) ?? typeof(VisualElement);
            var element = (VisualElement)Activator.CreateInstance(type);
            element.name = (string)node.Attribute("name");
            foreach (var attribute in new[] { "text", "label" })
                type.GetProperty(attribute)?.SetValue(element, (string)node.Attribute(attribute));
            if (((string)node.Attribute("style"))?.Replace(" ", "").Contains("display:none") == true)
                element.style.display = DisplayStyle.None;
            foreach (var child in node.Elements())
                element.Add(Build(child));
            return element;
        }
    }
}
