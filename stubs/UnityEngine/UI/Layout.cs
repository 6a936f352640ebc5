// Stand-in for Unity's UI layout helpers (not Unity): they keep their values; no layout is computed.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Elastic, Clamped }

        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float decelerationRate = 0.135f, scrollSensitivity = 1f;
        public float horizontalNormalizedPosition, verticalNormalizedPosition;
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public enum ScreenMatchMode { MatchWidthOrHeight }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour { }

    public class AspectRatioFitter : UIBehaviour
    {
        public float aspectRatio = 1f;
    }

    public class RectMask2D : UIBehaviour { }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// This stub's body is empty, so no layout is computed; Unity rebuilds the layout of the
        /// given root and its children at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}
