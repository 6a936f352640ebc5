using System;

namespace SimpleGameFramework
{
    /// <summary>
    /// シェイクの強さのパターン
    /// </summary>
    [Serializable]
    public enum ShakePatternType
    {
        /// <summary>
        /// Shake strength presets, from weakest to strongest.
        /// </summary>
        Weak,   // 弱い
        Normal, // normalパターン
        Strong, // 強い
        Critical, // 強すぎ
    }
}
