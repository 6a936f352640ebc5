using System;
using System.Collections;
using UnityEngine;

namespace Game.Battle
{
    /// <summary>
    /// バトルで使うアセットの読み込み。
    /// </summary>
    public interface IBattleAssetLoader
    {
        /// <summary>
        /// エフェクトPrefabを読み込み、完了時に通知する。
        /// </summary>
        IEnumerator LoadEffectPrefabTask(string effectPrefabID, Action<GameObject> completed);
    }
}
