// Small working replacement for BoneLib's BoneMenu: pages and elements keep what the mod gives them,
// and the host lists them and uses them as the player would (press, toggle, slide, type, answer).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color) { ElementName = name; ElementColor = color; }
        public string ElementName { get; }
        public Color ElementColor { get; }
        public string ElementTooltip { get; private set; }

        public Element SetTooltip(string tooltip)
        {
            ElementTooltip = tooltip;
            return this;
        }
    }

    /// <summary>An element holding one value; setting it reports the new value to the mod.</summary>
    public abstract class ValueElement<T> : Element
    {
        private readonly Action<T> _callback;
        protected ValueElement(string name, Color color, T value, Action<T> callback) : base(name, color) { Value = value; _callback = callback; }
        public T Value { get; private set; }
        public virtual void SetValue(T value) { Value = value; _callback?.Invoke(value); }
    }

    public sealed class BoolElement : ValueElement<bool>
    {
        internal BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color, value, callback) { }
    }

    public sealed class FloatElement : ValueElement<float>
    {
        internal FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback) : base(name, color, value, callback)
        {
            Increment = increment; MinValue = min; MaxValue = max;
        }
        public float Increment { get; }
        public float MinValue { get; }
        public float MaxValue { get; }
        /// <summary>A slider stays within its range.</summary>
        public override void SetValue(float value) => base.SetValue(Mathf.Clamp(value, MinValue, MaxValue));
    }

    public sealed class StringElement : ValueElement<string>
    {
        internal StringElement(string name, Color color, string value, Action<string> callback) : base(name, color, value, callback) { }
    }

    public sealed class FunctionElement : Element
    {
        private readonly Action _callback;
        internal FunctionElement(string name, Color color, Action callback) : base(name, color) { _callback = callback; }
        public void Press() => _callback?.Invoke();
    }

    public sealed class PageLinkElement : Element
    {
        internal PageLinkElement(Page page) : base(page.Name, page.Color) { LinkedPage = page; }
        public Page LinkedPage { get; }
    }

    public sealed class Page
    {
        private readonly List<Element> _elements = new List<Element>();

        private Page(string name, Color color, Page parent) { Name = name; Color = color; Parent = parent; }

        public static Page Root { get; } = new Page("Root", Color.white, null);

        public string Name { get; }
        public Color Color { get; }
        public Page Parent { get; }
        public IReadOnlyList<Element> Elements => _elements;

        /// <summary>
        /// maxElements is ignored here, so every element stays on one page. BoneLib uses it to
        /// split a long page into several.
        /// </summary>
        public Page CreatePage(string name, Color color, int maxElements = 0, bool createLink = true)
        {
            var page = new Page(name, color, this);
            if (createLink) _elements.Add(new PageLinkElement(page));
            return page;
        }

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback) => Add(new BoolElement(name, color, startingValue, callback));
        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float minValue, float maxValue, Action<float> callback) =>
            Add(new FloatElement(name, color, startingValue, increment, minValue, maxValue, callback));
        public StringElement CreateString(string name, Color color, string startingValue, Action<string> callback) => Add(new StringElement(name, color, startingValue, callback));
        public FunctionElement CreateFunction(string name, Color color, Action callback) => Add(new FunctionElement(name, color, callback));

        private T Add<T>(T element) where T : Element
        {
            _elements.Add(element);
            return element;
        }

        internal void RemoveLink(Page page) => _elements.RemoveAll(e => e is PageLinkElement link && link.LinkedPage == page);
    }

    public sealed class Dialog
    {
        private readonly Action _confirm, _deny;
        internal Dialog(string title, string message, Action confirm, Action deny) { Title = title; Message = message; _confirm = confirm; _deny = deny; }
        public string Title { get; }
        public string Message { get; }

        /// <summary>The player's answer closes the dialog and runs its callback.</summary>
        public void Answer(bool yes)
        {
            Menu.CurrentDialog = null;
            (yes ? _confirm : _deny)?.Invoke();
        }
    }

    public static class Menu
    {
        public static Page CurrentPage { get; private set; }
        public static Dialog CurrentDialog { get; internal set; }

        /// <summary>
        /// The icon is ignored here, and nothing is shown. The dialog is only kept until the host
        /// answers it.
        /// </summary>
        public static void DisplayDialog(string title, string message, UnityEngine.Object icon = null, Action confirmAction = null, Action denyAction = null) =>
            CurrentDialog = new Dialog(title, message, confirmAction, denyAction);

        public static void DestroyPage(Page page)
        {
            page?.Parent?.RemoveLink(page);
            if (CurrentPage == page) CurrentPage = page.Parent;
        }

        public static void OpenPage(Page page) => CurrentPage = page;
    }
}
