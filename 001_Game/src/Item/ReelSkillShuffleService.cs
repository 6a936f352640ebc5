/*
 * Rerolls one skill slot within a reel of an owned character's equipped skills. A reel is a run of
 * SlotsPerReel consecutive entries in the save record's skill list, and reel r starts at r *
 * SlotsPerReel. CanShuffle checks that at least one single-slot swap to a learnable skill fits the
 * reel's capacity. TryCreatePlan repeats that check, collects every swap that fits and picks one
 * at random, returning the new IDs without touching the save record; ApplyPlan then writes them
 * back. Blank or unknown skills count as cost 0 throughout.
 */
using System;
using System.Collections.Generic;
using Game.Battle.Skill;
using Game.Character;

namespace Game.Item
{
    /// <summary>
    /// リールスキルシャッフルアイテムによる装備ワザ変更を扱います。
    /// 図の「リール」はスロット1欄に相当するため、外部IDは
    /// slot / SlotName / OwnedCharacterSaveData.SkillIDs を使います。
    /// </summary>
    public static class ReelSkillShuffleService
    {
        /// <summary>
        /// One valid swap: the slot within the reel, the replacing skill, and the reel's total cost
        /// after the swap.
        /// </summary>
        private sealed class ReplacementOption
        {
            public int SlotIndex { get; }
            public SkillData Skill { get; }
            public int TotalCost { get; }

            public ReplacementOption(
                int slotIndex,
                SkillData skill,
                int totalCost)
            {
                SlotIndex = slotIndex;
                Skill = skill;
                TotalCost = totalCost;
            }
        }

        /// <summary>
        /// These mirror CharacterStats, so the reel boundaries here line up with the stats that
        /// supply each reel's capacity.
        /// </summary>
        public const int SlotsPerReel = CharacterStats.SlotsPerReel;
        public const int ReelCount = CharacterStats.ReelCount;

        public static bool CanShuffle(
            OwnedCharacterSaveData owned,
            CharacterData characterData,
            SkillDataDatabase skillDatabase,
            int reelIndex,
            out string reason)
        {
            // Empty on success; each failure path sets its own Japanese message and returns false.
            reason = "";

            if (owned == null)
            {
                reason = "キャラクター情報がありません。";
                return false;
            }

            if (characterData == null)
            {
                reason = "キャラクターの固定データがありません。";
                return false;
            }

            if (skillDatabase == null)
            {
                reason = "ワザデータがありません。";
                return false;
            }

            if (reelIndex < 0 || reelIndex >= ReelCount)
            {
                reason = "対象リールが不正です。";
                return false;
            }

            int startIndex = reelIndex * SlotsPerReel;
            int endExclusive = startIndex + SlotsPerReel;

            // A reel counts as owned only when the skill list covers all of its slots; for
            // example, reel index 1 needs at least 2 * SlotsPerReel entries.
            if (owned.SkillCount < endExclusive)
            {
                reason = $"{reelIndex + 1}リールを所持していません。";
                return false;
            }

            // Candidates come from the character's learnable list, with duplicates removed and
            // only skills found in the database kept.
            List<SkillData> candidates =
                CreateLearnableCandidates(characterData, skillDatabase);

            if (candidates.Count <= 0)
            {
                reason = "習得可能ワザがありません。";
                return false;
            }

            // Capacity is per reel and is read from the save record's stats.
            int capacity = owned.Stats.GetReelCapacity(reelIndex);
            int currentTotalCost = GetCurrentReelCost(owned, skillDatabase, reelIndex);

            for (int slot = 0; slot < SlotsPerReel; slot++)
            {
                string currentSkillID = owned.GetSkillID(startIndex + slot);
                int currentCost = GetSkillCost(currentSkillID, skillDatabase);

                for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
                {
                    SkillData candidate = candidates[candidateIndex];

                    if (candidate == null)
                    {
                        continue;
                    }

                    // A candidate equal to the skill already in this slot is skipped; it is
                    // compared only with this slot, so a skill already in another slot of the same
                    // reel can still be chosen.
                    if (string.Equals(
                        candidate.ID,
                        currentSkillID,
                        StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // Only one slot changes, so the new total is the old total minus this slot's
                    // cost plus the candidate's cost. Example: total 9, capacity 10, current slot
                    // cost 3 and candidate cost 4 give 10, which fits.
                    int newTotalCost =
                        currentTotalCost - currentCost + candidate.Cost;

                    // Returns on the first pair that fits, so this only proves that a swap exists;
                    // TryCreatePlan enumerates all of them.
                    if (newTotalCost <= capacity)
                    {
                        return true;
                    }
                }
            }

            reason = "1ワザだけ変更してキャパシティ内に収まる候補がありません。";
            return false;
        }

        public static bool TryCreatePlan(
            OwnedCharacterSaveData owned,
            CharacterData characterData,
            SkillDataDatabase skillDatabase,
            int reelIndex,
            out string[] newSkillIDs,
            out string resultText,
            out string errorMessage)
        {
            newSkillIDs = null;
            resultText = "";
            errorMessage = "";

            // Reuses CanShuffle for validation and for its message, so nulls, a bad index or an
            // unowned reel fail here before any arrays are built.
            if (!CanShuffle(
                owned,
                characterData,
                skillDatabase,
                reelIndex,
                out errorMessage))
            {
                return false;
            }

            List<SkillData> candidates =
                CreateLearnableCandidates(characterData, skillDatabase);

            int capacity = owned.Stats.GetReelCapacity(reelIndex);
            int startIndex = reelIndex * SlotsPerReel;
            int currentTotalCost =
                GetCurrentReelCost(owned, skillDatabase, reelIndex);

            // Holds a copy of the reel's current IDs; the save record stays unchanged until
            // ApplyPlan.
            newSkillIDs = new string[SlotsPerReel];

            for (int slot = 0; slot < SlotsPerReel; slot++)
            {
                newSkillIDs[slot] = owned.GetSkillID(startIndex + slot);
            }

            // Every slot and candidate pair that fits capacity becomes an option, so a skill that
            // fits in several slots is weighted once per slot.
            List<ReplacementOption> options = new List<ReplacementOption>();

            for (int slot = 0; slot < SlotsPerReel; slot++)
            {
                string currentSkillID = newSkillIDs[slot];
                int currentCost = GetSkillCost(currentSkillID, skillDatabase);

                for (int candidateIndex = 0; candidateIndex < candidates.Count; candidateIndex++)
                {
                    SkillData candidate = candidates[candidateIndex];

                    if (candidate == null)
                    {
                        continue;
                    }

                    if (string.Equals(
                        candidate.ID,
                        currentSkillID,
                        StringComparison.Ordinal))
                    {
                        continue;
                    }

                    int newTotalCost =
                        currentTotalCost - currentCost + candidate.Cost;

                    if (newTotalCost > capacity)
                    {
                        continue;
                    }

                    options.Add(
                        new ReplacementOption(
                            slot,
                            candidate,
                            newTotalCost));
                }
            }

            if (options.Count <= 0)
            {
                // Cleared so that a failed plan never returns a partly built array.
                newSkillIDs = null;
                errorMessage =
                    "1ワザだけ変更してキャパシティ内に収まる候補がありません。";
                return false;
            }

            // The int overload of UnityEngine.Random.Range excludes the maximum, so each option
            // from 0 to Count - 1 has an equal chance.
            ReplacementOption selected =
                options[UnityEngine.Random.Range(0, options.Count)];

            // Read before the slot is overwritten below, so the message shows the old skill.
            string previousSkillName =
                GetSkillDisplayName(newSkillIDs[selected.SlotIndex], skillDatabase);

            // Falls back to the skill ID when SlotName is blank, the same way GetSkillDisplayName
            // does.
            string newSkillName =
                string.IsNullOrWhiteSpace(selected.Skill.SlotName)
                    ? selected.Skill.ID
                    : selected.Skill.SlotName;

            newSkillIDs[selected.SlotIndex] = selected.Skill.ID;

            // Example: reel index 0, slot index 2, a new total of 8 and capacity 10 give
            // "1リールの3番目" and "コスト：8 / 10"; both positions are shown 1-based.
            resultText =
                $"{reelIndex + 1}リールの" +
                $"{selected.SlotIndex + 1}番目だけ変更しました。\n\n" +
                $"{previousSkillName}\n" +
                $"↓\n" +
                $"{newSkillName}\n\n" +
                $"コスト：{selected.TotalCost} / {capacity}";

            return true;
        }

        private static int GetSkillCost(
            string skillID,
            SkillDataDatabase skillDatabase)
        {
            // Blank IDs and skills missing from the database cost 0, so replacing an empty or
            // unknown slot adds the candidate's full cost.
            if (string.IsNullOrWhiteSpace(skillID) || skillDatabase == null)
            {
                return 0;
            }

            if (skillDatabase.TryGetData(skillID, out SkillData data) && data != null)
            {
                return data.Cost;
            }

            return 0;
        }

        private static string GetSkillDisplayName(
            string skillID,
            SkillDataDatabase skillDatabase)
        {
            if (string.IsNullOrWhiteSpace(skillID))
            {
                // This placeholder is shown for an empty slot; an ID that is not in the database
                // is shown as the raw ID.
                return "―";
            }

            if (skillDatabase != null &&
                skillDatabase.TryGetData(skillID, out SkillData data) &&
                data != null)
            {
                return string.IsNullOrWhiteSpace(data.SlotName)
                    ? data.ID
                    : data.SlotName;
            }

            return skillID;
        }

        /// <summary>
        /// 事前に作成済みの計画をセーブデータへ適用します。
        /// 選択中のリールだけを上書きします。
        /// </summary>
        public static void ApplyPlan(
            OwnedCharacterSaveData owned,
            int reelIndex,
            IReadOnlyList<string> newSkillIDs)
        {
            if (owned == null)
            {
                throw new ArgumentNullException(nameof(owned));
            }

            // Requires exactly SlotsPerReel IDs, which is the length of the array TryCreatePlan
            // returns.
            if (newSkillIDs == null || newSkillIDs.Count != SlotsPerReel)
            {
                throw new ArgumentException(
                    "New skill plan must contain exactly 6 skills.",
                    nameof(newSkillIDs));
            }

            if (reelIndex < 0 || reelIndex >= ReelCount)
            {
                throw new ArgumentOutOfRangeException(nameof(reelIndex));
            }

            int startIndex = reelIndex * SlotsPerReel;

            // Capacity is not checked here; only the plan's length, the reel index and reel
            // ownership are.
            if (owned.SkillCount < startIndex + SlotsPerReel)
            {
                throw new InvalidOperationException(
                    "The target reel is not available.");
            }

            for (int slot = 0; slot < SlotsPerReel; slot++)
            {
                // Writes only this reel's slots; entries outside startIndex to startIndex +
                // SlotsPerReel - 1 are untouched.
                owned.SetSkillID(startIndex + slot, newSkillIDs[slot]);
            }
        }

        public static int GetCurrentReelCost(
            OwnedCharacterSaveData owned,
            SkillDataDatabase skillDatabase,
            int reelIndex)
        {
            // Invalid input yields 0 rather than an exception.
            if (owned == null ||
                skillDatabase == null ||
                reelIndex < 0 ||
                reelIndex >= ReelCount)
            {
                return 0;
            }

            int startIndex = reelIndex * SlotsPerReel;
            // Clamped to SkillCount, so a partly present reel sums only the slots that exist.
            int endExclusive = Math.Min(
                startIndex + SlotsPerReel,
                owned.SkillCount);

            int total = 0;

            for (int i = startIndex; i < endExclusive; i++)
            {
                string skillID = owned.GetSkillID(i);

                if (string.IsNullOrWhiteSpace(skillID))
                {
                    continue;
                }

                // Unknown skill IDs add nothing to the total, the same as in GetSkillCost.
                if (skillDatabase.TryGetData(skillID, out SkillData data) && data != null)
                {
                    total += data.Cost;
                }
            }

            return total;
        }

        private static List<SkillData> CreateLearnableCandidates(
            CharacterData characterData,
            SkillDataDatabase skillDatabase)
        {
            List<SkillData> candidates = new List<SkillData>();
            HashSet<string> added = new HashSet<string>(StringComparer.Ordinal);

            for (int i = 0; i < characterData.LearnableSkillIDs.Count; i++)
            {
                string skillID = characterData.LearnableSkillIDs[i];

                if (string.IsNullOrWhiteSpace(skillID))
                {
                    continue;
                }

                // Trimmed before duplicate removal, so padded and unpadded spellings of one ID
                // count once, and the database is queried with the trimmed ID.
                skillID = skillID.Trim();

                // The first occurrence wins and keeps its position, so candidate order follows the
                // learnable list.
                if (!added.Add(skillID))
                {
                    continue;
                }

                // An ID absent from the database is dropped, and any later repeat of it is skipped
                // because it was already recorded as seen.
                if (!skillDatabase.TryGetData(skillID, out SkillData data) || data == null)
                {
                    continue;
                }

                candidates.Add(data);
            }

            return candidates;
        }

        private static int GetMinimumCost(
            IReadOnlyList<SkillData> candidates)
        {
            int minimum = int.MaxValue;

            for (int i = 0; i < candidates.Count; i++)
            {
                minimum = Math.Min(minimum, candidates[i].Cost);
            }

            return minimum == int.MaxValue ? 0 : minimum;
        }
    }
}
