// Stand-in for Unity's texture, sprite, material and font assets (not Unity): plain values; a Resources
// placeholder (<path>.asset.json) sets their fields, e.g. {"width": 512, "height": 512}.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum SpriteMeshType { FullRect, Tight }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { UpperLeft, UpperCenter, MiddleLeft, MiddleCenter, LowerRight }

    public enum HorizontalWrapMode { Wrap, Overflow }

    public enum VerticalWrapMode { Truncate, Overflow }

    public abstract class Texture : Object
    {
        public int width = 1, height = 1;
    }

    public sealed class Texture2D : Texture { }

    public sealed class RenderTexture : Texture
    {
        [System.NonSerialized] private bool _created;

        public static RenderTexture active { get; set; }

        public bool IsCreated() => _created;

        public bool Create() => _created = true;
    }

    public static class GL
    {
        /// <summary>
        /// Does nothing in this stub, whereas Unity clears the active render target's depth and
        /// color.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }

    public sealed class Sprite : Object
    {
        public Rect rect;

        /// <summary>
        /// Keeps only rect and drops the texture, pivot and other arguments, which Unity's sprite
        /// reports back through properties such as texture and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) => new Sprite { rect = rect };
    }

    public sealed class Font : Object { }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    /// <summary>Keeps the values set on it; every property exists, as no shader is compiled.</summary>
    public class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();

        public Material() { }

        public Material(Material source)
        {
            name = source.name;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
        }

        public bool HasProperty(int nameID) => true;

        public bool HasProperty(string name) => true;

        public void SetFloat(int nameID, float value) => _floats[nameID] = value;

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    }
}
