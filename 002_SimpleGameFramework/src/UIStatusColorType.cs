/*
 * Color status levels for numeric UI parts, from Normal through Caution to Danger.
 */
using System;

namespace SimpleGameFramework
{
    /// <summary>
    /// 体力や魔力などの数値入りパーツで使われる色のステータスタイプ
    /// </summary>
    [Serializable]
    public enum UIStatusColorType
    {
        Normal,
        Caution,
        Danger,
    }
}
