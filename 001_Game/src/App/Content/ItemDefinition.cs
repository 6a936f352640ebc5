using System;

namespace Game.App.Content
{
    [Serializable]
    public sealed class ItemDefinition
    {
        public string ID;
        public string Name;
        public string Description;
        /// <summary>
        /// Resources path of the icon; empty when the item has none.
        /// </summary>
        public string IconResourcesPath;
    }
}
