/*
 * Serializable data classes that hold a game's saved state: difficulty, owned characters, regular
 * and online battle formations, inventory counts, per-stage map progress, and string ID lists for
 * unlocks, acquisitions, defeats, fusion recipes and redeemed codes. Starter character and item
 * definitions sit alongside them. Every field is public and has an inline default, so a freshly
 * constructed instance already holds usable starting values.
 */
using System;
using System.Collections.Generic;
using Game.Character;

namespace Game.App.Save
{
    [Serializable]
    public sealed class GameSaveData
    {
        /// <summary>
        /// New instances start at 40.
        /// </summary>
        public int              Version = 40;
        public bool             HasAppliedInitialItems;
        public bool             HasSeenFirstPlayPrologue;
        /// <summary>
        /// New saves start on the Take difficulty.
        /// </summary>
        public BattleDifficulty BattleDifficulty = BattleDifficulty.Take;
        public List<OwnedCharacterSaveData> OwnedCharacters = new();
        public List<BattleFormationSaveData> Formations = new();
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string           ActiveFormationID = "";
        /// <summary>
        /// Pre-created with the fixed ID "online" and a preset name, unlike regular formations,
        /// which get random IDs.
        /// </summary>
        public BattleFormationSaveData OnlineFormation = new() { ID = "online", Name = "オンライン編成" };
        public List<BattleFormationSaveData> OnlineFormations = new();
        public string           ActiveOnlineFormationID = "";
        public List<InventoryItemSaveData> Inventory = new();
        public List<MapStageProgressSaveData> JapanMapProgress = new();
        public List<string> UnlockedCharacterIDs = new();
        public List<string> AcquiredCharacterIDs = new();
        public List<string> DefeatedCharacterIDs = new();
        public List<string> UnlockedFusionRecipeKeys = new();
        public List<string> RedeemedAikotobaCodes = new();
    }

    [Serializable]
    public sealed class BattleFormationSaveData
    {
        /// <summary>
        /// Each new formation gets a random GUID written as 32 hex digits with no hyphens ("N"
        /// format).
        /// </summary>
        public string       ID = Guid.NewGuid().ToString("N");
        public string       Name = "編成";
        public List<string> CharacterInstanceIDs = new();

        /// <summary>配列長を固定（空き枠は空文字のまま）。</summary>
        public void NormalizeSlots(int slotCount = 3)
        {
            // A null list is replaced first so the padding and trimming loops can run.
            CharacterInstanceIDs ??= new List<string>();
            while (CharacterInstanceIDs.Count < slotCount) CharacterInstanceIDs.Add("");
            // Surplus entries are removed from the end, so the first slots keep their order. For
            // example, 5 entries with slotCount 3 lose index 4, then index 3.
            while (CharacterInstanceIDs.Count > slotCount)
                CharacterInstanceIDs.RemoveAt(CharacterInstanceIDs.Count - 1);
        }
    }

    [Serializable]
    public sealed class InventoryItemSaveData
    {
        public string ItemID;
        /// <summary>
        /// Stack size for ItemID; this class sets no limits on it.
        /// </summary>
        public int    Count;
    }

    [Serializable]
    public sealed class MapStageProgressSaveData
    {
        public string StageID;
        public bool   IsUnlocked;
        public bool   IsCleared;
    }

    [Serializable]
    public sealed class StarterCharacterDefinition
    {
        public string                  CharacterID;
        /// <summary>
        /// Starter characters default to the Silver rank.
        /// </summary>
        public CharacterPotentialRank  PotentialRank = CharacterPotentialRank.Silver;
        public List<string>            SkillIDs = new();
    }

    [Serializable]
    public sealed class StarterItemDefinition
    {
        public string ItemID;
        /// <summary>
        /// Starter items default to a count of one.
        /// </summary>
        public int    Count = 1;
    }
}
