/*
 * Three levels with explicit values: Ume 0, Take 1 and Matsu 2.
 */
namespace Game
{
    /// <summary>
    /// バトル難易度（梅・竹・松）。
    /// </summary>
    public enum BattleDifficulty
    {
        Ume = 0,
        Take = 1,
        Matsu = 2,
    }
}
