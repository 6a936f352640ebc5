/*
 * Shows animated full-screen banners when battle traits activate, one at a time, on an overlay
 * canvas the class builds in code on first use. The static Show lazily creates one shared
 * component, which enqueues a title/detail request and starts a queue-draining coroutine if none
 * is running. That coroutine dequeues each request in order, writes its text and plays one
 * fade-in, pop, hold and fade-out cycle before taking the next, so banners never overlap. Other
 * coroutines can yield on WaitUntilHiddenTask to wait until the queue is empty and the overlay has
 * faded out.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.Runtime.Battle
{
    public sealed class BattleTraitActivationBannerRuntime : MonoBehaviour
    {
        /// <summary>
        /// The shared banner, null until the first Show. Unity's == on components treats a
        /// destroyed one as null, so EnsureInstance would then create a fresh one.
        /// </summary>
        private static BattleTraitActivationBannerRuntime _instance;

        /// <summary>
        /// Requests wait here while another banner plays; the queue is first-in first-out, so
        /// banners appear in the order Show was called.
        /// </summary>
        private readonly Queue<BannerRequest> _pendingBanners = new Queue<BannerRequest>();

        private CanvasGroup _canvasGroup;
        private RectTransform _bannerRoot;
        private Text _titleText;
        private Text _detailText;
        /// <summary>
        /// Set while PlayQueueRoutine runs and cleared when it ends; ShowInternal reads it to avoid
        /// starting a second drain loop.
        /// </summary>
        private Coroutine _playCoroutine;

        /// <summary>
        /// An empty or whitespace title falls back to the default title text, and an empty detail
        /// hides the detail line (see ApplyRequest).
        /// </summary>
        public static void Show(string title, string detail = "")
        {
            EnsureInstance();
            _instance.ShowInternal(title, detail);
        }

        /// <summary>
        /// Yields a frame at a time while a banner plays, requests are queued, or the overlay is
        /// still visible; alpha at or below 0.001 counts as hidden. If no banner was ever shown, it
        /// ends at once.
        /// </summary>
        public static IEnumerator WaitUntilHiddenTask()
        {
            while (_instance != null && (_instance._playCoroutine != null || _instance._pendingBanners.Count > 0 || (_instance._canvasGroup != null && _instance._canvasGroup.alpha > 0.001f)))
                yield return null;
        }

        /// <summary>
        /// Creates the host GameObject and builds its UI only once; later calls reuse the existing
        /// instance.
        /// </summary>
        private static void EnsureInstance()
        {
            if (_instance != null)
                return;

            GameObject root = new GameObject("RuntimeTraitActivationBanner");
            _instance = root.AddComponent<BattleTraitActivationBannerRuntime>();
            _instance.BuildUI();
        }

        /// <summary>
        /// Builds the hierarchy root canvas, full-screen tinted overlay, centred 920x250 panel,
        /// then the title and detail texts inside it. Every graphic has raycastTarget off and the
        /// CanvasGroup does not block raycasts, so the banner never takes input meant for the game
        /// beneath.
        /// </summary>
        private void BuildUI()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with a lower order.
            canvas.sortingOrder = 1200;

            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With a portrait reference and a match of 0.5, width and height weigh equally, so a
            // 2160x3840 screen scales the whole banner by 2.
            scaler.referenceResolution = new Vector2(1080f, 1920f);
            scaler.matchWidthOrHeight = 0.5f;

            gameObject.AddComponent<GraphicRaycaster>();

            _canvasGroup = gameObject.AddComponent<CanvasGroup>();
            // Starts invisible; PlaySingleRoutine drives alpha from here on.
            _canvasGroup.alpha = 0f;
            _canvasGroup.interactable = false;
            _canvasGroup.blocksRaycasts = false;

            GameObject overlay = new GameObject("Overlay");
            overlay.transform.SetParent(transform, false);
            RectTransform overlayRect = overlay.AddComponent<RectTransform>();
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;

            Image overlayImage = overlay.AddComponent<Image>();
            overlayImage.color = new Color(0f, 0f, 0f, 0.15f);
            overlayImage.raycastTarget = false;

            GameObject banner = new GameObject("Banner");
            banner.transform.SetParent(overlay.transform, false);
            _bannerRoot = banner.AddComponent<RectTransform>();
            _bannerRoot.anchorMin = new Vector2(0.5f, 0.5f);
            _bannerRoot.anchorMax = new Vector2(0.5f, 0.5f);
            _bannerRoot.pivot = new Vector2(0.5f, 0.5f);
            _bannerRoot.sizeDelta = new Vector2(920f, 250f);
            _bannerRoot.anchoredPosition = new Vector2(0f, 0f);

            Image bannerImage = banner.AddComponent<Image>();
            bannerImage.color = new Color(0.05f, 0.05f, 0.08f, 0.82f);
            bannerImage.raycastTarget = false;

            GameObject titleObject = new GameObject("Title");
            titleObject.transform.SetParent(banner.transform, false);
            RectTransform titleRect = titleObject.AddComponent<RectTransform>();
            titleRect.anchorMin = new Vector2(0.5f, 0.5f);
            titleRect.anchorMax = new Vector2(0.5f, 0.5f);
            titleRect.pivot = new Vector2(0.5f, 0.5f);
            titleRect.sizeDelta = new Vector2(840f, 120f);
            titleRect.anchoredPosition = new Vector2(0f, 28f);

            _titleText = titleObject.AddComponent<Text>();
            _titleText.alignment = TextAnchor.MiddleCenter;
            _titleText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _titleText.fontSize = 66;
            // Best fit shrinks long titles as far as size 34 rather than letting them spill out of
            // the 840-wide rect.
            _titleText.resizeTextForBestFit = true;
            _titleText.resizeTextMinSize = 34;
            _titleText.resizeTextMaxSize = 66;
            _titleText.fontStyle = FontStyle.Bold;
            _titleText.text = "特性発動！";
            _titleText.color = new Color(1f, 0.92f, 0.25f, 1f);
            _titleText.raycastTarget = false;

            Outline titleOutline = titleObject.AddComponent<Outline>();
            titleOutline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            titleOutline.effectDistance = new Vector2(5f, -5f);

            // An orange shadow offset 10 units down sits under the black outline and gives the
            // title a second, coloured edge.
            Shadow titleShadow = titleObject.AddComponent<Shadow>();
            titleShadow.effectColor = new Color(1f, 0.45f, 0f, 0.8f);
            titleShadow.effectDistance = new Vector2(0f, -10f);

            GameObject detailObject = new GameObject("Detail");
            detailObject.transform.SetParent(banner.transform, false);
            RectTransform detailRect = detailObject.AddComponent<RectTransform>();
            detailRect.anchorMin = new Vector2(0.5f, 0.5f);
            detailRect.anchorMax = new Vector2(0.5f, 0.5f);
            detailRect.pivot = new Vector2(0.5f, 0.5f);
            detailRect.sizeDelta = new Vector2(820f, 70f);
            detailRect.anchoredPosition = new Vector2(0f, -64f);

            _detailText = detailObject.AddComponent<Text>();
            _detailText.alignment = TextAnchor.MiddleCenter;
            _detailText.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            _detailText.fontSize = 36;
            _detailText.resizeTextForBestFit = true;
            _detailText.resizeTextMinSize = 24;
            _detailText.resizeTextMaxSize = 36;
            _detailText.fontStyle = FontStyle.Bold;
            _detailText.text = string.Empty;
            _detailText.color = new Color(1f, 1f, 1f, 0.98f);
            _detailText.raycastTarget = false;

            Outline detailOutline = detailObject.AddComponent<Outline>();
            detailOutline.effectColor = new Color(0f, 0f, 0f, 0.95f);
            detailOutline.effectDistance = new Vector2(3f, -3f);

            gameObject.SetActive(true);
        }

        private void ShowInternal(string title, string detail)
        {
            if (_titleText == null)
                BuildUI();

            _pendingBanners.Enqueue(new BannerRequest(title, detail));

            // A running drain loop will pick up the new request on its next pass, so a loop is
            // started only when idle.
            if (_playCoroutine != null)
                return;

            _playCoroutine = StartCoroutine(PlayQueueRoutine());
        }

        private IEnumerator PlayQueueRoutine()
        {
            // Count is checked again after each banner, so requests added during playback play in
            // the same run.
            while (_pendingBanners.Count > 0)
            {
                BannerRequest request = _pendingBanners.Dequeue();
                ApplyRequest(request);
                yield return StartCoroutine(PlaySingleRoutine());
            }

            // Cleared only once the queue is empty, which lets ShowInternal start a new loop and
            // WaitUntilHiddenTask finish.
            _playCoroutine = null;
        }

        private void ApplyRequest(BannerRequest request)
        {
            // Null, empty or whitespace titles show the default title text.
            _titleText.text = string.IsNullOrWhiteSpace(request.Title) ? "特性発動！" : request.Title;
            bool hasDetail = !string.IsNullOrWhiteSpace(request.Detail);
            _detailText.text = hasDetail ? request.Detail : string.Empty;
            // The detail object is deactivated when there is no detail, so only the title shows.
            _detailText.gameObject.SetActive(hasDetail);
        }

        /// <summary>
        /// One cycle lasts about 1.32 seconds: 0.12 to fade in while scaling from 0.78 to 1.08 and
        /// sliding down from y 26, 0.18 to settle to scale 1, a 0.80 hold, then 0.22 to fade out
        /// while growing to 1.03 and drifting to y -18. All timing uses unscaled time, so banners
        /// still play when Time.timeScale is 0 or slowed.
        /// </summary>
        private IEnumerator PlaySingleRoutine()
        {
            const float fadeInDuration = 0.12f;
            const float popDuration = 0.18f;
            const float holdDuration = 0.80f;
            const float fadeOutDuration = 0.22f;

            _canvasGroup.alpha = 0f;
            _bannerRoot.localScale = new Vector3(0.78f, 0.78f, 1f);
            _bannerRoot.anchoredPosition = new Vector2(0f, 26f);

            float t = 0f;
            while (t < fadeInDuration)
            {
                // Example: at t = 0.06, normalized is 0.5, giving alpha 0.5, scale 0.78 + 0.5 ×
                // 0.30 = 0.93 and y 13.
                float normalized = Mathf.Clamp01(t / fadeInDuration);
                _canvasGroup.alpha = normalized;
                _bannerRoot.localScale = Vector3.Lerp(new Vector3(0.78f, 0.78f, 1f), new Vector3(1.08f, 1.08f, 1f), normalized);
                _bannerRoot.anchoredPosition = Vector2.Lerp(new Vector2(0f, 26f), Vector2.zero, normalized);
                yield return null;
                // Time is added after the yield, so the first frame shows the exact start pose; a
                // long frame can end the loop early, which the snap after it covers.
                t += Time.unscaledDeltaTime;
            }

            // Snaps to the exact end pose, since the loop stops at whatever frame passes the
            // duration.
            _canvasGroup.alpha = 1f;
            _bannerRoot.localScale = new Vector3(1.08f, 1.08f, 1f);
            _bannerRoot.anchoredPosition = Vector2.zero;

            t = 0f;
            while (t < popDuration)
            {
                float normalized = Mathf.Clamp01(t / popDuration);
                _bannerRoot.localScale = Vector3.Lerp(new Vector3(1.08f, 1.08f, 1f), Vector3.one, normalized);
                yield return null;
                t += Time.unscaledDeltaTime;
            }

            _bannerRoot.localScale = Vector3.one;

            // The realtime wait keeps the hold unaffected by timeScale, like the frame loops.
            yield return new WaitForSecondsRealtime(holdDuration);

            t = 0f;
            while (t < fadeOutDuration)
            {
                float normalized = Mathf.Clamp01(t / fadeOutDuration);
                _canvasGroup.alpha = 1f - normalized;
                _bannerRoot.localScale = Vector3.Lerp(Vector3.one, new Vector3(1.03f, 1.03f, 1f), normalized);
                _bannerRoot.anchoredPosition = Vector2.Lerp(Vector2.zero, new Vector2(0f, -18f), normalized);
                yield return null;
                t += Time.unscaledDeltaTime;
            }

            // Returning to the resting pose gives the next request known start values, and alpha 0
            // lets WaitUntilHiddenTask end.
            _canvasGroup.alpha = 0f;
            _bannerRoot.localScale = Vector3.one;
            _bannerRoot.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Holds one pair of texts in the queue until the drain loop plays it.
        /// </summary>
        private sealed class BannerRequest
        {
            public readonly string Title;
            public readonly string Detail;

            public BannerRequest(string title, string detail)
            {
                Title = title;
                Detail = detail;
            }
        }
    }
}
