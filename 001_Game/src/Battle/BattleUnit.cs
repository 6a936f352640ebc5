/*
 * Pairs a BattleCharacter with a SkillBattleCharacter built from the same character data, and
 * records the team and formation slot. Identity, death state and status ailments are forwarded
 * from these two objects. For the skill side, the Player team stays Player and any other team
 * value becomes Enemy.
 */
using Game.Battle.Character;
using Game.Battle.Skill;
using Game.Character;
using Game.Item;

namespace Game.Battle
{
    /// <summary>
    /// A battle field unit paired with its gameplay state and optional Unity presentation.
    /// </summary>
    public sealed class BattleUnit
    {
        public BattleTeam Team { get; }

        /// <summary>
        /// 3名編成内での位置。0～2。
        /// </summary>
        public int SlotIndex { get; }

        public BattleCharacter Character { get; }

        public SkillBattleCharacter SkillCharacter { get; }

        public string InstanceID => Character.InstanceID;

        public string Name => Character.Name;

        public bool IsDead => Character.IsDead;

        public Game.Battle.StatusAilment.StatusAilmentCollection StatusAilments
            => SkillCharacter.StatusAilments;

        public BattleUnit(
            BattleTeam team,
            int slotIndex,
            BattleCharacter character,
            CharacterTraitDataDatabase traitDatabase,
            ItemDataDatabase itemDatabase)
        {
            // The check rejects negative indexes only; the 0–2 range is not enforced in this
            // constructor.
            if (slotIndex < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(slotIndex));
            }

            Team = team;
            SlotIndex = slotIndex;
            // Character is assigned and null-checked before SkillCharacter, which is built from
            // Character.Data.
            Character = character ?? throw new System.ArgumentNullException(nameof(character));
            SkillCharacter = new SkillBattleCharacter(
                Character.Data,
                team == BattleTeam.Player
                    ? SkillBattleTeam.Player
                    : SkillBattleTeam.Enemy,
                traitDatabase,
                itemDatabase);
        }
    }
}
