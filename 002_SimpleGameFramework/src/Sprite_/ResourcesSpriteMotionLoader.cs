/*
 * Loads every Sprite found under a Resources path, drops null entries, sorts the rest by name and
 * wraps them in a SpriteMotionClip tagged with that path.
 */
using System;
using System.Linq;
using UnityEngine;

namespace SimpleGameFramework.Sprite_
{
    /// <summary>
    /// Resources配下のスプライトアニメーションフレームを取得するローダーです。
    /// </summary>
    public sealed class ResourcesSpriteMotionLoader : ISpriteMotionLoader
    {
        public SpriteMotionClip Load(string resourcesPath)
        {
            if (string.IsNullOrWhiteSpace(resourcesPath))
            {
                throw new ArgumentException("Resources用パスが空です。", nameof(resourcesPath));
            }

            // Ordinal sorting compares character codes, so "walk10" sorts before "walk2". Frame
            // names therefore need zero padding, such as "walk02", to play in numeric order.
            Sprite[] frames = Resources
                .LoadAll<Sprite>(resourcesPath)
                .Where(sprite => sprite != null)
                .OrderBy(
                    sprite => sprite.name,
                    StringComparer.Ordinal
                )
                .ToArray();

            return new SpriteMotionClip(resourcesPath, frames);
        }
    }
}
