namespace Game.Battle.Character
{
    /// <summary>
    /// Prefab系キャラクターが戦闘中に死亡した時の表示管理。
    ///
    /// Destroy:
    /// 死亡したら戦闘対象から外し、Prefabも破棄する。
    ///
    /// Keep:
    /// 死亡したら戦闘対象から外すが、Prefabは戦闘終了まで残す。
    /// </summary>
    public enum BattleCharacterDeathPrefabBehavior
    {
        /// <summary>
        /// Destroy is 0 and is the default.
        /// </summary>
        Destroy,
        Keep
    }
}
