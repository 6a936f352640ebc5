/*
 * Pairs an item ID with a drop rate. IsValid needs an ID that is not blank and a rate above 0, so
 * an entry at 0% counts as no drop.
 */
namespace Game.Character
{
    /// <summary>
    /// 敵キャラが落とすアイテムのIDと確率(%)。
    /// </summary>
    public readonly struct CharacterItemDrop
    {
        public readonly string ItemID;
        public readonly int DropRate;

        public CharacterItemDrop(string itemID, int dropRate)
        {
            ItemID = itemID;
            DropRate = dropRate;
        }

        public bool IsValid => !string.IsNullOrWhiteSpace(ItemID) && DropRate > 0;
    }
}
