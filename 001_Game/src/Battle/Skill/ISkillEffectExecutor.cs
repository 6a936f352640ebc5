namespace Game.Battle.Skill
{
    /// <summary>
    /// <para>スキル Effect 実行箇所。</para>
    /// <para>ダメージ・回復・蘇生などの具体的な処理を担当する。</para>
    /// </summary>
    public interface ISkillEffectExecutor
    {
        /// <summary>
        /// 処理種別を返す。
        /// </summary>
        SkillEffectType EffectType { get; }

        /// <summary>
        /// 段階 Effect を実行する。
        /// </summary>
        /// <param name="effect">※今回の段階効果データ。</param>
        /// <param name="target">※対象のバトルキャラクター。</param>
        /// <param name="context">※スキル実行時に共通で使う情報。</param>
        /// <param name="runtime">※この実行回の一時情報。</param>
        /// <param name="result">※結果書き込み先。</param>
        void Execute(
            SkillEffectData effect,
            SkillBattleCharacter target,
            SkillExecutionContext context,
            SkillExecutionRuntime runtime,
            SkillExecutionResult result);
    }
}
