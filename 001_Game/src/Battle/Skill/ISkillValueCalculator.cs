namespace Game.Battle.Skill
{
    /// <summary>
    /// <para>スキル計算 実行箇所。</para>
    /// <para>キャラステータスや倍率から、実際の数値を計算する。</para>
    /// </summary>
    public interface ISkillValueCalculator
    {
        /// <summary>
        /// ダメージ量を計算する。
        /// </summary>
        int CalculateDamage(
            SkillBattleCharacter user,
            SkillBattleCharacter target,
            DamageSkillEffectData effect,
            float chargeRate,
            float elementRate);

        /// <summary>
        /// 回復量を計算する。
        /// </summary>
        int CalculateHeal(
            SkillBattleCharacter user,
            SkillBattleCharacter target,
            HealSkillEffectData effect,
            float chargeRate);

        /// <summary>
        /// 蘇生後HPを計算する。
        /// </summary>
        int CalculateReviveHp(
            SkillBattleCharacter target,
            ReviveSkillEffectData effect);
    }
}
