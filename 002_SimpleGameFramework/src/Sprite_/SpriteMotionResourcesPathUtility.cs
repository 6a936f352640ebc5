/*
 * Builds Resources-style paths: each part is normalized to forward slashes with no edge slashes or
 * whitespace, then the non-empty parts are joined with '/'.
 */
using System.Collections.Generic;

namespace SimpleGameFramework.Sprite_
{
    public static class SpriteMotionResourcesPathUtility
    {
        public static string Combine(params string[] pathParts)
        {
            // A null array or no arguments yields an empty string.
            if (pathParts == null || pathParts.Length == 0)
                return string.Empty;

            var parts = new List<string>(pathParts.Length);

            foreach(var pt in pathParts)
            {
                var normalized = Normalize(pt);
                if (string.IsNullOrEmpty(normalized)) continue;

                parts.Add(normalized);
            }

            return string.Join("/", parts);
        }

        public static string Normalize(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return string.Empty;

            // Example: " \Chars\Hero/ " becomes " /Chars/Hero/ ", then "/Chars/Hero/", then
            // "Chars/Hero".
            return path.Replace('\\', '/').Trim().Trim('/');
        }
    }
}
