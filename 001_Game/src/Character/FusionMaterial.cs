/*
 * Identifies one fusion input by its kind and a trimmed ID, with value equality and hashing so
 * materials can be compared. The constructor and both factories normalise the ID, so a null ID
 * becomes empty and IsValid then reports false.
 */
using Game.App.Save;
using UnityEngine;

namespace Game.Character
{
    public readonly struct FusionMaterial : System.IEquatable<FusionMaterial>
    {
        /// <summary>
        /// 素材来源：角色或道具。
        /// </summary>
        public readonly FusionMaterialKind Kind;

        public readonly string ID;
        public FusionMaterial(FusionMaterialKind kind, string id)
        {
            Kind = kind;
            ID = (id ?? string.Empty).Trim();
        }

        public bool IsValid => !string.IsNullOrWhiteSpace(ID);

        public bool IsCharacter => Kind == FusionMaterialKind.Character;

        public bool IsItem => Kind == FusionMaterialKind.Item;
        public static FusionMaterial Character(string id)
        {
            return new FusionMaterial(FusionMaterialKind.Character, id);
        }

        public static FusionMaterial Item(string id)
        {
            return new FusionMaterial(FusionMaterialKind.Item, id);
        }
        /// <summary>
        /// Ordinal and case-sensitive, so "abc" and "ABC" differ, and equal IDs with different
        /// kinds are also unequal.
        /// </summary>
        public bool Equals(FusionMaterial other)
             => Kind == other.Kind && string.Equals(ID, other.ID, System.StringComparison.Ordinal);
        public override bool Equals(object obj)
         => obj is FusionMaterial other && Equals(other);
        public override int GetHashCode()
        {
            unchecked
            {
                // ID is null only in a default struct, whose ID part then hashes as 0.
                return ((int)Kind * 397) ^ (ID == null ? 0 : ID.GetHashCode());
            }
        }
        public override string ToString()
            => $"{Kind}:{ID}";
    }
}
