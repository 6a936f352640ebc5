// Stand-in for Unity's Camera (not Unity): keeps its settings; screen/world conversion is plain orthographic math.
namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        public Rect rect = new Rect(0f, 0f, 1f, 1f);
        public float depth;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public int cullingMask = -1;
        public int targetDisplay;
        public bool allowHDR = true, allowMSAA = true, useOcclusionCulling = true;

        /// <summary>The enabled camera tagged MainCamera, else the first enabled camera.</summary>
        public static Camera main
        {
            // Unity returns null when no enabled camera is tagged MainCamera, where this stub
            // falls back.
            get
            {
                Camera first = null;
                foreach (var c in FindObjectsOfType<Camera>())
                {
                    if (!c.isActiveAndEnabled) continue;
                    if (c.gameObject.tag == "MainCamera") return c;
                    if (first == null) first = c;
                }
                return first;
            }
        }

        private const float OrthographicSize = 5f;

        private int pixelWidth => Mathf.Max(1, Mathf.RoundToInt(Screen.width * rect.width));

        private int pixelHeight => Mathf.Max(1, Mathf.RoundToInt(Screen.height * rect.height));

        private float UnitsToPixels => pixelHeight / (2f * OrthographicSize);

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 c = transform.position;
            // rect.x and rect.y are not added here, unlike Unity's screen points.
            return new Vector3((p.x - c.x) * UnitsToPixels + pixelWidth / 2f, (p.y - c.y) * UnitsToPixels + pixelHeight / 2f, p.z - c.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 s)
        {
            Vector3 c = transform.position;
            return new Vector3((s.x - pixelWidth / 2f) / UnitsToPixels + c.x, (s.y - pixelHeight / 2f) / UnitsToPixels + c.y, s.z + c.z);
        }
    }
}
