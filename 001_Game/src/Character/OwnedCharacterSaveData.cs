/*
 * Holds the saved state of one owned character and is written and restored by Unity's serializer
 * through its private fields. The parameterless constructor leaves the instance ID, character ID
 * and stats for the serializer to fill. The other constructor starts a new record with a fresh
 * instance ID, so two copies of the same character stay apart. Skill IDs, the equipped item and
 * the lock flag change through small setters, and battle stats are built from the stored stats
 * only when asked for.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// 所持キャラ1体のセーブ用情報。InstanceID で個体を見分ける。
    /// </summary>
    [Serializable]
    public sealed class OwnedCharacterSaveData
    {
        [SerializeField]
        private string _instanceID;
        [SerializeField]
        private string _characterID;
        [SerializeField]
        private CharacterSaveStats _stats;
        [SerializeField]
        private List<string> _skillIDs = new List<string>();
        [SerializeField]
        private string _equippedItemID = "";
        [SerializeField]
        private bool _isLocked;

        public string InstanceID => _instanceID;
        public string CharacterID => _characterID;
        public CharacterSaveStats Stats => _stats;
        public IReadOnlyList<string> SkillIDs => _skillIDs;
        public int SkillCount => _skillIDs.Count;
        public string EquippedItemID => _equippedItemID;
        /// <summary>
        /// Whitespace-only counts as no equipment, the same as the empty string the setters store.
        /// </summary>
        public bool HasEquipment => !string.IsNullOrWhiteSpace(_equippedItemID);
        public bool IsLocked => _isLocked;

        /// <summary>
        /// Leaves the instance ID, character ID and stats unset, so they are null until serialized
        /// data fills them.
        /// </summary>
        public OwnedCharacterSaveData()
        {
        }

        /// <summary>
        /// Keeps the given stats object itself and gives the character a new InstanceID.
        /// </summary>
        public OwnedCharacterSaveData(string characterID, CharacterSaveStats stats, IEnumerable<string> skillIDs)
        {
            // Format "N" gives 32 hex digits with no hyphens, and each call makes a new value.
            _instanceID = Guid.NewGuid().ToString("N");
            _characterID = characterID;
            _stats = stats ?? throw new ArgumentNullException(nameof(stats));
            // A null skill list leaves the record with an empty list.
            if (skillIDs != null) _skillIDs.AddRange(skillIDs);
        }

        public void SetCharacterID(string characterID) => _characterID = characterID;

        /// <summary>
        /// An index outside the list gives null.
        /// </summary>
        public string GetSkillID(int index) => index >= 0 && index < _skillIDs.Count ? _skillIDs[index] : null;

        /// <summary>
        /// Unlike GetSkillID, an index outside the list throws ArgumentOutOfRangeException.
        /// </summary>
        public void SetSkillID(int index, string skillID) => _skillIDs[index] = skillID;

        public void AddSkillID(string skillID) => _skillIDs.Add(skillID);

        public void RemoveSkillAt(int index) => _skillIDs.RemoveAt(index);

        public void ClearSkillIDs() => _skillIDs.Clear();

        /// <summary>
        /// Null is stored as "", so HasEquipment is false afterwards.
        /// </summary>
        public void SetEquippedItemID(string itemID) => _equippedItemID = itemID ?? "";

        public void ClearEquipment() => _equippedItemID = "";

        public void SetLocked(bool isLocked) => _isLocked = isLocked;

        /// <summary>
        /// Builds a new CharacterBattleStats from the stored stats on every call.
        /// </summary>
        public CharacterBattleStats CreateBattleStats() => new CharacterBattleStats(_stats);
    }
}
