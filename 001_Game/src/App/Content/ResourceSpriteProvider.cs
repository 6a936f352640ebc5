using UnityEngine;

namespace Game.App.Content
{
    /// <summary>
    /// Scene ownership: none.
    /// Loads character and item sprites from Resources; missing sprites return null.
    /// </summary>
    public static class ResourceSpriteProvider
    {
        /// <summary>
        /// Resources/Characters/&lt;ID&gt;/Face.
        /// </summary>
        public static Sprite CharacterFace(string characterID)
        {
            return LoadCharacterSprite(characterID, "Face");
        }

        /// <summary>
        /// Resources/Characters/&lt;ID&gt;/Illust.
        /// </summary>
        public static Sprite CharacterIllust(string characterID)
        {
            return LoadCharacterSprite(characterID, "Illust");
        }

        /// <summary>
        /// Null for a null item or one without an icon path.
        /// </summary>
        public static Sprite ItemIcon(ItemDefinition item)
        {
            return ItemDisplayResolver.LoadSprite(item?.IconResourcesPath);
        }

        static Sprite LoadCharacterSprite(string characterID, string fileName)
        {
            if (string.IsNullOrWhiteSpace(characterID)) return null;
            return Resources.Load<Sprite>("Characters/" + characterID.Trim() + "/" + fileName);
        }
    }
}
