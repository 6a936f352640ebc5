/*
 * Contract for a component that plays enum-keyed sprite motions for one character. Play starts a
 * motion and returns at once, while PlayTask is a coroutine that can be waited on. Loaded clips
 * are kept in a per-motion cache.
 */
using System;
using System.Collections;
using UnityEngine;

namespace SimpleGameFramework.Sprite_
{
    public interface ISpriteMotionPlayer<TEnum> where TEnum : struct, Enum
    {
        string CharacterId { get; }
        bool IsPlaying { get; }
        bool HasCurrentMotion { get; }
        TEnum CurrentMotion { get; }
        int CachedMotionCount { get; }

        void Initialize(string characterId);
        void Play(TEnum motion, float frameInterval = SpriteMotionPlayerBase<TEnum>.DefaultFrameInterval,
                  bool loop = true);
        /// <summary>
        /// Meant to be yielded from a coroutine; in SpriteMotionPlayerBase it returns once playback
        /// ends or a later Play or Stop replaces it.
        /// </summary>
        IEnumerator PlayTask(TEnum motion, float frameInterval = SpriteMotionPlayerBase<TEnum>.DefaultFrameInterval,
                             bool loop = true);
        void Stop();
        bool Preload(TEnum motion);
        bool IsCached(TEnum motion);
        void ClearCache();
    }
}
