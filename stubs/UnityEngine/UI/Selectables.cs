// Stand-in for Unity's UI controls (not Unity): Button, Slider, InputField keep their values and raise the events the game listens to.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, disabledColor;
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint }

        public bool interactable = true;
        public Graphic targetGraphic;
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors;

        /// <summary>Interactable and not turned off by a CanvasGroup above it.</summary>
        public virtual bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g == null || !g.enabled) continue;
                if (!g.interactable) return false;
                if (g.ignoreParentGroups) break;
            }
            return true;
        }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>
        /// The event data is ignored, so a click with any mouse button invokes onClick; Unity's
        /// Button reacts only to the left button.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        [Serializable]
        public class SliderEvent : UnityEvent<float> { }

        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField] private float m_Value;

        public virtual float value
        {
            get => m_Value;
            set => Set(value, true);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            // Values clamp to 0..1, Unity's default range; this stub has no settable minValue,
            // maxValue or wholeNumbers.
            float v = Mathf.Clamp01(input);
            if (v == m_Value) return;
            m_Value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    /// <summary>Raises no events: the game listens to none of them.</summary>
    public class InputField : Selectable
    {
        public Text textComponent;
        public Graphic placeholder;
        public int characterLimit;
        [SerializeField] private string m_Text = "";

        public string text
        {
            get => m_Text;
            set => SetTextWithoutNotify(value);
        }

        public void SetTextWithoutNotify(string input)
        {
            input ??= "";
            if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
            if (input == m_Text) return;
            m_Text = input;
            if (textComponent != null) textComponent.text = input;
            if (placeholder != null) placeholder.enabled = input.Length == 0;
        }
    }
}
