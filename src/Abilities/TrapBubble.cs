/*
 * Runs a rising bubble that traps things. Each tick it drifts upward and adds any overlapping
 * projectiles, boulders and movable mod entities to a held list, steers every held thing around
 * its centre, and pushes players out. The radius is a parameter scaled by Grow, and LateUpdate
 * resizes the visual to match it. Pop runs on expiry or when called from outside: it flings the
 * held things and nearby players outward, tells the Source that spawned it, and despawns.
 */
using System.Collections.Generic;
using BepInEx;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// A slowly rising bubble that catches projectiles, boulders and loose mod
    /// entities it drifts over, swirling them inside while it lasts, and pushes
    /// players away. When it pops, everything caught in it is thrown outwards.
    /// </summary>
    public sealed class TrapBubble : Entity
    {
        /// <summary>
        /// Grow rises from 0.2 at spawn to 1 at age 0.2 seconds, so the catch area starts small.
        /// For example, at age 0.1 the radius is 0.6 of the parameter.
        /// </summary>
        public override Fix Radius { get { return Bubble.RadiusP.V * Grow; } }
        public override bool Interactable { get { return true; } }
        public override bool Movable { get { return false; } }

        /// <summary>Spreads up to full over the first fifth of a second.</summary>
        private Fix Grow { get { return Fix.Min(Fix.One, Age * 4 + (Fix)0.2); } }

        private readonly List<Thing> held = new List<Thing>(16);
        /// <summary>
        /// One static buffer holds the results of every World.Query and is shared by all bubbles,
        /// so its contents only mean anything right after the query that filled it.
        /// </summary>
        private static readonly List<Thing> things = new List<Thing>(64);
        internal Bubble Source;

        protected override void OnSpawned()
        {
            SpriteRenderer sphere = Fx.Add(gameObject, Fx.SoftDisc, new Color(0.75f, 0.92f, 1f, 0.28f), 1f, "effect", 30, "fx");
            Fx.Add(sphere.gameObject, Fx.RingOf(0.04f), new Color(1f, 1f, 1f, 0.8f), 1f, "effect", 31, "fx");

            // A faint highlight inside, so it reads as a bubble and not a hole.
            SpriteRenderer highlight = Fx.Add(sphere.gameObject, Fx.Disc, new Color(1f, 1f, 1f, 0.6f), 0.18f, "effect", 32, "fx");
            highlight.transform.localPosition = new Vector3(-0.22f, 0.22f, 0f);
            Fx.Add(sphere.gameObject, Fx.RingOf(0.03f), Fx.WithAlpha(Tint, 0.9f), 0.94f, "effect", 31, "fx");

            skin = sphere.transform;
            skin.gameObject.AddComponent<Pulse>().Amount = 0.03f;
        }

        private Transform skin;

        private void LateUpdate()
        {
            if (skin != null)
            {
                // Radius is half the width, so the sprite is scaled to the full diameter every
                // frame, which keeps the visual in step with Grow.
                float r = (float)Radius * 2f;
                skin.localScale = new Vector3(r, r, 1f);
            }
        }

        protected override void Tick(Fix dt)
        {
            Fix r = Radius;
            Position += Vec2.up * (Fix)0.6 * dt;

            World.Query(Position, r, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.ModEntity, things);
            for (int i = 0; i < things.Count; i++)
            {
                Thing t = things[i];

                // Fixed mod entities and other bubbles are never trapped.
                if (t.Kind == Kind.ModEntity && (!t.Mod.Movable || t.Mod is TrapBubble)) continue;

                if (t.Kind == Kind.Player)
                {
                    // Players are pushed outwards rather than held.
                    Vec2 d = Vec2.NormalizedSafe(t.Position - Position);
                    // The push points from the centre toward the player, at 40 units per second
                    // scaled by dt. A player exactly at the centre gets a zero direction, the same
                    // zero that Pop checks for.
                    World.Nudge(in t, d * 40 * dt);
                    continue;
                }

                // Without this check, a thing that stays inside would be added again on every
                // tick.
                if (IsHeld(t.Key)) continue;
                held.Add(t);
                Stats.Hit("bubble.trap");
            }

            // Keep hold of the things we trapped, carrying them along.
            for (int i = held.Count - 1; i >= 0; i--)
            {
                Thing t = held[i];
                if (!t.Valid) { held.RemoveAt(i); continue; }

                // Pull them toward the middle with a swirl, so they circle inside
                // rather than bunching against the wall.
                Vec2 rel = Position - t.Position;
                // The sign alternates with list index, so neighbouring held things circle in
                // opposite directions. The rel*3 term pulls each one toward the centre at three
                // times its offset.
                Fix spin = i % 2 == 0 ? 1 : -1;
                Vec2 v = rel * 3 + Vec2.MulByI(rel) * spin;
                World.SetVelocity(in t, v);
            }
        }

        private bool IsHeld(int key)
        {
            for (int i = 0; i < held.Count; i++) if (held[i].Key == key) return true;
            return false;
        }

        /// <summary>Burst the bubble, flinging everything it holds outwards. Called on expiry and can be used to force it early.</summary>
        public void Pop()
        {
            if (IsDestroyed) return;

            for (int i = 0; i < held.Count; i++)
            {
                Thing t = held[i];
                if (!t.Valid) continue;
                Vec2 away = Vec2.NormalizedSafe(t.Position - Position);
                // A thing sitting exactly at the centre has no outward direction. Rotating up by
                // i*2.4 gives each such thing its own heading instead of sending them all straight
                // up.
                if (away == Vec2.zero) away = World.Rotate(Vec2.up, i * (Fix)2.4);
                World.SetVelocity(in t, away * Bubble.PopSpeed.V);
            }

            // Players nearby get a shove of their own.
            World.Query(Position, Radius + Fix.One, Kind.Player, things);
            for (int i = 0; i < things.Count; i++)
            {
                Thing t = things[i];
                World.Nudge(in t, Vec2.NormalizedSafe(things[i].Position - Position) * 20);
            }

            Stats.Hit("bubble.pop");
            Fx.Sound("waterExplosion");
            Puff.Ring(Position, Color.white, (float)Radius * 2.6f, 0.3f);
            Puff.Burst(Position, new Color(0.8f, 0.95f, 1f, 0.5f), (float)Radius * 2f, 0.2f);
            // Source may be null, in which case only the bubble goes away.
            Source?.Popped(this);
            Despawn();
        }

        protected override void Expire() { Pop(); }
    }
}
