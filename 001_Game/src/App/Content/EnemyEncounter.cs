using Game.App.Content;
using Game.App.Save;
using Game.Character;
using UnityEngine;

namespace Game.App.Content
{
    /// <summary>
    /// 条件付きエネミー編成の一致条件。
    /// </summary>
    public enum PartyCharacterMatchMode
    {
        /// <summary>
        /// Any is 0 and is the default match mode.
        /// </summary>
        Any = 0,
        All = 1,
    }

    /// <summary>
    /// 条件判定に失敗した時の扱い。
    /// Hide:
    /// この行を使わない。
    /// Replace:
    /// 代わりの編成を使う。
    /// </summary>
    public enum EnemyConditionFailMode
    {
        /// <summary>
        /// Hide is 0, so by default a failed row is not used.
        /// </summary>
        Hide = 0,
        Replace = 1,
    }
}
