/*
 * Cross-checks loaded data and collects every problem as a message instead of stopping at the
 * first one; an empty list means nothing was found. Two methods check that the skill IDs
 * characters refer to exist in the skill database, and one checks each skill's own settings for
 * contradictions between its effects, category and targeting. The methods throw only when a
 * database argument is null. They read already-built databases, so both databases must be loaded
 * before these are called.
 */
using System;
using System.Collections.Generic;
using Game.Character;

namespace Game.Battle.Skill
{
    public static class SkillDataValidator
    {
        /// <summary>
        /// Looks up every learnable ID of every character; each miss adds one message, so a skill
        /// missing for three characters produces three messages.
        /// </summary>
        public static List<string> ValidateCharacterLearnableSkills(
            CharacterDataDatabase characterDatabase,
            SkillDataDatabase skillDatabase)
        {
            if (characterDatabase == null)
            {
                throw new ArgumentNullException(nameof(characterDatabase));
            }

            if (skillDatabase == null)
            {
                throw new ArgumentNullException(nameof(skillDatabase));
            }

            List<string> errors = new List<string>();

            for (int i = 0; i < characterDatabase.Datas.Count; i++)
            {
                CharacterData character = characterDatabase.Datas[i];

                for (int j = 0; j < character.LearnableSkillIDs.Count; j++)
                {
                    string skillID = character.LearnableSkillIDs[j];

                    // TryGetData returns false for null or empty IDs, so blank entries are
                    // reported as not found rather than skipped.
                    if (!skillDatabase.TryGetData(skillID, out _))
                    {
                        errors.Add(
                            "Skill data was not found. CharacterID: "
                            + character.ID
                            + ", SkillID: "
                            + skillID);
                    }
                }
            }

            return errors;
        }
        /// <summary>
        /// Unlike learnable skills, every character needs a special skill: a blank or whitespace ID
        /// is an error in its own right.
        /// </summary>
        public static List<string> ValidateCharacterSpecialSkills(
            CharacterDataDatabase characterDatabase,
            SkillDataDatabase skillDatabase)
        {
            if (characterDatabase == null)
            {
                throw new ArgumentNullException(nameof(characterDatabase));
            }

            if (skillDatabase == null)
            {
                throw new ArgumentNullException(nameof(skillDatabase));
            }

            List<string> errors = new List<string>();

            for (int i = 0; i < characterDatabase.Datas.Count; i++)
            {
                CharacterData character = characterDatabase.Datas[i];

                if (string.IsNullOrWhiteSpace(character.SpecialSkillID))
                {
                    errors.Add("SpecialSkillID is empty. CharacterID: " + character.ID);
                    // Skipping the lookup avoids a second "not found" message for the same blank
                    // ID.
                    continue;
                }

                if (!skillDatabase.TryGetData(character.SpecialSkillID, out _))
                {
                    errors.Add(
                        "Special skill data was not found. CharacterID: "
                        + character.ID
                        + ", SkillID: "
                        + character.SpecialSkillID);
                }
            }

            return errors;
        }
        /// <summary>
        /// One skill can add several messages, since the checks below are independent.
        /// </summary>
        public static List<string> ValidateSkillSettings(SkillDataDatabase skillDatabase)
        {
            if (skillDatabase == null)
            {
                throw new ArgumentNullException(nameof(skillDatabase));
            }

            List<string> errors = new List<string>();

            for (int i = 0; i < skillDatabase.Datas.Count; i++)
            {
                SkillData data = skillDatabase.Datas[i];

                if (data.Effects.Count <= 0)
                {
                    errors.Add("Effects is empty. SkillID: " + data.ID);
                }

                // Skills in the Nothing category may keep None target settings; any other category
                // needs both team and rule set.
                if (data.SkillCategory != SkillCategory.Nothing)
                {
                    if (data.TargetTeam == SkillTargetTeam.None
                        || data.TargetRule == SkillTargetRule.None)
                    {
                        errors.Add("Target setting is None. SkillID: " + data.ID);
                    }
                }

                // Checked per effect, so a skill with two Damage effects and a Dead target state
                // gets the same message twice.
                for (int j = 0; j < data.Effects.Count; j++)
                {
                    SkillEffectData effect = data.Effects[j];

                    if (effect.EffectType == SkillEffectType.Revive
                        && data.TargetState != SkillTargetState.Dead)
                    {
                        errors.Add("Revive skill TargetState should be Dead. SkillID: " + data.ID);
                    }

                    if (effect.EffectType == SkillEffectType.Damage
                        && data.TargetState == SkillTargetState.Dead)
                    {
                        errors.Add("Damage skill TargetState is Dead. SkillID: " + data.ID);
                    }
                }
            }

            return errors;
        }
    }
}
