/*
 * Marked Serializable so Unity can store chapters, with their prefecture stages, in
 * ChapterCatalog's serialized list.
 */
using System;
using System.Collections.Generic;

namespace Game.App.Content
{
    [Serializable]
    public sealed class ChapterDefinition
    {
        public string ID;
        public string Name;
        public string Description;
        public List<JapanStageDefinition> JapanStages = new List<JapanStageDefinition>();
    }
}
