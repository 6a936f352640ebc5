using UnityEngine;
using UnityEngine.UI;

namespace Game.App.Screens
{
    /// <summary>
    /// Adds the tutorial button to Home; it opens the character list guide page over Home, and the
    /// page's close button removes it.
    /// </summary>
    public static class TutorialScreenRuntime
    {
        private const string ButtonName = "TutorialButton";
        private const string PageName = "CharacterListGuide";

        /// <summary>
        /// Adds the button once; later calls find it and do nothing.
        /// </summary>
        public static void EnsureHomeButton(Transform homeRoot)
        {
            if (homeRoot.Find(ButtonName) != null) return;
            Button button = CreateButton(homeRoot, ButtonName, "チュートリアル", new Vector2(-20f, -20f));
            button.onClick.AddListener(() => OpenGuide(homeRoot));
        }

        private static void OpenGuide(Transform homeRoot)
        {
            if (homeRoot.Find(PageName) != null) return;
            // The page builds its scroll view in Awake, inside its margins; the close button sits
            // in the top margin.
            GameObject page = new GameObject(PageName, typeof(RectTransform), typeof(Image), typeof(CharacterListGuidePage));
            page.transform.SetParent(homeRoot, false);
            RectTransform rect = (RectTransform)page.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            page.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.85f);
            Button close = CreateButton(page.transform, "CloseButton", "閉じる", new Vector2(-16f, -10f));
            close.onClick.AddListener(() => Object.Destroy(page));
            page.transform.SetAsLastSibling();
        }

        /// <summary>
        /// A labelled button in the parent's top-right corner.
        /// </summary>
        private static Button CreateButton(Transform parent, string name, string label, Vector2 position)
        {
            GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)buttonObject.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
            rect.sizeDelta = new Vector2(220f, 70f);
            rect.anchoredPosition = position;

            GameObject textObject = new GameObject("Text", typeof(RectTransform), typeof(Text));
            textObject.transform.SetParent(buttonObject.transform, false);
            RectTransform textRect = (RectTransform)textObject.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;
            Text text = textObject.GetComponent<Text>();
            text.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            text.text = label;
            text.fontSize = 28;
            text.alignment = TextAnchor.MiddleCenter;
            text.color = Color.black;
            return buttonObject.GetComponent<Button>();
        }
    }
}
