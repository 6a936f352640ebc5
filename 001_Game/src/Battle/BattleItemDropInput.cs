/*
 * Bundles one defeated enemy's instance ID, name and drop list as input for the drop resolver,
 * storing null strings as empty strings and a null drop list as an empty array.
 */
using System.Collections.Generic;
using Game.Character;

namespace Game.Battle
{
    public sealed class BattleItemDropInput
    {
        public string EnemyInstanceID { get; }

        public string EnemyName { get; }

        public IReadOnlyList<CharacterItemDrop> Drops { get; }

        public BattleItemDropInput(
            string enemyInstanceID,
            string enemyName,
            IReadOnlyList<CharacterItemDrop> drops)
        {
            EnemyInstanceID = enemyInstanceID ?? "";
            EnemyName = enemyName ?? "";
            Drops = drops ?? System.Array.Empty<CharacterItemDrop>();
        }
    }
}
