/*
 * Cuts a texture into a rows-by-columns grid of Sprites and caches the array process-wide, keyed
 * by texture instance, grid size, pixels-per-unit and pivot. Callers with equal keys get the very
 * same array, so a change to it is seen by every holder. Entries stay until Clear is called.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SimpleGameFramework.Sprite_
{
    public static class SpriteSheetCache
    {
        private struct SheetKey : System.IEquatable<SheetKey>
        {
            public int TextureId;
            public int Columns, Rows;
            public float PixelsPerUnit;
            public Vector2 Pivot;

            public bool Equals(SheetKey other) =>
                this.TextureId == other.TextureId && this.Columns == other.Columns
                && this.Rows == other.Rows && Mathf.Approximately(this.PixelsPerUnit, other.PixelsPerUnit)
                && this.Pivot == other.Pivot;

            public override bool Equals(object obj) => obj is SheetKey other && this.Equals(other);
            public override int GetHashCode() =>
                ((((this.TextureId * 397 ^ this.Columns) * 397 ^ this.Rows) * 397 ^ this.PixelsPerUnit.GetHashCode()) * 397)
                ^ this.Pivot.GetHashCode();
        }

        private static readonly Dictionary<SheetKey, Sprite[]> _cache = new();

        public static Sprite[] GetOrCreate(Texture2D texture, int columns, int rows,
            float pixelsPerUnit, Vector2 pivot)
        {
            // A missing texture or a non-positive grid returns null, which SpriteSheetAnimator
            // treats as having no frames.
            if (texture == null) return null;
            if (columns <= 0 || rows <= 0) return null;

            var key = new SheetKey
            {
                TextureId = texture.GetInstanceID(),
                Columns = columns,
                Rows = rows,
                PixelsPerUnit = pixelsPerUnit,
                Pivot = pivot
            };

            var cached = _cache.TryGetValue(key, out var sprites) ? sprites : null;
            if (cached != null) return cached;

            var frames = CreateSprites(texture, columns, rows, pixelsPerUnit, pivot);
            _cache[key] = frames;
            return frames;
        }

        private static Sprite[] CreateSprites(Texture2D texture, int columns, int rows, float ppu, Vector2 pivot)
        {
            var gw = texture.width;
            var gh = texture.height;
            // Integer division: a 130-pixel-wide texture with 4 columns gives 32-pixel cells, and
            // the rightmost 2 pixels go unused.
            var fw = gw / Mathf.Max(1, columns);
            var fh = gh / Mathf.Max(1, rows);

            var sprites = new Sprite[columns * rows];
            var idx = 0;
            // Rows fill top to bottom, so index r*columns+c is row r from the top and column c
            // from the left. Example: a 256-high texture with 4 rows has fh 64, so row 0 sits at
            // y=192.
            for (var r = 0; r < rows; r++)
            {
                // Unity は左下原点。左上から数えたい場合、下から (rows - 1 - r) 番目が先頭に来る
                var y = gh - (r + 1) * fh;
                for (var c = 0; c < columns; c++)
                {
                    var x = c * fw;
                    // Tightメッシュでスプライトを生成
                    var rect = new Rect(x, y, fw, fh);
                    // Extrude 0 adds no border around each cell's mesh.
                    sprites[idx++] = Sprite.Create(texture, rect, pivot, ppu,
                                                   0, SpriteMeshType.Tight);
                }
            }
            return sprites;
        }

        /// <summary>
        /// Only forgets the arrays; Sprites already returned stay with their holders, and the next
        /// request builds new ones.
        /// </summary>
        public static void Clear() => _cache.Clear();
    }
}
