/*
 * Keeps the attached camera's viewport at the targetWidth:targetHeight aspect by shrinking its
 * normalized rect on one axis and centring it. Apply runs in Start and again every Update, so
 * window resizes are followed.
 */
using UnityEngine;

[RequireComponent(typeof(Camera))]
public class AspectRatioLocker : MonoBehaviour
{
    public float targetWidth = 9f;
    public float targetHeight = 16f;

    void Start()
    {
        Apply();
    }

    void Update()
    {
        Apply();
    }

    void Apply()
    {
        Camera cam = GetComponent<Camera>();

        float targetAspect = targetWidth / targetHeight;
        float windowAspect = (float)Screen.width / Screen.height;

        // Below 1 the window is too narrow, so height shrinks: a 0.45 window against 0.5625 gives
        // scale 0.8, height 0.8 and y 0.1.
        float scale = windowAspect / targetAspect;

        if (scale < 1f)
        {
            Rect rect = cam.rect;
            rect.width = 1f;
            rect.height = scale;
            rect.x = 0;
            rect.y = (1f - scale) / 2f;
            cam.rect = rect;
        }
        else
        {
            float scaleWidth = 1f / scale;
            Rect rect = cam.rect;
            rect.width = scaleWidth;
            rect.height = 1f;
            rect.x = (1f - scaleWidth) / 2f;
            rect.y = 0;
            cam.rect = rect;
        }
    }
}
