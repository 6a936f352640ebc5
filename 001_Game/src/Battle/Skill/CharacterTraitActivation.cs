/*
 * Immutable record of one character trait activation: its trait data, a value that is never
 * negative, and a trimmed target instance ID that is empty when none is given.
 */
using System;
using Game.Character;

namespace Game.Battle.Skill
{
    public sealed class CharacterTraitActivation
    {
        public CharacterTraitData TraitData { get; }
        public CharacterTraitType TraitType => TraitData.TraitType;
        public int Value { get; }
        public string TargetInstanceID { get; }
        public CharacterTraitActivation(CharacterTraitData traitData, int value, string targetInstanceID = "")
        {
            TraitData = traitData ?? throw new ArgumentNullException(nameof(traitData));
            // A negative value such as -5 is stored as 0.
            Value = Math.Max(0, value);
            TargetInstanceID = targetInstanceID?.Trim() ?? "";
        }
    }
}
