/*
 * Holds the ordered frames of one sprite motion together with the Resources path they came from. A
 * null path becomes empty and null frames become a shared empty array, so Frames is never null.
 */
using System;
using UnityEngine;

namespace SimpleGameFramework.Sprite_
{
    /// <summary>
    /// 同一モーションに属するスプライトフレームの集合です。
    /// </summary>
    public sealed class SpriteMotionClip
    {
        /// <summary>
        /// One shared empty array serves every clip built without frames, instead of allocating a
        /// new one each time.
        /// </summary>
        private static readonly Sprite[] s_emptyFrames = Array.Empty<Sprite>();

        public string ResourcesPath { get; }
        public Sprite[] Frames { get; }
        public int FrameCount => Frames.Length;
        public bool HasFrames => FrameCount > 0;

        public SpriteMotionClip(string resourcesPath, Sprite[] frames)
        {
            ResourcesPath = resourcesPath ?? string.Empty;
            Frames = frames ?? s_emptyFrames;
        }

        public Sprite GetFrame(int frameIndex)
        {
            // Valid indices are 0 to FrameCount - 1, so any index on a clip without frames throws.
            if (frameIndex < 0 || frameIndex >= FrameCount)
            {
                throw new ArgumentOutOfRangeException(nameof(frameIndex));
            }

            return Frames[frameIndex];
        }
    }
}
