namespace Game.Battle.Skill
{
    /// <summary>
    /// <para>属性相性によるダメージ倍率の提供元。</para>
    /// </summary>
    public interface IElementDamageRateProvider
    {
        /// <summary>
        /// 攻撃属性と防御属性の組み合わせから、ダメージ属性倍率を取得する。
        /// </summary>
        float GetDamageRate(ElementType attackElement, ElementType defenseElement);
    }
}
