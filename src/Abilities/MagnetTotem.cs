/*
 * Runs a totem entity that, on every tick, queries players, projectiles, rocks and mod entities
 * within the Polarity radius and nudges each one. Players are pushed outward. Everything else is
 * pulled inward, and part of its current velocity is removed so it slows as it arrives. OnSpawned
 * builds the ring and core visuals, Tick applies the forces, and Expire plays a cancel sound and a
 * ring puff before despawning.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// A totem that pushes players away and pulls projectiles and rocks in,
    /// damping their speed as they come.
    /// </summary>
    public sealed class MagnetTotem : Entity
    {
        public override Fix Radius => Polarity.RadiusP.V;

        protected override void OnSpawned()
        {
            var diameter = (float)Polarity.RadiusP.V * 2f;
            Fx.Add(gameObject, Fx.DashedRing, new Color(0.95f, 0.3f, 0.35f).WithAlpha(0.45f), diameter, "Default", -4, "fx").gameObject.AddComponent<Spin>().DegreesPerSecond = -30;
            var core = Fx.Add(gameObject, Fx.Disc, new Color(0.9f, 0.25f, 0.3f), 1.2f, "effect", 5, "fx");
            var halo = Fx.Add(gameObject, Fx.Disc, new Color(0.25f, 0.5f, 0.95f), 0.9f, "effect", 6, "fx");
            halo.transform.localPosition = new Vector3(0f, -0.15f, 0f);
            Fx.Add(gameObject, Fx.RingOf(0.12f), Tint, 1.6f, "effect", 7, "fx");
            core.gameObject.AddComponent<Pulse>().Amount = 0.10f;
        }

        /// <summary>
        /// Static, so one list is shared by every totem and refilled by World.Query each tick
        /// instead of being allocated per frame. Its contents only mean anything inside the current
        /// Tick loop.
        /// </summary>
        private static readonly List<Thing> things = new List<Thing>(64);

        protected override void Tick(Fix dt)
        {
            var range = Polarity.RadiusP.V;
            World.Query(Position, range, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.ModEntity, things);
            for (var i = 0; i < things.Count; i++)
            {
                var other = things[i];
                // Immovable mod entities and this totem itself are left alone.
                if (other.Kind == Kind.ModEntity && (!other.Mod.Movable || ReferenceEquals(other.Mod, this)))
                    continue;
                var d = other.Position - Position;
                var dist = Vec2.Magnitude(d);
                if (dist < (Fix)0.1) continue; // coincident with us: no direction to pull along
                var n = d / dist;
                // Strength falls linearly from 1 at the centre to 0.4 at the edge. For example,
                // halfway out gives 1 - 0.5*0.6 = 0.7, and Clamp01 holds anything past the edge at
                // 0.4.
                var fall = Fix.One - Fix.Clamp01(dist / range) * (Fix)0.6;
                if (other.Kind == Kind.Player)
                {
                    // Players get only the outward push with no damping, and continue keeps them
                    // out of the pull below.
                    World.Nudge(other, n * Polarity.Push.V * fall * dt);
                    Stats.Hit("polarity.pushTick");
                    continue;
                }
                var v = World.GetVelocity(other);
                // The first term pulls toward the totem (-n). The second removes 3*dt of the
                // current velocity per tick, so at dt = 1/60 about 5% of the speed is shed each
                // tick.
                World.Nudge(other, -n * Polarity.Pull.V * fall * dt - v * 3 * dt);
            }
        }

        protected override void Expire()
        {
            Fx.Sound("magnetCancel");
            Puff.Ring(Position, Tint, 4f, 0.3f);
            Despawn();
        }
    }
}
