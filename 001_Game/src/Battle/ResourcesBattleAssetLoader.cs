/*
 * Loads effect prefabs synchronously through Resources and passes each result to a callback. The
 * loading is wrapped as a coroutine that finishes in its first step.
 */
using System;
using System.Collections;
using UnityEngine;

namespace Game.Battle
{
    /// <summary>
    /// Loads battle effect prefabs from Resources under a root folder.
    /// </summary>
    public sealed class ResourcesBattleAssetLoader : IBattleAssetLoader
    {
        private readonly string _rootPath;

        public ResourcesBattleAssetLoader(string rootPath)
        {
            // Spaces and trailing slashes are removed, so a root of "Effects/ " and a root of
            // "Effects" both load "Effects/Fire" for the ID "Fire".
            _rootPath = (rootPath ?? "").Trim().TrimEnd('/');
        }

        public IEnumerator LoadEffectPrefabTask(string effectPrefabID, Action<GameObject> completed)
        {
            string path = string.IsNullOrEmpty(_rootPath) ? effectPrefabID : _rootPath + "/" + effectPrefabID;
            // A prefab that is not found reaches the callback as null.
            completed?.Invoke(Resources.Load<GameObject>(path));
            yield break;
        }
    }
}
