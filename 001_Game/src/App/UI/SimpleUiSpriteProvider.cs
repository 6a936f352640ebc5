/*
 * Builds UI sprites from textures in Resources on demand and caches them by path, so each texture
 * is turned into a sprite once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.App.UI
{
    public static class SimpleUiSpriteProvider
    {
        private const string BackgroundPath = "UI/Simple/simple_ui_bg";
        private const string BlueButtonPath = "UI/Simple/button_blue";
        private const string RedButtonPath = "UI/Simple/button_red";
        private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

        public static Sprite Background { get { return Load(BackgroundPath); } }
        public static Sprite BlueButton { get { return Load(BlueButtonPath); } }
        public static Sprite RedButton { get { return Load(RedButtonPath); } }

        private static Sprite Load(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            Sprite cached;
            // A cached sprite that Unity reports as destroyed is rebuilt instead of returned.
            if (Cache.TryGetValue(path, out cached) && cached != null) return cached;
            Texture2D texture = Resources.Load<Texture2D>(path);
            // A missing texture is not cached, so each later access tries Resources.Load again.
            if (texture == null) return null;
            // The sprite covers the whole texture, with its pivot at the centre and 100 pixels per
            // unit.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = path;
            Cache[path] = sprite;
            return sprite;
        }
    }
}
