/*
 * Provides page arithmetic for paged lists and a grid cell that shows a skill name and forwards
 * its button click.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Game.App.UI
{
    public static class PageUtility
    {
        /// <summary>
        /// Never below 1, so an empty list still has page 0; a perPage below 1 counts as 1. For
        /// example, 25 items at 10 per page gives 3 pages.
        /// </summary>
        public static int PageCount(int count, int perPage) { return Mathf.Max(1, Mathf.CeilToInt((float)count / Mathf.Max(1, perPage))); }
        public static int ClampPage(int page, int count, int perPage) { return Mathf.Clamp(page, 0, PageCount(count, perPage) - 1); }
        /// <summary>
        /// Wraps any page index into range, including negatives: with 3 pages, -1 gives 2 and 3
        /// gives 0.
        /// </summary>
        public static int WrapPage(int page, int count, int perPage) { int pages=PageCount(count,perPage); return ((page%pages)+pages)%pages; }
    }

    [DisallowMultipleComponent]
    public sealed class CharacterSkillGridItem : MonoBehaviour
    {
        [SerializeField] private Text _name;
        [SerializeField] private Button _button;

        public void SetSkillName(string skillName)
        {
            if (_name != null) _name.text = skillName;
        }

        public void SetClickCallback(Action onClick)
        {
            if (_button == null) return;
            // Replaces any earlier callback instead of stacking it; passing null leaves the button
            // with no listener.
            _button.onClick.RemoveAllListeners();
            if (onClick != null) _button.onClick.AddListener(() => onClick());
        }
    }
}
