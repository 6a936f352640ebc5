namespace Game.App.Save
{
    /// <summary>
    /// <para>ゲーム保存データの読み込み・保存を行う契約。</para>
    /// </summary>
    public interface IGameSaveRepository
    {
        /// <summary>
        /// 保存データがあれば取得する。
        /// </summary>
        bool TryLoad(out GameSaveData data);

        /// <summary>
        /// 保存データを保存する。
        /// </summary>
        bool Save(GameSaveData data);
    }
}
