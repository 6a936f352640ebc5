/*
 * Rerolls one skill slot of an owned character into a different learnable skill in two steps.
 * PreviewSkillChange draws a candidate by weighted random choice without touching the save data.
 * TryApplySkillChange writes that candidate through the slot service once the caller confirms.
 * Candidates come from the character's learnable skill IDs, are filtered by the reel cost rule and
 * the change settings, and are then weighted by cost according to the battle difficulty. The
 * preview keeps the slot's old skill so apply can refuse if the slot changed in between, and
 * ChangeSkill runs both steps at once with the Take difficulty.
 */
using System;
using System.Collections.Generic;
using Game.Character;

namespace Game.Battle.Skill.Change
{
    public sealed class CharacterSkillChangeSelector
    {
        private readonly SkillDataDatabase _skillDatabase;
        private readonly CharacterSkillSlotService _slotService;
        private readonly IBattleRandom _random;

        public CharacterSkillChangeSelector(
            SkillDataDatabase skillDatabase,
            CharacterSkillSlotService slotService,
            IBattleRandom random)
        {
            _skillDatabase = skillDatabase ?? throw new ArgumentNullException(nameof(skillDatabase));
            _slotService = slotService ?? throw new ArgumentNullException(nameof(slotService));
            _random = random ?? throw new ArgumentNullException(nameof(random));
        }

        /// <summary>
        /// A bad slot or an empty pool does not throw; it comes back as a result with a null
        /// NewSkill and an error, so IsChanged is false. Null settings fall back to a default
        /// instance.
        /// </summary>
        public CharacterSkillChangeResult PreviewSkillChange(
            OwnedCharacterSaveData saveData,
            CharacterData characterData,
            int slotIndex,
            CharacterSkillChangeSettings settings,
            BattleDifficulty difficulty = BattleDifficulty.Take)
        {
            if (saveData == null)
                throw new ArgumentNullException(nameof(saveData));

            if (characterData == null)
                throw new ArgumentNullException(nameof(characterData));

            settings ??= new CharacterSkillChangeSettings();

            if (slotIndex < 0 || slotIndex >= saveData.SkillCount)
            {
                return new CharacterSkillChangeResult(
                    slotIndex,
                    null,
                    null,
                    $"Slot index is out of range. Index: {slotIndex}");
            }

            // An empty, whitespace or unresolvable stored ID gives a null oldSkill, which the
            // candidate filter treats as an empty slot of cost 0.
            string oldSkillID = saveData.GetSkillID(slotIndex);
            SkillData oldSkill = GetSkillOrNull(oldSkillID);

            List<WeightedCandidate> candidates =
                CreateCandidates(
                    saveData,
                    characterData,
                    slotIndex,
                    oldSkill,
                    settings,
                    difficulty);

            if (candidates.Count <= 0)
            {
                return new CharacterSkillChangeResult(
                    slotIndex,
                    oldSkill,
                    null,
                    "Learnable skill candidate is empty.");
            }

            SkillData newSkill =
                SelectWeightedSkill(candidates);

            return new CharacterSkillChangeResult(
                slotIndex,
                oldSkill,
                newSkill);
        }

        public bool TryApplySkillChange(
            OwnedCharacterSaveData saveData,
            CharacterData characterData,
            CharacterSkillChangeResult preview,
            out string errorMessage)
        {
            if (saveData == null)
                throw new ArgumentNullException(nameof(saveData));

            if (characterData == null)
                throw new ArgumentNullException(nameof(characterData));

            // A failed or no-op preview is rejected here, so a result straight from
            // PreviewSkillChange can be passed in without checking it first.
            if (preview == null || !preview.IsChanged || preview.NewSkill == null)
            {
                errorMessage = "Skill change preview is empty.";
                return false;
            }

            if (preview.SlotIndex < 0 || preview.SlotIndex >= saveData.SkillCount)
            {
                errorMessage = $"Slot index is out of range. Index: {preview.SlotIndex}";
                return false;
            }

            // The current ID is resolved the same way as in the preview, so an empty or unknown
            // slot and a null OldSkill still compare equal.
            string currentSkillID = GetSkillOrNull(saveData.GetSkillID(preview.SlotIndex))?.ID ?? "";
            string expectedOldSkillID = preview.OldSkill?.ID ?? "";

            if (!string.Equals(currentSkillID, expectedOldSkillID, StringComparison.Ordinal))
            {
                errorMessage = "Skill change preview is stale. The source slot was modified before confirmation.";
                return false;
            }

            // Previews may offer a skill that leaves the reel above capacity as long as it lowers
            // the reel total, so the slot service is called with allowBalanceExceeded set, and its
            // error message becomes the caller's.
            return _slotService.TrySetSkill(
                saveData,
                characterData,
                preview.SlotIndex,
                preview.NewSkill.ID,
                out errorMessage,
                allowBalanceExceeded: true);
        }

        /// <summary>
        /// Preview and apply in one call. If apply fails, the returned result keeps the old skill,
        /// has no new skill and carries the apply error, so IsChanged reads false.
        /// </summary>
        public CharacterSkillChangeResult ChangeSkill(
            OwnedCharacterSaveData saveData,
            CharacterData characterData,
            int slotIndex,
            CharacterSkillChangeSettings settings)
        {
            CharacterSkillChangeResult preview =
                PreviewSkillChange(
                    saveData,
                    characterData,
                    slotIndex,
                    settings,
                    BattleDifficulty.Take);

            if (!preview.IsChanged)
                return preview;

            if (!TryApplySkillChange(
                    saveData,
                    characterData,
                    preview,
                    out string errorMessage))
            {
                return new CharacterSkillChangeResult(
                    slotIndex,
                    preview.OldSkill,
                    null,
                    errorMessage);
            }

            return preview;
        }

        private List<WeightedCandidate> CreateCandidates(
            OwnedCharacterSaveData saveData,
            CharacterData characterData,
            int slotIndex,
            SkillData oldSkill,
            CharacterSkillChangeSettings settings,
            BattleDifficulty difficulty)
        {
            var candidates = new List<WeightedCandidate>();

            // Cost limits are per reel, so the slot is mapped to its reel, and the reel's total
            // cost and capacity are read once before the loop.
            int reelIndex =
                CharacterSkillSlotService.GetReelIndexForSlot(slotIndex);

            int currentTotalCost =
                _slotService.GetReelTotalCost(
                    saveData,
                    reelIndex);

            int capacity =
                saveData.Stats.GetReelCapacity(reelIndex);

            int oldSkillCost =
                oldSkill?.Cost ?? 0;

            for (int i = 0; i < characterData.LearnableSkillIDs.Count; i++)
            {
                string skillID = characterData.LearnableSkillIDs[i];

                if (!_skillDatabase.TryGetData(skillID, out SkillData newSkill))
                    continue;

                if (newSkill == null)
                    continue;

                // Rerolling into the skill already in the slot is excluded, so a successful
                // preview from a filled slot always changes the ID.
                if (oldSkill != null &&
                    string.Equals(
                        oldSkill.ID,
                        newSkill.ID,
                        StringComparison.Ordinal))
                {
                    continue;
                }

                // This is the reel cost if this skill replaced the old one. Example: capacity 10,
                // current total 12, old cost 3. A cost-2 skill gives 11, which is over capacity
                // but not above 12, so reducesCostExceed keeps it; a cost-4 skill gives 13 and is
                // dropped.
                int nextReelCost =
                    currentTotalCost - oldSkillCost + newSkill.Cost;

                bool staysWithinCapacity =
                    nextReelCost <= capacity;

                bool reducesCostExceed =
                    currentTotalCost > capacity &&
                    nextReelCost <= currentTotalCost;

                if (!staysWithinCapacity && !reducesCostExceed)
                    continue;

                int weight =
                    GetCandidateWeight(
                        newSkill,
                        oldSkillCost,
                        settings);

                // A settings weight of zero or less removes the skill from the pool; weights that
                // pass are floored at 1 by WeightedCandidate.
                if (weight <= 0)
                    continue;

                candidates.Add(
                    new WeightedCandidate(
                        newSkill,
                        weight));
            }

            // Every kept weight is then reassigned from the candidate's cost and the difficulty.
            ApplyDifficultyCostWeights(candidates, difficulty);
            return candidates;
        }

        /// <summary>
        /// Spreads weights across the pool's cost range. Take favours cheaper skills, from 120 down
        /// to 100; Matsu favours costlier ones, from 100 up to 120; any other difficulty gives all
        /// 100.
        /// </summary>
        private static void ApplyDifficultyCostWeights(
            IReadOnlyList<WeightedCandidate> candidates,
            BattleDifficulty difficulty)
        {
            if (candidates == null || candidates.Count <= 0)
                return;

            int minCost = candidates[0].Skill.Cost;
            int maxCost = minCost;

            for (int i = 1; i < candidates.Count; i++)
            {
                int cost = candidates[i].Skill.Cost;
                minCost = Math.Min(minCost, cost);
                maxCost = Math.Max(maxCost, cost);
            }

            int costRange = maxCost - minCost;

            for (int i = 0; i < candidates.Count; i++)
            {
                // The offset scales a skill's cost position to 0–20 with integer division.
                // Example: costs 2, 4 and 6 give range 4 and offsets 0, 10 and 20, so Take weights
                // are 120, 110 and 100. When all costs are equal the range is 0 and every offset
                // is 0.
                int costOffset = costRange <= 0
                    ? 0
                    : (candidates[i].Skill.Cost - minCost) * 20 / costRange;

                switch (difficulty)
                {
                    case BattleDifficulty.Take:
                        candidates[i].Weight = 120 - costOffset;
                        break;

                    case BattleDifficulty.Matsu:
                        candidates[i].Weight = 100 + costOffset;
                        break;

                    default:
                        candidates[i].Weight = 100;
                        break;
                }
            }
        }

        /// <summary>
        /// Picks a settings weight by category, checked in this order: net positive dice
        /// modification, net negative, then cost higher than, equal to or lower than the old
        /// skill's cost (0 for an empty slot).
        /// </summary>
        private static int GetCandidateWeight(
            SkillData skill,
            int oldCost,
            CharacterSkillChangeSettings settings)
        {
            int diceValue = GetModifyDiceValue(skill);

            if (diceValue > 0)
                return settings.PositiveDiceSkillWeight;

            if (diceValue < 0)
                return settings.LastSixNegativeDiceSkillWeight;

            if (skill.Cost > oldCost)
                return settings.HigherCostWeight;

            if (skill.Cost == oldCost)
                return settings.SameCostWeight;

            return settings.LowerCostWeight;
        }

        /// <summary>
        /// Sums the Value of every ModifyDiceSkillEffectData effect; e.g. +2 and -1 give +1, which
        /// counts as positive.
        /// </summary>
        private static int GetModifyDiceValue(SkillData skill)
        {
            if (skill == null)
                return 0;

            int result = 0;

            for (int i = 0; i < skill.Effects.Count; i++)
            {
                if (skill.Effects[i] is ModifyDiceSkillEffectData modifyDice)
                {
                    result += modifyDice.Value;
                }
            }

            return result;
        }

        /// <summary>
        /// Cumulative draw. With weights 120, 110 and 100 the total is 330; a roll of 150 passes
        /// the first (150 ≥ 120), leaves 30 and lands on the second. Callers reach this only with a
        /// non-empty list.
        /// </summary>
        private SkillData SelectWeightedSkill(
            IReadOnlyList<WeightedCandidate> candidates)
        {
            int totalWeight = 0;

            for (int i = 0; i < candidates.Count; i++)
            {
                totalWeight += candidates[i].Weight;
            }

            int roll = _random.Range(0, totalWeight);

            for (int i = 0; i < candidates.Count; i++)
            {
                WeightedCandidate candidate = candidates[i];

                if (roll < candidate.Weight)
                    return candidate.Skill;

                roll -= candidate.Weight;
            }

            // Reached only if the roll is not below the summed weights; the last candidate is
            // returned in that case.
            return candidates[candidates.Count - 1].Skill;
        }

        /// <summary>
        /// Null or whitespace-only IDs count as an empty slot, and the ID is trimmed before lookup.
        /// Preview and apply both resolve through here, which keeps the stale check consistent with
        /// the preview.
        /// </summary>
        private SkillData GetSkillOrNull(string skillID)
        {
            if (string.IsNullOrWhiteSpace(skillID))
                return null;

            _skillDatabase.TryGetData(
                skillID.Trim(),
                out SkillData skill);

            return skill;
        }

        /// <summary>
        /// Weight is settable so ApplyDifficultyCostWeights can rewrite it after construction; the
        /// constructor floors the initial weight at 1.
        /// </summary>
        private sealed class WeightedCandidate
        {
            public SkillData Skill { get; }
            public int Weight { get; set; }

            public WeightedCandidate(
                SkillData skill,
                int weight)
            {
                Skill = skill;
                Weight = Math.Max(1, weight);
            }
        }
    }
}
