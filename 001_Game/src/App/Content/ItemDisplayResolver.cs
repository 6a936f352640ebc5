/*
 * Turns an item ID into a display name, description and icon by looking it up in an item database
 * and loading the icon sprite from Resources. Callers get a success flag and a readonly
 * ItemDisplayInfo value.
 */
using Game.Item;
using UnityEngine;

namespace Game.App.Content
{
    /// <summary>
    /// Scene ownership: none.
    /// Resolves display information for an item ID.
    /// </summary>
    public readonly struct ItemDisplayInfo
    {
        public string Name { get; }
        public string Description { get; }
        public Sprite Icon { get; }

        public ItemDisplayInfo(string name, string description, Sprite icon)
        {
            Name = name;
            Description = description;
            Icon = icon;
        }
    }

    public static class ItemDisplayResolver
    {
        public static bool TryResolve(string itemID, ItemDataDatabase itemDatabase, out ItemDisplayInfo info)
        {
            info = default;
            if (itemDatabase == null || string.IsNullOrWhiteSpace(itemID)) return false;
            // Fails, leaving info as default, when the database is missing, the ID is blank or the
            // trimmed ID is not found. A found item succeeds even if its icon can't be loaded.
            if (!itemDatabase.TryGetData(itemID.Trim(), out var data)) return false;

            // A blank name falls back to the ID, so an item with ID "slime_jelly" and an empty
            // Name displays as "slime_jelly". A null description becomes "".
            string displayName = string.IsNullOrWhiteSpace(data.Name) ? data.ID : data.Name;
            Sprite icon = LoadSprite(data.ImagePath);
            info = new ItemDisplayInfo(displayName, data.Description ?? "", icon);
            return true;
        }

        public static Sprite LoadSprite(string imagePath)
        {
            if (string.IsNullOrWhiteSpace(imagePath)) return null;
            return Resources.Load<Sprite>(imagePath.Trim());
        }
    }
}
