/*
 * Builds the visual and audio pieces that spells draw with. Shape sprites are computed in code:
 * each shape is a function giving coverage for a point in a unit tile. Get samples that function
 * at the centre of every texel of a 128 by 128 texture and writes white pixels whose alpha is the
 * coverage. The result is cached by key for the whole process, so callers tint one shared sprite
 * through the SpriteRenderer colour. Add and Line create child objects on the effect layer that
 * draw with these sprites or the shared line material, and PlayerColor turns a slime material or a
 * player id into a tint.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Mayhem.Core
{
    /// <summary>
    /// Procedural effects: player colours, sounds, sprite and line helpers, and
    /// white shape sprites generated in code and tinted by the caller.
    /// </summary>
    public static class Fx
    {
        // Sorting layer names used by the effects.
        public const string LayerEffect = "effect";
        public const string LayerPlayer = "Player";
        public const string LayerBehind = "Default";

        // Texture size of every generated shape sprite.
        const int Res = 128;
        // One shared material for all line renderers.
        static Material lineMaterial;

        /// <summary>
        /// The slime side colour, taken from the material's _ShadowColor, with a
        /// yellow fallback when the material does not have it.
        /// </summary>
        public static Color PlayerColor(Material m)
        {
            // Alpha is forced to 1 so that a translucent shader colour still gives an opaque tint.
            if (m != null && m.HasProperty("_ShadowColor"))
            {
                Color c = m.GetColor("_ShadowColor");
                c.a = 1f;
                return c;
            }
            return new Color(1f, 0.85f, 0.2f);
        }

        public static Color PlayerColor(int playerId)
        {
            Player p = PlayerHandler.Get().GetPlayer(playerId);
            // White when the id has no player.
            return p == null ? Color.white : PlayerColor(p.Color);
        }

        public static Color WithAlpha(this Color c, float a) { c.a = a; return c; }
        public static Color Lighten(this Color c, float t) => Color.Lerp(c, Color.white, t);

        /// <summary>Plays a sound by name unless muted or the name is empty.</summary>
        public static void Sound(string name)
        {
            // Muted is checked first so self-tests can run without sound.
            if (Testing.SelfTest.Muted)
                return;
            AudioManager audio = AudioManager.Get();
            if (audio != null && !string.IsNullOrEmpty(name))
                audio.Play(name);
        }

        /// <summary>
        /// Generated sprites are one world unit wide (128 px at 128 px per unit), so size is their
        /// width in world units; SetParent with false places the child at the parent's origin.
        /// </summary>
        public static SpriteRenderer Add(GameObject parent, Sprite sprite, Color color,
                                         float size, string layer = LayerEffect, int order = 0,
                                         string name = "fx")
        {
            var go = new GameObject(name) { layer = Constants.effectLayer };
            go.transform.SetParent(parent.transform, false);
            go.transform.localScale = new Vector3(size, size, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = color;
            sr.sortingLayerName = layer;
            sr.sortingOrder = order;
            return sr;
        }

        public static LineRenderer Line(GameObject parent, Color color, float width, int points = 2,
                                        string layer = LayerEffect, int order = 0)
        {
            var go = new GameObject("line") { layer = Constants.effectLayer };
            go.transform.SetParent(parent.transform, false);
            var lr = go.AddComponent<LineRenderer>();
            // In world space the caller sets world positions for every point, and those points do
            // not follow the parent transform.
            lr.useWorldSpace = true;
            lr.positionCount = points;
            lr.widthMultiplier = width;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 2;
            lr.material = LineMaterial;
            lr.startColor = color;
            lr.endColor = color;
            lr.sortingLayerName = layer;
            lr.sortingOrder = order;
            return lr;
        }

        /// <summary>
        /// A single Sprites/Default material, created on first use and kept loaded.
        /// </summary>
        public static Material LineMaterial
        {
            get
            {
                // Unity's null check also catches a destroyed material, which is then recreated.
                if (lineMaterial == null)
                {
                    lineMaterial = new Material(Shader.Find("Sprites/Default"))
                    {
                        hideFlags = HideFlags.DontUnloadUnusedAsset
                    };
                }
                return lineMaterial;
            }
        }

        // x and y are in tile units here, spanning -0.5..0.5.
        delegate float Shape(float x, float y);

        static readonly Dictionary<string, Sprite> cache = new Dictionary<string, Sprite>();

        // Edges are anti-aliased over one texel.
        public static Sprite Disc => Get("disc",
            (x, y) => Mathf.Clamp01((0.5f - Len(x, y)) * Res));

        /// <summary>
        /// Coverage falls off as (1 - 2d) squared, from 1 at the centre to 0 at the rim; for
        /// example, d = 0.25 gives 0.25.
        /// </summary>
        public static Sprite SoftDisc => Get("softdisc",
            (x, y) => { float d = Len(x, y) * 2f; return Mathf.Clamp01(1f - d) * Mathf.Clamp01(1f - d); });

        public static Sprite Ring => RingOf(0.08f);

        /// <summary>
        /// The product of two one-texel edges leaves a band from radius 0.5 - thickness to 0.5; the
        /// default of 0.08 spans 0.42 to 0.5. Each thickness gets its own cache entry.
        /// </summary>
        public static Sprite RingOf(float thickness) => Get("ring" + thickness,
            (x, y) =>
            {
                float d = Len(x, y);
                float outer = Mathf.Clamp01((0.5f - d) * Res);
                float inner = Mathf.Clamp01((d - (0.5f - thickness)) * Res);
                return outer * inner;
            });

        /// <summary>A filled square.</summary>
        public static Sprite Square => Get("square", (x, y) =>
            Mathf.Clamp01((0.5f - Mathf.Max(Mathf.Abs(x), Mathf.Abs(y))) * Res));

        /// <summary>
        /// Coverage comes from the distance to a square whose corners are rounded by 0.18 tile
        /// units; the straight sides still reach the tile edge.
        /// </summary>
        public static Sprite RoundedBox => Get("rbox", (x, y) =>
        {
            float r = 0.18f;
            float dx = Mathf.Max(Mathf.Abs(x) - (0.5f - r), 0f);
            float dy = Mathf.Max(Mathf.Abs(y) - (0.5f - r), 0f);
            return Mathf.Clamp01(-(Mathf.Sqrt(dx * dx + dy * dy) - r) * Res);
        });

        public static Sprite Chevron => Get("chevron", (x, y) =>
        {
            // A ">" pointing along +x, clipped to a box.
            float ax = x + 0.10f;
            // s is zero on a V whose tip lies at x = 0.08 on the centre line and whose arms slope
            // back toward -x; keeping |s| under 0.09 gives the stroke.
            float s = Mathf.Abs(y) * 0.9f + ax - 0.18f;
            float d = Mathf.Abs(s) - 0.09f;
            // Clipping to |x| < 0.35 and |y| < 0.42 trims the ends of the arms.
            float inBox = Mathf.Clamp01((0.42f - Mathf.Abs(y)) * Res) * Mathf.Clamp01((0.35f - Mathf.Abs(x)) * Res);
            return Mathf.Clamp01(-d * Res) * inBox;
        });

        public static Sprite Star => Get("star", (x, y) =>
        {
            float a = Mathf.Atan2(y, x);
            // The radius swings between 0.13 and 0.47 with five lobes, and one point lies on +x
            // because the cosine is 1 at angle 0.
            float r = 0.30f + 0.17f * Mathf.Cos(a * 5f);
            return Mathf.Clamp01((r - Len(x, y)) * Res);
        });

        public static Sprite DashedRing => Get("dashring", (x, y) =>
        {
            float d = Len(x, y);
            float outer = Mathf.Clamp01((0.5f - d) * Res);
            float inner = Mathf.Clamp01((d - 0.43f) * Res);
            // a counts sixteenths of a turn. The fraction's distance from 0.5 chooses dash or gap:
            // within 0.15 is transparent, beyond about 0.32 is opaque. This gives 16 dashes, each
            // with a gap centred in its sixteenth.
            float a = Mathf.Atan2(y, x) / (2f * Mathf.PI) * 16f;
            float dash = Mathf.Clamp01((Mathf.Abs(a - Mathf.Floor(a) - 0.5f) - 0.15f) * 6f);
            return outer * inner * dash;
        });

        static float Len(float x, float y) => Mathf.Sqrt(x * x + y * y);

        /// <summary>
        /// Builds a white sprite from a shape function once and caches it by key.
        /// </summary>
        static Sprite Get(string key, Shape shape)
        {
            // The null test also catches sprites that Unity has destroyed, and those are rebuilt.
            if (cache.TryGetValue(key, out Sprite s) && s != null)
                return s;

            var tex = new Texture2D(Res, Res, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                name = "Mayhem_" + key
            };
            var pixels = new Color32[Res * Res];
            for (int y = 0; y < Res; y++)
                for (int x = 0; x < Res; x++)
                {
                    // Texel centres map into -0.5..0.5; texel 0 samples at about -0.496 and texel
                    // 127 at about 0.496.
                    float px = (x + 0.5f) / Res - 0.5f;
                    float py = (y + 0.5f) / Res - 0.5f;
                    byte a = (byte)(Mathf.Clamp01(shape(px, py)) * 255f);
                    // Pixels are stored row-major with row 0 at the bottom, the order that
                    // SetPixels32 expects.
                    pixels[y * Res + x] = new Color32(255, 255, 255, a);
                }
            tex.SetPixels32(pixels);
            // Built without mipmaps, and the CPU copy is released, since the texture is never
            // written again.
            tex.Apply(false, true);

            // Setting pixels per unit to Res makes the sprite one world unit wide, with its pivot
            // at the centre.
            s = Sprite.Create(tex, new Rect(0, 0, Res, Res), new Vector2(0.5f, 0.5f), Res);
            s.name = key;
            // Cached for the whole process, so keep them from being unloaded as unused.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            cache[key] = s;
            return s;
        }
    }
}
