/*
 * Serializable width and height of one window resolution preset, defaulting to 1280 by 720.
 * ToString renders that as "1280 x 720".
 */
using System;

namespace SimpleGameFramework
{
    [Serializable]
    public sealed class WindowResolutionPreset
    {
        public int Width = 1280;
        public int Height = 720;

        public WindowResolutionPreset()
        {
        }

        public WindowResolutionPreset(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public override string ToString() =>
            $"{Width} x {Height}";
    }
}
