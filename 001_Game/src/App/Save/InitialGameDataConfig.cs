using System.Collections.Generic;
using UnityEngine;

namespace Game.App.Save
{
    /// <summary>
    /// What a new save starts with: the starter characters (the first three form 編成 1), the
    /// starter items and the first unlocked stage.
    /// </summary>
    public sealed class InitialGameDataConfig : ScriptableObject
    {
        public List<StarterCharacterDefinition> StarterCharacters = new();
        public List<StarterItemDefinition> StarterItems = new();
        public string FirstUnlockedStageID = "";
    }
}
