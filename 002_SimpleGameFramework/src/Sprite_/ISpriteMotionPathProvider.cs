/*
 * Maps a character ID and a motion enum value to a Resources path.
 */
using System;

namespace SimpleGameFramework.Sprite_
{
    public interface ISpriteMotionPathProvider<TEnum>
        where TEnum : struct, Enum
    {
        string GetResourcesPath(string characterId, TEnum motion);
    }
}
