/*
 * Contract for turning a Resources path into a SpriteMotionClip of frames.
 */
using UnityEngine;

namespace SimpleGameFramework.Sprite_
{
    public interface ISpriteMotionLoader
    {
        SpriteMotionClip Load(string resourcesPath);
    }
}
