/*
 * A button view with a label, an optional icon, a drawn border and an optional second label, built
 * around references set in the Inspector. Setup wires the click and text, and SetIcon,
 * SetIconBorder and SetSubLabel add to the look afterwards. The border and sub-label create their
 * child objects on first use and find them by name on later calls. SetImageBorder is static, so it
 * can put the same border on any Image.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.UI
{
    [DisallowMultipleComponent]
    public sealed class TextButtonView : MonoBehaviour
    {
        [SerializeField] private Button _button;
        [SerializeField] private Text _label;
        [SerializeField] private Image _icon;
        public RectTransform RectTransform { get { return transform as RectTransform; } }
        public Button Button { get { return _button; } }
        public Text Label { get { return _label; } }
        public Image Icon { get { return _icon; } }

        public void Setup(string label, Action clicked, bool interactable = true)
        {
            // Rich text is turned on so labels can carry markup such as colour tags; a null label
            // becomes empty.
            if (_label != null) { _label.supportRichText = true; _label.text = label ?? ""; }
            if (_button == null) return;
            // Old listeners are removed so a reused view does not fire earlier callbacks;
            // interactable is set even when no callback is given.
            _button.onClick.RemoveAllListeners();
            _button.interactable = interactable;
            if (clicked != null) _button.onClick.AddListener(() => clicked());
        }

        public void SetIcon(Sprite sprite, bool dark = false)
        {
            if (_icon == null) return;
            _icon.sprite = sprite;
            // A null sprite hides the icon rather than drawing an empty Image.
            _icon.enabled = sprite != null;
            _icon.preserveAspect = true;
            _icon.color = dark ? new Color(0.3f, 0.3f, 0.3f, 1f) : Color.white;
        }

        public void SetIconBorder(bool visible, Color color, float thickness = 3f)
        {
            SetImageBorder(_icon, visible, color, thickness);
        }

        public static void SetImageBorder(Image image, bool visible, Color color, float thickness = 3f)
        {
            if (image == null) return;
            // The border lives in a child named FavoriteBorder; finding it by name lets repeated
            // calls reuse it instead of adding more.
            Transform existing = image.transform.Find("FavoriteBorder");
            GameObject border;
            if (existing != null) border = existing.gameObject;
            else
            {
                border = new GameObject("FavoriteBorder", typeof(RectTransform));
                border.transform.SetParent(image.transform, false);
                RectTransform rect = border.GetComponent<RectTransform>();
                // Stretched to fill the image, so the edges sit on the image's own bounds.
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
                CreateBorderEdge(border.transform, "Top");
                CreateBorderEdge(border.transform, "Bottom");
                CreateBorderEdge(border.transform, "Left");
                CreateBorderEdge(border.transform, "Right");
            }
            border.SetActive(visible);
            // When hidden, the edges keep their old colour and size until the next visible call.
            if (!visible) return;
            // Each edge is a strip anchored to one side and inset by thickness; with 3, Top spans
            // the full width and is 3 units tall just inside the top edge.
            SetBorderEdge(border.transform.Find("Top"), color, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -thickness), Vector2.zero);
            SetBorderEdge(border.transform.Find("Bottom"), color, new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, thickness));
            SetBorderEdge(border.transform.Find("Left"), color, new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(thickness, 0f));
            SetBorderEdge(border.transform.Find("Right"), color, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-thickness, 0f), Vector2.zero);
        }

        private static void CreateBorderEdge(Transform parent, string name)
        {
            GameObject edge = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            edge.transform.SetParent(parent, false);
            // Edges do not take raycasts, so clicks pass through the border to whatever lies
            // beneath.
            edge.GetComponent<Image>().raycastTarget = false;
        }

        private static void SetBorderEdge(Transform edgeTransform, Color color, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            // Skips an edge child that cannot be found under the border.
            if (edgeTransform == null) return;
            (edgeTransform as RectTransform).anchorMin = anchorMin;
            (edgeTransform as RectTransform).anchorMax = anchorMax;
            (edgeTransform as RectTransform).offsetMin = offsetMin;
            (edgeTransform as RectTransform).offsetMax = offsetMax;
            edgeTransform.GetComponent<Image>().color = color;
        }

        public void SetSubLabel(string value, int fontSize = 16)
        {
            // Does nothing without the main label, since the font and colour are copied from it.
            if (_label == null) return;
            Transform existing = transform.Find("SubLabel");
            Text sub;
            if (existing != null) sub = existing.GetComponent<Text>();
            else
            {
                GameObject go = new GameObject("SubLabel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
                go.transform.SetParent(transform, false);
                sub = go.GetComponent<Text>();
                RectTransform rt = sub.rectTransform;
                // Placed in the lower-right area, from 58% to 96% of the width and 2% to 38% of
                // the height.
                rt.anchorMin = new Vector2(0.58f, 0.02f); rt.anchorMax = new Vector2(0.96f, 0.38f); rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            }
            sub.text = value ?? ""; sub.font = _label.font; sub.fontSize = fontSize; sub.fontStyle = FontStyle.Normal;
            // Best fit shrinks long text down to size 10 and never grows it beyond fontSize.
            sub.alignment = TextAnchor.LowerRight; sub.color = _label.color; sub.raycastTarget = false; sub.resizeTextForBestFit = true; sub.resizeTextMinSize = 10; sub.resizeTextMaxSize = fontSize;
        }
    }
}
