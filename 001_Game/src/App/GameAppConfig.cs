using Game.App.Content;
using Game.App.Save;
using UnityEngine;

namespace Game.App
{
    /// <summary>
    /// The app's content and starting data, made at run time by GameAppBootstrap.
    /// </summary>
    public sealed class GameAppConfig : ScriptableObject
    {
        public ItemCatalog ItemCatalog;
        public ChapterCatalog ChapterCatalog;
        public InitialGameDataConfig InitialGameData;
    }
}
