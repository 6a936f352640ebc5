/*
 * Immutable record of one resolved drop: the enemy instance, its name and the item ID, with null
 * strings stored as empty strings.
 */
namespace Game.Battle
{
    public readonly struct BattleItemDropResult
    {
        public string EnemyInstanceID { get; }

        public string EnemyName { get; }

        public string ItemID { get; }

        public BattleItemDropResult(
            string enemyInstanceID,
            string enemyName,
            string itemID)
        {
            EnemyInstanceID = enemyInstanceID ?? "";
            EnemyName = enemyName ?? "";
            ItemID = itemID ?? "";
        }
    }
}
