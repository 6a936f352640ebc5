using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.App.Content
{
    public sealed class ItemCatalog : ScriptableObject
    {
        [SerializeField] private List<ItemDefinition> _items = new List<ItemDefinition>();

        public void Initialize(List<ItemDefinition> items)
        {
            _items = items;
        }

        /// <summary>
        /// Null when no item has the ID; IDs compare ordinally.
        /// </summary>
        public ItemDefinition Find(string id)
        {
            return _items.Find(item => item != null && string.Equals(item.ID, id, StringComparison.Ordinal));
        }
    }
}
