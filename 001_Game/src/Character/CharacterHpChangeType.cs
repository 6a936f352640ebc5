namespace Game.Character
{
    /// <summary>
    /// <para>キャラクターHP変更の種別。</para>
    /// </summary>
    public enum CharacterHpChangeType
    {
        /// <summary>HP を指定量だけ減らす操作。</summary>
        Damage,
        /// <summary>HP を指定量だけ増やす操作。</summary>
        Heal,
        /// <summary>死亡状態を解除し、HP を指定量回復する操作。</summary>
        Revive,
        /// <summary>HP を最大HPへ戻す操作。</summary>
        FullHeal,
        /// <summary>戦闘終了時など、HP・生死を初期値へ戻す操作。</summary>
        Reset,
    }
}
