/*
 * Two sides for classifying skill targets: Player 0 and Enemy 1.
 */
using UnityEngine;

namespace Game.Battle.Skill
{
    /// <summary>
    /// バトル中に対象を分類する陣営。
    /// </summary>
    public enum SkillBattleTeam
    {
        Player = 0,
        Enemy = 1,
    }
}
