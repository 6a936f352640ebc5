/*
 * Immutable record of an equipment item's activation, with a trimmed ID, name and message and a
 * value clamped to zero or more; null strings become empty.
 */
using System;

namespace Game.Battle.Skill
{
    public sealed class EquipmentActivation
    {
        public string ItemID { get; }
        public string ItemName { get; }
        public int Value { get; }
        public string Message { get; }
        public EquipmentActivation(string itemID, string itemName, int value = 0, string message = "")
        {
            ItemID = itemID?.Trim() ?? "";
            ItemName = itemName?.Trim() ?? "";
            Value = Math.Max(0, value);
            Message = message?.Trim() ?? "";
        }
    }
}
