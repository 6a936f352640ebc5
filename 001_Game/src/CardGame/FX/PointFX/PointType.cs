/*
 * Values are implicit and set by order: Normal 0, Heal 1, Critical 2.
 */
namespace Game.CardGame.FX.PointFX
{
    /// <summary>
    /// バトルポイントのタイプ。
    /// </summary>
    public enum PointType
    {
        Normal,
        Heal,
        Critical
    }
}
