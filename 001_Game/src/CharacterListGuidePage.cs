/*
 * Builds a scrolling view at runtime. It holds a ScrollRect, a masked viewport and a content rect
 * whose stretched image shows a texture from Resources. The content is sized to the viewport width
 * and keeps the texture's aspect. Tapping the image toggles a zoom that widens the content by
 * zoomScale and turns on horizontal scrolling. Build runs once, from Awake or a later OnEnable.
 * Layout is refreshed a frame after enabling or resizing so rect sizes are settled.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// チュートリアル用キャラ一覧画像の表示・拡大ページ本体。
/// 画像は Resources/Tutorial/CharacterListGuide.png に置く。
/// </summary>
[DisallowMultipleComponent]
public sealed class CharacterListGuidePage : MonoBehaviour
{
    [Header("表示領域（未指定ならこのオブジェクト全体）")]
    [SerializeField] private RectTransform displayRoot;

    [Header("画像")]
    [SerializeField] private string resourcesPath = "Tutorial/CharacterListGuide";

    [Header("余白")]
    [SerializeField] private float leftMargin = 16f;
    [SerializeField] private float rightMargin = 16f;
    [SerializeField] private float topMargin = 90f;
    [SerializeField] private float bottomMargin = 70f;

    [Header("タップ拡大")]
    [Range(1.1f, 3f)]
    [SerializeField] private float zoomScale = 1.65f;

    private ScrollRect scrollRect;
    private RectTransform viewport;
    private RectTransform content;
    private RawImage guideImage;
    private Texture2D guideTexture;
    private bool zoomed;
    /// <summary>
    /// Stays false if the root or texture is missing, so OnEnable retries Build; once true, a
    /// second hierarchy is never created.
    /// </summary>
    private bool built;

    private void Awake()
    {
        Build();
    }

    private void OnEnable()
    {
        if (!built)
        {
            Build();
        }

        // Passes true, so each time the page is shown it starts scrolled to the top.
        StartCoroutine(RefreshNextFrame(true));
    }

    private void OnRectTransformDimensionsChange()
    {
        // Resizes can arrive before Build or while inactive; starting a coroutine then is skipped.
        if (built && isActiveAndEnabled)
        {
            StartCoroutine(RefreshNextFrame(false));
        }
    }

    private void Build()
    {
        if (built)
        {
            return;
        }

        RectTransform root = displayRoot != null ? displayRoot : transform as RectTransform;
        if (root == null)
        {
            Debug.LogError("[CharacterListGuidePage] RectTransform が見つかりません。", this);
            return;
        }

        guideTexture = Resources.Load<Texture2D>(resourcesPath);
        if (guideTexture == null)
        {
            Debug.LogError("[CharacterListGuidePage] 画像が見つかりません: Resources/" + resourcesPath + ".png", this);
            return;
        }

        GameObject scrollObject = new GameObject(
            "CharacterListGuideScroll",
            typeof(RectTransform),
            typeof(ScrollRect));

        RectTransform scrollRectTransform = scrollObject.GetComponent<RectTransform>();
        scrollRectTransform.SetParent(root, false);
        scrollRectTransform.anchorMin = Vector2.zero;
        scrollRectTransform.anchorMax = Vector2.one;
        scrollRectTransform.pivot = new Vector2(0.5f, 0.5f);
        scrollRectTransform.offsetMin = new Vector2(leftMargin, bottomMargin);
        scrollRectTransform.offsetMax = new Vector2(-rightMargin, -topMargin);

        scrollRect = scrollObject.GetComponent<ScrollRect>();
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.inertia = true;
        scrollRect.decelerationRate = 0.135f;
        scrollRect.scrollSensitivity = 45f;

        GameObject viewportObject = new GameObject(
            "Viewport",
            typeof(RectTransform),
            typeof(Image),
            typeof(RectMask2D));

        viewport = viewportObject.GetComponent<RectTransform>();
        viewport.SetParent(scrollRectTransform, false);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = Vector2.zero;
        viewport.offsetMax = Vector2.zero;

        Image viewportImage = viewportObject.GetComponent<Image>();
        // Almost invisible, yet still a raycast target, so drags on empty viewport space reach the
        // ScrollRect.
        viewportImage.color = new Color(1f, 1f, 1f, 0.001f);
        viewportImage.raycastTarget = true;

        GameObject contentObject = new GameObject("Content", typeof(RectTransform));
        content = contentObject.GetComponent<RectTransform>();
        content.SetParent(viewport, false);
        // Anchored and pivoted at top centre, so extra height extends downward and zoomed width
        // spreads equally left and right.
        content.anchorMin = new Vector2(0.5f, 1f);
        content.anchorMax = new Vector2(0.5f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;

        GameObject imageObject = new GameObject(
            "GuideImage",
            typeof(RectTransform),
            typeof(RawImage),
            typeof(Button));

        RectTransform imageRect = imageObject.GetComponent<RectTransform>();
        imageRect.SetParent(content, false);
        // Stretched over the content, so sizing the content in RefreshLayout also sizes the image.
        imageRect.anchorMin = Vector2.zero;
        imageRect.anchorMax = Vector2.one;
        imageRect.offsetMin = Vector2.zero;
        imageRect.offsetMax = Vector2.zero;

        guideImage = imageObject.GetComponent<RawImage>();
        guideImage.texture = guideTexture;
        guideImage.color = Color.white;
        guideImage.raycastTarget = true;

        Button button = imageObject.GetComponent<Button>();
        // No transition, so tapping only toggles zoom without tinting the image.
        button.transition = Selectable.Transition.None;
        button.targetGraphic = guideImage;
        button.onClick.AddListener(ToggleZoom);

        scrollRect.viewport = viewport;
        scrollRect.content = content;

        built = true;
    }

    private System.Collections.IEnumerator RefreshNextFrame(bool moveToTop)
    {
        // Waits one frame so the viewport rect reflects the layout pass before it is measured.
        yield return null;
        Canvas.ForceUpdateCanvases();
        RefreshLayout(moveToTop);
    }

    private void RefreshLayout(bool moveToTop)
    {
        if (!built || viewport == null || content == null || guideTexture == null)
        {
            return;
        }

        float viewportWidth = viewport.rect.width;
        // A viewport not yet laid out is skipped; a later dimension change triggers another
        // refresh.
        if (viewportWidth <= 1f)
        {
            return;
        }

        // Example: a 360-wide viewport and a 1000×3000 texture give 360×1080 content, or 594×1782
        // when zoomed at 1.65.
        float contentWidth = viewportWidth * (zoomed ? zoomScale : 1f);
        float aspect = (float)guideTexture.height / guideTexture.width;
        float contentHeight = contentWidth * aspect;

        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, contentWidth);
        content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, contentHeight);

        scrollRect.horizontal = zoomed;
        scrollRect.vertical = true;

        // Leaving zoom resets any sideways offset left from panning and keeps the vertical one.
        if (!zoomed)
        {
            content.anchoredPosition = new Vector2(0f, content.anchoredPosition.y);
            scrollRect.horizontalNormalizedPosition = 0.5f;
        }

        if (moveToTop)
        {
            scrollRect.verticalNormalizedPosition = 1f;
        }
    }

    /// <summary>
    /// Refreshes immediately rather than next frame, since the viewport itself has not changed
    /// size. Zooming in centres horizontally so the middle of the wider image stays in view.
    /// </summary>
    private void ToggleZoom()
    {
        zoomed = !zoomed;
        RefreshLayout(false);

        if (zoomed)
        {
            scrollRect.horizontalNormalizedPosition = 0.5f;
        }
    }
}
