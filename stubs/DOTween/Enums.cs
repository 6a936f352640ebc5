// Stand-in for DOTween's enums and ease curves (not DOTween): standard easing formulas.
using UnityEngine;

namespace DG.Tweening
{
    public enum Ease { Linear, InOutSine, OutQuad, OutCubic, InBack, OutBack }

    public enum LoopType { Restart, Incremental }

    /// <summary>
    /// UpdateType holds only Normal in this stub; DOTween also has Late, Fixed and Manual.
    /// </summary>
    public enum UpdateType { Normal }

    public enum RotateMode { FastBeyond360 }

    internal static class EaseCurve
    {
        public static float Evaluate(Ease ease, float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * t) - 1f) / 2f;
                case Ease.OutCubic: return Out(t, 3);
                case Ease.InBack: return 2.70158f * t * t * t - 1.70158f * t * t;
                case Ease.OutBack: return 1f + 2.70158f * Mathf.Pow(t - 1f, 3f) + 1.70158f * Mathf.Pow(t - 1f, 2f);
                default: return Out(t, 2);
            }
        }

        private static float Out(float t, int p) => 1f - Mathf.Pow(1f - t, p);
    }
}
