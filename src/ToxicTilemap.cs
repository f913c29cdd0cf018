using System;
using System.Collections.Generic;
using System.Linq;
using CUCoreLib.Helpers;
using UnityEngine;

namespace NewDescents
{
    /// <summary>Cuts the plug-in's embedded PNG sheets into sprites</summary>
    internal static class ToxicTilemap
    {
        private const int TileSize = 16;
        private const int TileVariants = 5;

        /// <summary>count cells left to right from strip row, row 0 the top strip; empty when the sheet can't give them all</summary>
        internal static Sprite[] LoadSprites(string resource, int cellWidth, int cellHeight, int count, int row = 0, float pixelsPerUnit = 8f)
        {
            Texture2D sheet = Read(resource);
            return sheet == null ? Array.Empty<Sprite>() : Cut(sheet, resource, cellWidth, cellHeight, count, row, pixelsPerUnit);
        }

        /// <summary>One map per strip of 16x16 cells, each holding the strip's first five cells as its variants</summary>
        internal static Sprite[][] LoadTilemaps(string resource)
        {
            Texture2D sheet = Read(resource);
            if (sheet == null)
                return Array.Empty<Sprite[]>();

            // A sheet narrower than five cells gives shorter maps, which terrain registration rejects
            // but the grass tufts can use.
            int variants = Mathf.Min(TileVariants, sheet.width / TileSize);
            if (variants <= 0)
                return Array.Empty<Sprite[]>();

            Sprite[][] maps = new Sprite[sheet.height / TileSize][];
            for (int row = 0; row < maps.Length; row++)
                maps[row] = Cut(sheet, resource, TileSize, TileSize, variants, row, 8f);
            return maps;
        }

        /// <summary>The image cropped to its opaque pixels, pivoted at its centre</summary>
        internal static Sprite Trim(string resource)
        {
            Texture2D texture = Read(resource);
            if (texture == null)
                return null;

            Color32[] pixels = texture.GetPixels32();
            int minX = texture.width, minY = texture.height, maxX = -1, maxY = -1;
            for (int y = 0; y < texture.height; y++)
            {
                for (int x = 0; x < texture.width; x++)
                {
                    if (pixels[y * texture.width + x].a == 0)
                        continue;

                    minX = Mathf.Min(minX, x);
                    maxX = Mathf.Max(maxX, x);
                    minY = Mathf.Min(minY, y);
                    maxY = Mathf.Max(maxY, y);
                }
            }

            // nothing opaque, nothing to show
            if (maxX < 0)
                return null;

            Sprite sprite = Sprite.Create(texture, new Rect(minX, minY, maxX - minX + 1, maxY - minY + 1), new Vector2(0.5f, 0.5f), 8f);
            sprite.name = resource;
            return sprite;
        }

        /// <summary>Swaps each sprite for one on the same pixels pivoted at pivotPixels, counted from the cell's bottom left</summary>
        internal static void Repivot(Sprite[] sprites, Vector2 pivotPixels)
        {
            if (sprites == null)
                return;

            for (int index = 0; index < sprites.Length; index++)
            {
                Sprite sprite = sprites[index];
                if (sprite == null)
                    continue;

                Rect rect = sprite.rect;
                sprites[index] = Sprite.Create(sprite.texture, rect,
                    new Vector2(pivotPixels.x / rect.width, pivotPixels.y / rect.height), sprite.pixelsPerUnit);
                sprites[index].name = sprite.name;
            }
        }

        /// <summary>
        /// Bakes the parts into one sprite: each centred across the widest, its bottom row at its start row, later parts
        /// over earlier ones. The pivot is centred across and pivotYPixels up from the bottom.
        /// </summary>
        internal static Sprite Stack(string name, IList<Sprite> parts, int[] startRows, float pivotYPixels)
        {
            if (parts == null || parts.Count == 0 || startRows == null || startRows.Length < parts.Count || parts.Any(part => part == null))
                return null;

            int width = 0, height = 0;
            for (int index = 0; index < parts.Count; index++)
            {
                width = Mathf.Max(width, Mathf.RoundToInt(parts[index].rect.width));
                height = Mathf.Max(height, startRows[index] + Mathf.RoundToInt(parts[index].rect.height));
            }
            if (width <= 0 || height <= 0)
                return null;

            Color32[] canvas = new Color32[width * height];
            // a part repeated up the stack is read from its texture once
            Dictionary<Texture2D, Color32[]> read = new Dictionary<Texture2D, Color32[]>();
            for (int index = 0; index < parts.Count; index++)
            {
                Sprite part = parts[index];
                Texture2D texture = part.texture;
                if (texture == null)
                    return null;

                if (!read.TryGetValue(texture, out Color32[] source))
                    read[texture] = source = texture.GetPixels32();

                int partWidth = Mathf.RoundToInt(part.rect.width), partHeight = Mathf.RoundToInt(part.rect.height);
                int fromX = Mathf.RoundToInt(part.rect.x), fromY = Mathf.RoundToInt(part.rect.y);
                int toX = (width - partWidth) / 2, toY = startRows[index];
                for (int y = 0; y < partHeight; y++)
                {
                    if (toY + y < 0 || toY + y >= height)
                        continue;

                    for (int x = 0; x < partWidth; x++)
                    {
                        int at = (toY + y) * width + toX + x;
                        canvas[at] = Over(canvas[at], source[(fromY + y) * texture.width + fromX + x]);
                    }
                }
            }

            Texture2D baked = new Texture2D(width, height, TextureFormat.RGBA32, false);
            baked.name = name;
            baked.filterMode = FilterMode.Point;
            baked.wrapMode = TextureWrapMode.Clamp;
            baked.SetPixels32(canvas);
            baked.Apply(updateMipmaps: false, makeNoLongerReadable: false);

            Sprite sprite = Sprite.Create(baked, new Rect(0f, 0f, width, height), new Vector2(0.5f, pivotYPixels / height), parts[0].pixelsPerUnit);
            sprite.name = name;
            return sprite;
        }

        private static Sprite[] Cut(Texture2D sheet, string resource, int cellWidth, int cellHeight, int count, int row, float pixelsPerUnit)
        {
            // Textures count their rows from the bottom, so the top strip is the highest.
            int y = sheet.height - (row + 1) * cellHeight;
            if (cellWidth <= 0 || cellHeight <= 0 || count <= 0 || row < 0 || y < 0 || count * cellWidth > sheet.width)
                return Array.Empty<Sprite>();

            Sprite[] sprites = new Sprite[count];
            for (int cell = 0; cell < count; cell++)
            {
                sprites[cell] = Sprite.Create(sheet, new Rect(cell * cellWidth, y, cellWidth, cellHeight), new Vector2(0.5f, 0.5f), pixelsPerUnit);
                sprites[cell].name = resource + "_" + row + "_" + cell;
            }
            return sprites;
        }

        /// <summary>
        /// The embedded PNG, found by the library's loader by its full name or else by a name ending in "." and it; the
        /// loaded sprite spans the whole texture. Null when it's missing or won't decode.
        /// </summary>
        private static Texture2D Read(string resource)
        {
            Texture2D texture = AssetLoader.LoadEmbeddedSprite(resource, 8f, typeof(Plugin).Assembly)?.texture;
            if (texture != null)
                texture.wrapMode = TextureWrapMode.Clamp;
            return texture;
        }

        private static Color32 Over(Color32 under, Color32 over)
        {
            if (over.a == 0)
                return under;

            if (over.a == 255 || under.a == 0)
                return over;

            float top = over.a / 255f, bottom = under.a / 255f * (1f - top), alpha = top + bottom;
            return new Color32(
                (byte)((over.r * top + under.r * bottom) / alpha),
                (byte)((over.g * top + under.g * bottom) / alpha),
                (byte)((over.b * top + under.b * bottom) / alpha),
                (byte)Mathf.RoundToInt(alpha * 255f));
        }
    }
}
