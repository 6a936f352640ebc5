/*
 * Manages a character's skill slots as 4 reels of 6 slots laid out in one flat list, where slot i
 * belongs to reel i / 6. Skill costs come from the skill database and are summed per reel or over
 * the whole list, then compared with the per-reel capacities and the total SlotCapacity held in
 * the character's stats. TryAddSkill and TrySetSkill first run the shared validation, then the
 * reel cost check, and only then write the skill ID into the save data. Rule violations return
 * false with a message, while null arguments and reel indexes outside 0-3 throw.
 */
using System;
using Game.Character;

namespace Game.Battle.Skill
{
	public sealed class CharacterSkillSlotService
	{
		/// <summary>
		/// ReelCount * SlotsPerReel gives 24 slots, the most that TryAddSkill will fill.
		/// </summary>
		public const int ReelCount = 4;
		public const int SlotsPerReel = 6;

		private readonly SkillDataDatabase _skillDatabase;

		public CharacterSkillSlotService(SkillDataDatabase skillDatabase)
		{
			_skillDatabase = skillDatabase
				?? throw new ArgumentNullException(
					nameof(skillDatabase)
				);
		}

		/// <summary>
		/// Sums the costs of the slots in one reel. For reel 2 that means slots 12 to 17. The loop
		/// also stops at the end of the list, so a partly filled reel counts only its filled slots,
		/// and blank IDs count as 0.
		/// </summary>
		public int GetReelTotalCost(
			OwnedCharacterSaveData character,
			int reelIndex
		)
		{
			if (character == null)
			{
				throw new ArgumentNullException(nameof(character));
			}

			ValidateReelIndex(reelIndex);

			var startIndex = reelIndex * SlotsPerReel;
			var endExclusive = startIndex + SlotsPerReel;
			var total = 0;

			for (
				var i = startIndex;
				i < endExclusive && i < character.SkillIDs.Count;
				i++
			)
			{
				var skillID = character.SkillIDs[i];

				if (string.IsNullOrWhiteSpace(skillID))
				{
					continue;
				}

				var skill = _skillDatabase.GetRequiredData(skillID);
				total += skill.Cost;
			}

			return total;
		}

		/// <summary>
		/// Covers the whole list regardless of reel, so it is the figure that GetRemainingCapacity
		/// checks against SlotCapacity rather than against any single reel's capacity.
		/// </summary>
		public int GetTotalCost(OwnedCharacterSaveData character)
		{
			if (character == null)
			{
				throw new ArgumentNullException(nameof(character));
			}

			var total = 0;

			for (var i = 0; i < character.SkillIDs.Count; i++)
			{
				var skillID = character.SkillIDs[i];

				if (string.IsNullOrWhiteSpace(skillID))
				{
					continue;
				}

				var skill = _skillDatabase.GetRequiredData(skillID);
				total += skill.Cost;
			}

			return total;
		}

		public int GetReelRemainingCapacity(
			OwnedCharacterSaveData character,
			int reelIndex
		)
		{
			if (character == null)
			{
				throw new ArgumentNullException(nameof(character));
			}

			ValidateReelIndex(reelIndex);

			// Can be negative when a reel already holds more cost than its capacity, for example
			// after TrySetSkill was called with allowBalanceExceeded.
			return character.Stats.GetReelCapacity(reelIndex)
				- GetReelTotalCost(character, reelIndex);
		}

		public int GetRemainingCapacity(OwnedCharacterSaveData character)
		{
			if (character == null)
			{
				throw new ArgumentNullException(nameof(character));
			}

			return character.Stats.SlotCapacity
				- GetTotalCost(character);
		}

		/// <summary>
		/// Appends rather than inserting, so the current list length picks the reel. With 7 skills,
		/// the next slot is 7, which is in reel 1, and it is checked against reel 1's capacity.
		/// </summary>
		public bool TryAddSkill(
			OwnedCharacterSaveData character,
			CharacterData characterData,
			string skillID,
			out string errorMessage,
			bool requireLearnableSkill = true
		)
		{
			if (!TryValidateCommon(
					character,
					characterData,
					skillID,
					requireLearnableSkill,
					out var skill,
					out errorMessage
				))
			{
				return false;
			}

			var nextSlotIndex = character.SkillIDs.Count;
			var reelIndex = GetReelIndexForSlot(nextSlotIndex);

			// With 24 skills the next slot is 24, which maps to reel 4, beyond the last reel 3, so
			// the add is refused.
			if (reelIndex >= ReelCount)
			{
				errorMessage =
					"No more reels available. "
					+ $"SlotIndex: {nextSlotIndex}";
				return false;
			}

			var capacity = character.Stats.GetReelCapacity(reelIndex);
			var nextReelCost = GetReelTotalCost(character, reelIndex)
				+ skill.Cost;

			if (nextReelCost > capacity)
			{
				errorMessage = CreateReelCapacityError(
					reelIndex,
					capacity,
					nextReelCost
				);
				return false;
			}

			// Stores the database's skill.ID, not the caller's string, which was only trimmed for
			// the lookup.
			character.AddSkillID(skill.ID);

			errorMessage = "";
			return true;
		}

		/// <summary>
		/// Replaces an existing slot and cannot grow the list. The null check comes first because
		/// the range check reads character.SkillCount.
		/// </summary>
		public bool TrySetSkill(
			OwnedCharacterSaveData character,
			CharacterData characterData,
			int slotIndex,
			string skillID,
			out string errorMessage,
			bool requireLearnableSkill = true,
			bool allowBalanceExceeded = false
		)
		{
			if (character == null)
			{
				throw new ArgumentNullException(nameof(character));
			}

			if (slotIndex < 0 || slotIndex >= character.SkillCount)
			{
				errorMessage =
					"Slot index is out of range. "
					+ $"Index: {slotIndex}";
				return false;
			}

			if (!TryValidateCommon(
					character,
					characterData,
					skillID,
					requireLearnableSkill,
					out var skill,
					out errorMessage
				))
			{
				return false;
			}

			var reelIndex = GetReelIndexForSlot(slotIndex);
			var capacity = character.Stats.GetReelCapacity(reelIndex);

			var currentSkillID = character.GetSkillID(slotIndex);
			// The replaced skill's cost is subtracted so only the difference counts. If the reel
			// total is 10, the current skill costs 3 and the new one 5, the reel total becomes 12.
			var currentCost = string.IsNullOrWhiteSpace(currentSkillID)
				? 0
				: _skillDatabase.GetRequiredData(currentSkillID).Cost;

			var nextReelCost = GetReelTotalCost(character, reelIndex)
				- currentCost
				+ skill.Cost;

			// Only replacement can bypass the reel capacity; TryAddSkill has no such option.
			if (nextReelCost > capacity && !allowBalanceExceeded)
			{
				errorMessage = CreateReelCapacityError(
					reelIndex,
					capacity,
					nextReelCost
				);
				return false;
			}

			character.SetSkillID(slotIndex, skill.ID);

			errorMessage = "";
			return true;
		}

		/// <summary>
		/// Uses integer division, so slot 13 maps to reel 2.
		/// </summary>
		public static int GetReelIndexForSlot(int slotIndex)
		{
			return slotIndex / SlotsPerReel;
		}

		/// <summary>
		/// Checks run in this order: null arguments throw, then the ID mismatch, blank ID, unknown
		/// skill and not-learnable cases each return false with a message. The out skill is null on
		/// the first two failures.
		/// </summary>
		private bool TryValidateCommon(
			OwnedCharacterSaveData character,
			CharacterData characterData,
			string skillID,
			bool requireLearnableSkill,
			out SkillData skill,
			out string errorMessage
		)
		{
			if (character == null)
			{
				throw new ArgumentNullException(nameof(character));
			}

			if (characterData == null)
			{
				throw new ArgumentNullException(nameof(characterData));
			}

			if (!string.Equals(
					character.CharacterID,
					characterData.ID,
					StringComparison.Ordinal
				))
			{
				skill = null;
				errorMessage =
					"Character ID mismatch. "
					+ $"SaveData: {character.CharacterID}, "
					+ $"Data: {characterData.ID}";
				return false;
			}

			if (string.IsNullOrWhiteSpace(skillID))
			{
				skill = null;
				errorMessage = "Skill ID is empty.";
				return false;
			}

			// The lookup uses the trimmed ID, but the not-found message shows the ID as passed in.
			if (!_skillDatabase.TryGetData(skillID.Trim(), out skill))
			{
				errorMessage = $"Skill data was not found. ID: {skillID}";
				return false;
			}

			if (requireLearnableSkill && !characterData.CanLearnSkill(skill.ID))
			{
				errorMessage =
					"Character cannot learn this skill. "
					+ $"CharacterID: {characterData.ID}, "
					+ $"SkillID: {skill.ID}";
				return false;
			}

			errorMessage = "";
			return true;
		}

		private static void ValidateReelIndex(int reelIndex)
		{
			if (reelIndex < 0 || reelIndex >= ReelCount)
			{
				throw new ArgumentOutOfRangeException(
					nameof(reelIndex),
					$"Reel index must be 0-{ReelCount - 1}. Got: {reelIndex}"
				);
			}
		}

		private static string CreateReelCapacityError(
			int reelIndex,
			int capacity,
			int newTotalCost
		)
		{
			// The reel number in the message is 1-based, so reel index 0 is reported as reel 1.
			return $"Skill cost exceeds reel {reelIndex + 1} capacity. "
				+ $"Capacity: {capacity}, NewReelCost: {newTotalCost}";
		}
	}
}
