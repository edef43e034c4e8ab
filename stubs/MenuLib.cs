// Stand-in for MenuLib, the menu library: a popup page whose scroll view keeps its elements in order,
// and the toggles, sliders, labels and spacers that MenuAPI makes. Nothing is drawn: each element
// prints as a line, and SetState / SetValue are the clicks.
using System;
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace MenuLib.MonoBehaviors
{
    public abstract class REPOElement : MonoBehaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
        protected string Text => gameObject.name.Replace('\n', ' ');
    }

    public class REPOLabel : REPOElement
    {
        public override string ToString() => "label  " + Text;
    }

    public class REPOSpacer : REPOElement
    {
        public override string ToString() => "spacer";
    }

    public class REPOToggle : REPOElement
    {
        internal Action<bool> onToggle;
        public bool state;

        public void SetState(bool state, bool invokeCallback)
        {
            this.state = state;
            if (invokeCallback) onToggle?.Invoke(state);
        }

        public override string ToString() => $"toggle {Text}: {(state ? "on" : "off")}";
    }

    public class REPOSlider : REPOElement
    {
        internal Action<float> onValueChanged;
        public float min, max, value;
        public int precision;

        public void SetValue(float value, bool invokeCallback)
        {
            this.value = (float)Math.Round(Math.Clamp(value, min, max), precision);
            if (invokeCallback) onValueChanged?.Invoke(this.value);
        }

        public override string ToString() => $"slider {Text} ({min}-{max}): {value}";
    }

    public class REPOPopupPage : MonoBehaviour
    {
        private readonly Transform scrollView = new GameObject("Scroll View", typeof(RectTransform)).transform;
        private readonly List<REPOElement> elements = new();

        public IReadOnlyList<REPOElement> Elements => elements;

        /// <summary>
        /// topPadding and bottomPadding are ignored; MenuLib uses them to space the element within
        /// the scroll view.
        /// </summary>
        public void AddElementToScrollView(Func<Transform, RectTransform> builder, float topPadding = 0f, float bottomPadding = 0f) =>
            elements.Add(builder(scrollView).GetComponent<REPOElement>());
    }
}

namespace MenuLib
{
    public static class MenuAPI
    {
        private static T Create<T>(string text, Transform parent) where T : REPOElement
        {
            var obj = new GameObject(text, typeof(RectTransform));
            obj.transform.parent = parent;
            return obj.AddComponent<T>();
        }

        /// <summary>
        /// localPosition and both button texts are ignored here; MenuLib places the toggle at
        /// localPosition and labels its two buttons with those texts.
        /// </summary>
        public static REPOToggle CreateREPOToggle(string text, Action<bool> onToggle, Transform parent, Vector2 localPosition = default,
            string leftButtonText = "ON", string rightButtonText = "OFF", bool defaultValue = false)
        {
            var toggle = Create<REPOToggle>(text, parent);
            (toggle.onToggle, toggle.state) = (onToggle, defaultValue);
            return toggle;
        }

        public static REPOSlider CreateREPOSlider(string text, string description, Action<int> onValueChanged, Transform parent,
            Vector2 localPosition, int min, int max, int defaultValue, string prefix, string postfix) =>
            CreateREPOSlider(text, description, value => onValueChanged((int)value), parent, localPosition, min, max, 0, defaultValue, prefix, postfix);

        public static REPOSlider CreateREPOSlider(string text, string description, Action<float> onValueChanged, Transform parent,
            Vector2 localPosition, float min, float max, int precision, float defaultValue, string prefix, string postfix)
        {
            var slider = Create<REPOSlider>(text, parent);
            (slider.onValueChanged, slider.min, slider.max, slider.precision, slider.value) = (onValueChanged, min, max, precision, defaultValue);
            return slider;
        }

        public static REPOLabel CreateREPOLabel(string text, Transform parent, Vector2 localPosition = default) => Create<REPOLabel>(text, parent);

        public static REPOSpacer CreateREPOSpacer(Transform parent, Vector2 localPosition = default, Vector2 size = default) =>
            Create<REPOSpacer>("Spacer", parent);
    }
}
