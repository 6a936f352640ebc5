namespace Game.Battle
{
    /// <summary>
    /// バトルコマンドの提供元。
    /// </summary>
    public interface IBattleCommandProvider
    {
        /// <summary>
        /// 要求に対するコマンドを取得する。
        /// </summary>
        bool TryGetCommand(BattleCommandRequest request, out BattleCommand command);
    }
}
