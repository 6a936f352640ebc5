/*
 * Holds the chapter list as an asset. Initialize stores the given list itself, not a copy, so
 * later edits to that list show through Chapters.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.App.Content
{
    public sealed class ChapterCatalog : ScriptableObject
    {
        [SerializeField] private List<ChapterDefinition> _chapters = new List<ChapterDefinition>();

        public IReadOnlyList<ChapterDefinition> Chapters => _chapters;

        public void Initialize(List<ChapterDefinition> chapters)
        {
            _chapters = chapters;
        }
    }
}
