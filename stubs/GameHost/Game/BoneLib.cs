// Stand-in for BoneLib: the local player's rig, the gun hook, and the BoneMenu page tree whose
// elements the user presses or changes, which calls each element's callback.
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        /// <summary>Set by the game when the player's rig spawns.</summary>
        public static RigManager RigManager { get; set; }
        public static ControllerRig ControllerRig => RigManager == null ? null : RigManager.controllerRig;
        public static PhysicsRig PhysicsRig => RigManager == null ? null : RigManager.physicsRig;
        public static UIRig UIRig => RigManager == null ? null : RigManager.uiRig;
        public static Transform Head => ControllerRig == null ? null : ControllerRig.head;
        public static BaseController LeftController => ControllerRig == null ? null : ControllerRig.leftController;
        public static BaseController RightController => ControllerRig == null ? null : ControllerRig.rightController;
        public static Hand LeftHand => PhysicsRig == null ? null : PhysicsRig.leftHand;
        public static Hand RightHand => PhysicsRig == null ? null : PhysicsRig.rightHand;
        public static bool HandsExist => LeftHand != null && RightHand != null;
    }

    public static class Hooking
    {
        public static event Action<Gun> OnPostFireGun;
        internal static void PostFireGun(Gun gun) => OnPostFireGun?.Invoke(gun);
        internal static void Reset() => OnPostFireGun = null;
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; set; }
        public Color ElementColor { get; set; }
        public string Tooltip { get; private set; }
        public void SetTooltip(string tooltip) => Tooltip = tooltip;
    }

    public sealed class PageLinkElement : Element
    {
        internal PageLinkElement(Page page) : base(page.Name, page.Color) => LinkedPage = page;
        public Page LinkedPage { get; }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        internal FunctionElement(string name, Color color, Action callback) : base(name, color) => _callback = callback;
        /// <summary>The user presses the button.</summary>
        public void Press() => _callback?.Invoke();
    }

    /// <summary>An element with a value: the mod sets Value; the user's Change also calls back.</summary>
    public abstract class ValueElement<T> : Element
    {
        private readonly Action<T> _callback;
        protected ValueElement(string name, Color color, T value, Action<T> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }
        public T Value { get; set; }
        protected virtual T Bound(T value) => value;
        public void Change(T value)
        {
            Value = Bound(value);
            _callback?.Invoke(Value);
        }
    }

    public sealed class BoolElement : ValueElement<bool>
    {
        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color, value, callback) { }
    }

    public sealed class EnumElement : ValueElement<Enum>
    {
        internal EnumElement(string name, Color color, Enum value, Action<Enum> callback) : base(name, color, value, callback) { }
    }

    public sealed class FloatElement : ValueElement<float>
    {
        private readonly float _min, _max;
        internal FloatElement(string name, Color color, float value, float min, float max, Action<float> callback)
            : base(name, color, value, callback) { _min = min; _max = max; }
        protected override float Bound(float value) => Math.Clamp(value, _min, _max);
    }

    public sealed class IntElement : ValueElement<int>
    {
        private readonly int _min, _max;
        internal IntElement(string name, Color color, int value, int min, int max, Action<int> callback)
            : base(name, color, value, callback) { _min = min; _max = max; }
        protected override int Bound(int value) => Math.Clamp(value, _min, _max);
    }

    /// <summary>A menu page; past its element limit, further elements go to index pages.</summary>
    public sealed class Page
    {
        private readonly List<Element> _elements = new();
        private readonly List<Page> _indexPages = new();
        private readonly int _maxElements;

        private Page(string name, Color color, int maxElements) { Name = name; Color = color; _maxElements = maxElements; }

        /// <summary>Null until BoneMenu comes up; the host creates it after the mods load.</summary>
        public static Page Root { get; private set; }
        internal static void CreateRoot() => Root = new Page("BoneMenu", Color.white, 0);
        internal static void Reset() => Root = null;

        public string Name { get; set; }
        public Color Color { get; set; }
        public IReadOnlyList<Element> Elements => _elements;
        public IReadOnlyList<Page> IndexPages => _indexPages;

        private T Add<T>(T element) where T : Element
        {
            if (_maxElements <= 0 || _elements.Count < _maxElements) { _elements.Add(element); return element; }
            if (_indexPages.Count == 0 || _indexPages[^1]._elements.Count >= _maxElements)
                _indexPages.Add(new Page(Name, Color, _maxElements));
            _indexPages[^1]._elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color, int maxElements, bool createLink)
        {
            var page = new Page(name, color, maxElements);
            if (createLink) CreatePageLink(page);
            return page;
        }

        public PageLinkElement CreatePageLink(Page page) => Add(new PageLinkElement(page));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));
        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback) => Add(new BoolElement(name, color, value, callback));
        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback) => Add(new EnumElement(name, color, value, callback));
        /// <summary>
        /// The increment argument is ignored in this stub, so Change accepts any value between min
        /// and max; BoneLib's float element keeps the increment and steps its value by it.
        /// </summary>
        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement(name, color, value, min, max, callback));
        /// <summary>
        /// The increment is dropped here as well, so Change can set any whole number in range
        /// rather than only values reached in BoneLib's steps.
        /// </summary>
        public IntElement CreateInt(string name, Color color, int value, int increment, int min, int max, Action<int> callback) =>
            Add(new IntElement(name, color, value, min, max, callback));

        public void RemoveAll() { _elements.Clear(); _indexPages.Clear(); }

        /// <summary>The user's search: the first element with this name on this page, its index pages or the pages they link.</summary>
        public T Find<T>(string name) where T : Element => Find<T>(name, new HashSet<Page>());

        private T Find<T>(string name, HashSet<Page> visited) where T : Element
        {
            if (!visited.Add(this)) return null;
            foreach (var element in _elements) if (element is T match && element.ElementName == name) return match;
            foreach (var page in _indexPages.Concat(_elements.OfType<PageLinkElement>().Select(l => l.LinkedPage)))
                if (page.Find<T>(name, visited) is T found) return found;
            return null;
        }
    }

    public static class Menu
    {
        /// <summary>The page the user sees.</summary>
        public static Page CurrentPage { get; private set; }
        public static void OpenPage(Page page) => CurrentPage = page;
        internal static void Reset() => CurrentPage = null;
    }
}

namespace BoneLib.BoneMenu.UI
{
    public sealed class GUIMenu : MonoBehaviour
    {
        /// <summary>The open menu panel, when the game shows it.</summary>
        public static GUIMenu Instance { get; set; }
    }
}
