/*
 * Defines the four reel shuffle item IDs and maps each one to a zero-based reel index, from Reel1
 * to 0 through Reel4 to 3.
 */
namespace Game.Item
{
    /// <summary>
    /// リールスキルシャッフルアイテムのID。
    /// </summary>
    public static class ReelSkillShuffleItemIDs
    {
        public const string Reel1 = "reel_shuffle_1";
        public const string Reel2 = "reel_shuffle_2";
        public const string Reel3 = "reel_shuffle_3";
        public const string Reel4 = "reel_shuffle_4";

        /// <summary>
        /// アイテムIDから対象リールIndexを取得します。0～3。
        /// </summary>
        public static bool TryGetReelIndex(
            string itemID,
            out int reelIndex)
        {
            // Set before any check, so every false return leaves -1.
            reelIndex = -1;

            if (string.IsNullOrWhiteSpace(itemID))
            {
                return false;
            }

            // Input is trimmed but matched case-sensitively, so "Reel_Shuffle_1" returns false.
            switch (itemID.Trim())
            {
                case Reel1:
                    reelIndex = 0;
                    return true;

                case Reel2:
                    reelIndex = 1;
                    return true;

                case Reel3:
                    reelIndex = 2;
                    return true;

                case Reel4:
                    reelIndex = 3;
                    return true;

                default:
                    return false;
            }
        }
        
        /// <summary>
        /// Listed in reel order, so the element at index i is the item that TryGetReelIndex maps to
        /// i.
        /// </summary>
        public static readonly string[] All =
        {
            Reel1,
            Reel2,
            Reel3,
            Reel4
        };
    }
}
