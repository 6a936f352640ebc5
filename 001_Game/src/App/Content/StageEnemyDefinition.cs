using System;
using System.Collections.Generic;
using Game.Character;

namespace Game.App.Content
{
    /// <summary>
    /// One enemy of a stage. With RequiredPartyCharacterIDs set it appears only for a party that
    /// meets them (PartyMatchMode); otherwise FailMode hides it or puts the replacement enemy in
    /// its place.
    /// </summary>
    [Serializable]
    public sealed class StageEnemyDefinition
    {
        public string CharacterID;
        public CharacterPotentialRank PotentialRank = CharacterPotentialRank.Silver;

        public PartyCharacterMatchMode PartyMatchMode;
        public List<string> RequiredPartyCharacterIDs = new List<string>();
        public EnemyConditionFailMode FailMode;
        public string ReplacementCharacterID;
        public CharacterPotentialRank ReplacementPotentialRank = CharacterPotentialRank.Silver;

        /// <summary>
        /// The enemy to fight for a party holding these character IDs, or null when none appears.
        /// </summary>
        public StageEnemyDefinition ResolveForParty(HashSet<string> partyCharacterIDs)
        {
            if (MatchesParty(partyCharacterIDs))
            {
                return this;
            }

            if (FailMode == EnemyConditionFailMode.Replace && !string.IsNullOrWhiteSpace(ReplacementCharacterID))
            {
                return new StageEnemyDefinition { CharacterID = ReplacementCharacterID, PotentialRank = ReplacementPotentialRank };
            }

            return null;
        }

        private bool MatchesParty(HashSet<string> partyCharacterIDs)
        {
            // No requirement means every party, even an empty one, meets the enemy.
            if (RequiredPartyCharacterIDs == null || RequiredPartyCharacterIDs.Count == 0)
            {
                return true;
            }

            if (partyCharacterIDs == null)
            {
                return false;
            }

            if (PartyMatchMode == PartyCharacterMatchMode.All)
            {
                return RequiredPartyCharacterIDs.TrueForAll(partyCharacterIDs.Contains);
            }

            return RequiredPartyCharacterIDs.Exists(partyCharacterIDs.Contains);
        }
    }
}
