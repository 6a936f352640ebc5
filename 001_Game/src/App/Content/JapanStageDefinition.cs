using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.App.Content
{
    /// <summary>
    /// One prefecture stage: its place on the map, its enemies and the stages it opens onto.
    /// </summary>
    [Serializable]
    public sealed class JapanStageDefinition
    {
        public string StageID;
        public Vector2 MapPosition;
        public List<StageEnemyDefinition> Enemies = new List<StageEnemyDefinition>();
        public List<string> NeighborStageIDs = new List<string>();
    }
}
