/*
 * Cosmetic sprite effects driven by Unity frame time rather than the fixed-point simulation. A
 * Puff is built through At or its Ring and Burst shortcuts and shows its first frame at once. On
 * every Update it eases its size and fades its alpha until it destroys its own GameObject. Pulse
 * and Spin animate whatever transform they are attached to, with no end.
 */
using UnityEngine;

namespace Mayhem.Core
{
    /// <summary>A throwaway scripted sprite: scale over time plus a fade, destroyed when done. Purely
    /// cosmetic, so it is never simulated.</summary>
    public sealed class Puff : MonoBehaviour
    {
        private SpriteRenderer sr;
        private float age, duration;
        private float startSize, endSize;
        private Color color;

        public static Puff At(Vector2 pos, Sprite sprite, Color color, float startSize, float endSize,
                              float duration, string sortingLayer = "effect", int order = 5)
        {
            var go = new GameObject("Mayhem.Puff");
            go.layer = Constants.effectLayer;
            go.transform.position = pos;
            var p = go.AddComponent<Puff>();
            p.sr = go.AddComponent<SpriteRenderer>();
            p.sr.sprite = sprite;
            p.sr.sortingLayerName = sortingLayer;
            p.sr.sortingOrder = order;
            p.color = color;
            p.startSize = startSize;
            p.endSize = endSize;
            // Duration is kept at 0.01 s or more so that age / duration in Update never divides by
            // zero.
            p.duration = Mathf.Max(0.01f, duration);
            // Applying t = 0 at creation shows the start size and full colour before the first
            // Update.
            p.Apply(0f);
            return p;
        }

        public static void Ring(Vector2 pos, Color color, float size, float duration = 0.3f)
        {
            At(pos, Fx.RingOf(0.06f), color, size * 0.3f, size, duration);
        }

        public static void Burst(Vector2 pos, Color color, float size, float duration = 0.25f)
        {
            At(pos, Fx.Disc, color, size, size * 0.1f, duration);
        }

        private void Update()
        {
            age += Time.deltaTime;
            if (age >= duration) { Object.Destroy(gameObject); return; }
            Apply(age / duration);
        }

        private void Apply(float t)
        {
            // Ease-out: at t = 0.5 the size is 75% of the way from start to end, while alpha fades
            // linearly and is at half.
            float eased = 1f - (1f - t) * (1f - t);
            float size = Mathf.Lerp(startSize, endSize, eased);
            transform.localScale = new Vector3(size, size, 1f);
            var c = color;
            c.a *= (1f - t);
            sr.color = c;
        }
    }

    /// <summary>Gentle heartbeat scaling, a cheap way for a zone to read as alive.</summary>
    public sealed class Pulse : MonoBehaviour
    {
        public float Amount = 0.08f;
        public float Speed = 4f;
        private Vector3 baseScale;
        private float phase;
        /// <summary>
        /// The base scale is captured once in Start, and the x position offsets the phase so that
        /// zones at different x pulse out of step.
        /// </summary>
        private void Start() { baseScale = transform.localScale; phase = transform.position.x; }
        private void Update()
        {
            float s = 1f + Mathf.Sin(Time.time * Speed + phase) * Amount;
            transform.localScale = baseScale * s;
        }
    }

    /// <summary>Constant spin for centres, blades and orbitals.</summary>
    public sealed class Spin : MonoBehaviour
    {
        public float DegreesPerSecond = 180f;
        private void Update() { transform.Rotate(0f, 0f, DegreesPerSecond * Time.deltaTime); }
    }
}
