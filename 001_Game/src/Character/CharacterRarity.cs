/*
 * Four rarities valued in order, from Bronze 0 up to Platinum 3.
 */
namespace Game.Character
{
    /// <summary>
    /// キャラクターレアリティ。
    /// </summary>
    public enum CharacterRarity
    {
        Bronze = 0,
        Silver = 1,
        Gold = 2,
        Platinum = 3,
    }
}
