/*
 * Converts a world position into a local position inside a Canvas's RectTransform, for placing UI
 * over world objects. Every public overload ends in the Vector3 Try variant. That variant projects
 * the point to the screen with the world camera (Camera.main when none is given), then maps the
 * screen point into the canvas rectangle using the camera the canvas renders through. The non-Try
 * overloads log an error and return Vector2.zero on failure, so callers that must tell failure
 * from a real zero should use the Try overloads.
 */
using UnityEngine;

namespace SimpleGameFramework
{
    public static class Util
    {
        /// <summary>
        /// ワールド座標をCanvasのanchoredPositionへ変換する。
        /// </summary>
        public static Vector2 WorldToCanvasAnchoredPosition(
            Transform worldTransform,
            Canvas canvas,
            Camera worldCamera = null
        )
        {
            // A null transform logs its own message instead of reaching the generic
            // conversion-failure log.
            if (worldTransform == null)
            {
                Debug.LogError(
                    "Util.WorldToCanvasAnchoredPosition: " +
                    "worldTransform が null です。"
                );

                return Vector2.zero;
            }

            return WorldToCanvasAnchoredPosition(
                worldTransform.position,
                canvas,
                worldCamera
            );
        }

        /// <summary>
        /// ワールド座標をCanvasのanchoredPositionへ変換する。
        /// </summary>
        public static Vector2 WorldToCanvasAnchoredPosition(
            Vector3 worldPosition,
            Canvas canvas,
            Camera worldCamera = null
        )
        {
            if (TryWorldToCanvasAnchoredPosition(
                    worldPosition,
                    canvas,
                    out Vector2 anchoredPosition,
                    worldCamera))
            {
                return anchoredPosition;
            }

            Debug.LogError(
                "Util.WorldToCanvasAnchoredPosition: " +
                "Canvas座標への変換に失敗しました。"
            );

            return Vector2.zero;
        }

        public static bool TryWorldToCanvasAnchoredPosition(
            Transform worldTransform,
            Canvas canvas,
            out Vector2 anchoredPosition,
            Camera worldCamera = null
        )
        {
            // The out value must be assigned before any early return, so every failure reports
            // Vector2.zero.
            anchoredPosition = Vector2.zero;

            if (worldTransform == null)
            {
                return false;
            }

            return TryWorldToCanvasAnchoredPosition(
                worldTransform.position,
                canvas,
                out anchoredPosition,
                worldCamera
            );
        }

        public static bool TryWorldToCanvasAnchoredPosition(
            Vector3 worldPosition,
            Canvas canvas,
            out Vector2 anchoredPosition,
            Camera worldCamera = null
        )
        {
            anchoredPosition = Vector2.zero;

            if (canvas == null)
            {
                return false;
            }

            // The as-cast yields null instead of throwing when the canvas transform is not a
            // RectTransform.
            RectTransform canvasRect =
                canvas.transform as RectTransform;

            if (canvasRect == null)
            {
                return false;
            }

            if (worldCamera == null)
            {
                // Camera.main returns the first enabled camera tagged MainCamera, or null when
                // there is none.
                worldCamera = Camera.main;
            }

            if (worldCamera == null)
            {
                return false;
            }

            Vector2 screenPosition =
                RectTransformUtility.WorldToScreenPoint(
                    worldCamera,
                    worldPosition
                );

            Camera canvasCamera =
                GetCanvasCamera(canvas, worldCamera);

            // The result is relative to the canvas rect's pivot. It equals a direct child's
            // anchoredPosition only when that child's anchors sit at the pivot, for example both
            // centered. It returns false when the screen ray cannot reach the canvas plane.
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect,
                screenPosition,
                canvasCamera,
                out anchoredPosition
            );
        }

        private static Camera GetCanvasCamera(
            Canvas canvas,
            Camera fallbackCamera
        )
        {
            // Screen Space Overlay canvases must be mapped with a null camera, because they are
            // not rendered through any camera.
            if (canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            {
                return null;
            }

            // Camera and world space canvases use their own camera when one is assigned, otherwise
            // the camera used for the projection.
            if (canvas.worldCamera != null)
            {
                return canvas.worldCamera;
            }

            return fallbackCamera;
        }
    }
}
