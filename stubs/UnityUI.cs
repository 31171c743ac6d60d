// Stand-in for Unity's UI (UnityEngine.UI): texts, sliders, toggles and buttons that hold their values
// and fire their events, and the layout components the panels set. Nothing is drawn.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text = "";
        public int fontSize;
        public Color color;
        public TextAnchor alignment;
        public Font font;
    }

    public class Slider : MonoBehaviour
    {
        private float _value;
        public float minValue, maxValue = 1f;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();

        /// <summary>Kept inside the range; a change calls the listeners.</summary>
        public float value
        {
            get => _value;
            set
            {
                // Math.Clamp throws ArgumentException when minValue is above maxValue, unlike
                // Unity's Slider, which clamps through Mathf.Clamp and never throws;
                // SetValueWithoutNotify below behaves the same way.
                float v = Math.Clamp(value, minValue, maxValue);
                if (v == _value)
                    return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(float v) => _value = Math.Clamp(v, minValue, maxValue);
    }

    public class Toggle : MonoBehaviour
    {
        private bool _isOn;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (value == _isOn)
                    return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool v) => _isOn = v;
    }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class ScrollRect : MonoBehaviour
    {
        public RectTransform content;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight, minHeight;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public bool childControlHeight, childControlWidth, childForceExpandHeight, childForceExpandWidth;
        public float spacing;
        public RectOffset padding;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, PreferredSize }
        public FitMode verticalFit;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white,
        };
    }
}
