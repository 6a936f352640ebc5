using System;
using System.Collections.Generic;
using Game.Battle.Skill;
using UnityEngine;

namespace Game.App.UI
{
    /// <summary>
    /// Shows a character's skills in order, one copied item per skill; a tap reports the skill's
    /// name and description.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CharacterSkillGridView : MonoBehaviour
    {
        [SerializeField] private CharacterSkillGridItem _itemPrefab;
        [SerializeField] private RectTransform _content;
        private readonly List<CharacterSkillGridItem> _items = new List<CharacterSkillGridItem>();

        public event Action<string, string> OnSkillClicked;

        /// <summary>
        /// Items are reused between calls; the ones beyond the skill count are hidden.
        /// </summary>
        public void Show(IReadOnlyList<string> skillIDs, SkillDataDatabase skills)
        {
            int count = skillIDs?.Count ?? 0;
            while (_items.Count < count) _items.Add(Instantiate(_itemPrefab, _content));
            for (int i = 0; i < _items.Count; i++)
            {
                CharacterSkillGridItem item = _items[i];
                item.gameObject.SetActive(i < count);
                if (i >= count) continue;
                SkillData skill = skills?.GetData(skillIDs[i]);
                // An unknown ID still shows, by its ID and with no description.
                string skillName = skill == null || string.IsNullOrWhiteSpace(skill.SlotName) ? skillIDs[i] : skill.SlotName;
                string description = skill?.Description ?? "";
                item.SetSkillName(skillName);
                item.SetClickCallback(() => OnSkillClicked?.Invoke(skillName, description));
            }
        }
    }
}
