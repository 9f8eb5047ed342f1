/*
 * Builds the ability icon sheets. Build walks the definitions in order and starts a new
 * transparent sheet every 42 icons. It draws each ability's embedded PNG, or a generated disc,
 * into that ability's cell. It then gives the definition a sprite cut from the cell along with a
 * running cell number. All drawing happens on readable textures in memory, and every sheet is
 * uploaded in one pass at the end.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Mayhem.Core
{
    /// <summary>
    /// Packs the ability icons into 2048 px sheets of 6 by 7 cells and gives
    /// each ability a sprite cut from its cell.
    ///
    /// Slot order is registration order.
    /// </summary>
    public static class IconAtlas
    {
        public const int SheetSize = 2048;
        public const int CellW = 340;
        public const int CellH = 292;
        public const int Columns = 6;
        public const int Rows = 7;
        /// <summary>
        /// 6 × 340 = 2040 and 7 × 292 = 2044, so the grid fits inside a 2048 sheet.
        /// </summary>
        public const int Capacity = Columns * Rows;

        static readonly List<Texture2D> sheets = new List<Texture2D>();

        public static void Build(List<AbilityDef> defs)
        {
            int i = 0;
            Texture2D sheet = null;
            foreach (var d in defs)
            {
                // New sheets start at indices 0, 42, 84 and so on; because i starts at 0, sheet is
                // set before the first draw.
                if (i % Capacity == 0)
                {
                    sheet = NewSheet();
                    sheets.Add(sheet);
                }
                int within = i % Capacity;
                int col = within % Columns;
                int row = within / Columns;
                // Texture y grows upward, so row 0 sits at the top. Example: index 7 is column 1,
                // row 1, giving x = 340 and y = 2048 - 584 = 1464.
                var cell = new RectInt(col * CellW, SheetSize - (row + 1) * CellH, CellW, CellH);

                var src = LoadEmbedded("icons." + d.Id + ".png") ?? Placeholder(d);
                Blit(src, sheet, cell);
                if (src != null) Object.Destroy(src);

                // Counts across all sheets, so the 43rd ability gets 42 even though it sits in
                // cell 0 of the second sheet.
                d.IconCell = i;
                d.Icon = Sprite.Create(sheet, new Rect(cell.x, cell.y, cell.width, cell.height),
                                       new Vector2(0.5f, 0.5f), 100f);
                d.Icon.name = d.Name;
                d.Icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
                i++;
            }

            // The sprites above refer to these sheets, whose pixels are uploaded only here;
            // mipmaps are generated and the data stays readable.
            foreach (var s in sheets)
                s.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        }

        static Texture2D NewSheet()
        {
            var t = new Texture2D(SheetSize, SheetSize, TextureFormat.RGBA32, true)
            {
                name = "MayhemAbilityIconsSheet",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // Start fully transparent so only the painted cells show.
            t.SetPixels32(new Color32[SheetSize * SheetSize]);
            t.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return t;
        }

        /// <summary>
        /// Centres the source in its cell, leaving 30 px of width and 20 px of height
        /// free, and scales it down with bilinear sampling when it does not fit.
        /// It is never scaled up.
        /// </summary>
        static void Blit(Texture2D src, Texture2D dst, RectInt cell)
        {
            // Example: a 512 by 512 source gets scale min(1, 310/512, 272/512) = 0.53125 and is
            // drawn at 272 by 272 with offsets 34 and 10. The 256 px placeholder fits at scale 1
            // with offsets 42 and 18.
            float availW = cell.width - 30f;
            float availH = cell.height - 20f;
            float scale = Mathf.Min(1f, Mathf.Min(availW / src.width, availH / src.height));
            int w = Mathf.RoundToInt(src.width * scale);
            int h = Mathf.RoundToInt(src.height * scale);
            int ox = cell.x + (cell.width - w) / 2;
            int oy = cell.y + (cell.height - h) / 2;

            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Samples at pixel centres in 0..1 UV space, which needs a readable source;
                    // LoadEmbedded and Placeholder both return readable textures.
                    var c = src.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h);
                    dst.SetPixel(ox + x, oy + y, c);
                }
        }

        /// <summary>
        /// Loads an image embedded in the assembly, or returns null if it is not there.
        /// </summary>
        public static Texture2D LoadEmbedded(string relative)
        {
            // The resource name is "Mayhem.assets." plus the dotted relative path, such as
            // "icons." + id + ".png".
            using (var s = typeof(IconAtlas).Assembly.GetManifestResourceStream("Mayhem.assets." + relative))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                // LoadImage replaces the 2 by 2 size with the image's own size when it succeeds.
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                tex.LoadImage(ms.ToArray(), markNonReadable: false);
                return tex;
            }
        }

        // A coloured disc, used when no artwork exists yet so every slot is
        // still occupied.
        static Texture2D Placeholder(AbilityDef def)
        {
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            // The hue comes from the low 16 bits of the id's hash, so different ids usually get
            // different colours.
            var c = Color.HSVToRGB((def.Id.GetHashCode() & 0xFFFF) / 65535f, 0.7f, 0.95f);
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    float dx = x - 128f, dy = y - 128f;
                    // Opaque out to a radius of 99 px, then fading to transparent over one pixel
                    // at 100.
                    float a = Mathf.Clamp01(100f - Mathf.Sqrt(dx * dx + dy * dy));
                    tex.SetPixel(x, y, new Color(c.r, c.g, c.b, a));
                }
            tex.Apply();
            return tex;
        }
    }
}
