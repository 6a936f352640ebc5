/*
 * Holds the outcome of one skill-slot reroll preview or attempt: the slot, the skill before and
 * after, and an error text that is empty on success.
 */
namespace Game.Battle.Skill.Change
{
    public sealed class CharacterSkillChangeResult
    {
        public int SlotIndex { get; }
        public SkillData OldSkill { get; }
        public SkillData NewSkill { get; }
        public string ErrorMessage { get; }

        /// <summary>
        /// True only when a new skill exists and its ID differs from the old one; an empty old slot
        /// counts as a change.
        /// </summary>
        public bool IsChanged =>
            NewSkill != null &&
            (OldSkill == null || OldSkill.ID != NewSkill.ID);

        public string OldSkillName =>
            OldSkill?.SlotName ?? "空のスロット";

        public string NewSkillName =>
            NewSkill?.SlotName ?? "";

        public CharacterSkillChangeResult(
            int slotIndex,
            SkillData oldSkill,
            SkillData newSkill,
            string errorMessage = "")
        {
            SlotIndex = slotIndex;
            OldSkill = oldSkill;
            NewSkill = newSkill;
            ErrorMessage = errorMessage ?? "";
        }
    }
}
