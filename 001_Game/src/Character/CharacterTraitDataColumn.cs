/*
 * Column indexes for one trait CSV row, from ID and Name through the numeric parameter columns.
 * Max 27 equals the count of columns 0 to 26.
 */
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// 特性専用Excel CSVの列番号。
    /// 1行目はCSVのヘッダー行。2行目以降はこの列順で読み込む。
    /// </summary>
    public enum CharacterTraitDataColumn
    {
        ID = 0,
        Name = 1,
        Description = 2,
        Enabled = 3,

        // 発動回数制限
        ActivationLimit = 4,

        // 復活時HP割合
        ReviveHpPercent = 5,

        // 復活時に状態異常を解除する
        ClearStatusAilments = 6,

        // 演出
        BannerTitle = 7,
        BannerDetail = 8,

        // 発動条件
        TriggerSkillNameContains = 9,

        // 数値パラメータ
        AllyDiceBonus = 10,
        /// <summary>
        /// The names mark each numeric column as either a percent or a multiplier, and that tells
        /// which way its cell is written.
        /// </summary>
        TriggerChancePercent = 11,
        AttackMultiplier = 12,
        CriticalHpPercent = 13,
        TurnHealHpPercent = 14,
        SpeedPenaltyPercent = 15,
        AllyHealHpPercent = 16,
        LowHpMaxAttackMultiplier = 17,

        // 死亡時攻撃
        DeathExplosionAttackMultiplier = 18,

        // 味方強化
        AllyAttackBonusPercent = 19,
        AllyAttackMaxBonusPercent = 20,

        MagicReflectPercent = 21,
        AttackerSpeedPenaltyPercent = 22,
        AttackerSpeedPenaltyMaxPercent = 23,

        /// <summary>
        /// The three Kibunya columns come last before Max. A new column goes before Max, and Max
        /// must be raised to match.
        /// </summary>
        KibunyaAttackPercent = 24,
        KibunyaSpeedPercent = 25,
        KibunyaDiceAmount = 26,

        Max = 27,
    }
}
