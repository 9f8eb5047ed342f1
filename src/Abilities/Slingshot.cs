/*
 * Plants a gravity well ahead of the caster. While it lasts, it pulls nearby things toward its
 * centre, and when it collapses it speeds them up along their own heading. Slingshot.Cast picks
 * the spot from aim, distance and scale and spawns a GravityWell with the set duration. If that
 * spot is inside ground, it uses a point 1.5 units ahead instead. Each GravityWell tick nudges
 * every queried thing inward, with strength falling as one over distance. Expire queries the
 * radius again and scales velocities by FlingBoost, giving players a gentler nudge.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// Plant a gravity well somewhere. Anything nearby bends toward it — projectiles
    /// curve around it, players drift in. When it collapses, everything inside is
    /// flung along its own heading at a burst of extra speed.
    /// </summary>
    [Ability("slingshot", "Slingshot", Cooldown = 7f, Offensive = false, Description = "Plant a gravity well that bends projectiles around it, then flings everything inside when it collapses.")]
    public sealed class Slingshot : MayhemAbility
    {
        internal static readonly Param Distance = new Param("PlaceDistance", 5f, "How far in front of you the well appears.");
        internal static readonly Param Duration = new Param("Duration", 4f, "Seconds the well lasts.");
        internal static readonly Param RadiusP = new Param("Radius", 6f, "Radius of influence.");
        internal static readonly Param ProjectilePull = new Param("ProjectilePull", 140f, "Pull strength on projectiles and rocks.");
        internal static readonly Param PlayerPull = new Param("PlayerPull", 30f, "Pull strength on players (keep this gentle).");
        internal static readonly Param FlingBoost = new Param("FlingBoost", 1.5f, "Speed multiplier applied to everything inside when the well collapses.");

        protected override void Cast(in CastContext ctx)
        {
            var place = ctx.Position + ctx.Aim * Distance.V * ctx.Scale;
            // With the defaults the well goes 5 × Scale units ahead. Only when that point is
            // buried does it drop back to the fixed 1.5 units, which ignores Scale.
            if (World.InsideGround(place))
                place = ctx.Position + ctx.Aim * (Fix)1.5; // point-blank fallback
            Entity.Spawn<GravityWell>(place, ctx.PlayerId, ctx.Color).Lifetime = Duration.V;
            Fx.Sound("spawnBlackHole");
        }
    }

    /// <summary>
    /// The little dark sphere. Visibly swirls, bends everything, and flings
    /// when it pops.
    /// </summary>
    public sealed class GravityWell : Entity
    {
        public override Fix Radius => Slingshot.RadiusP.V;

        /// <summary>
        /// Static and shared by every well. It is refilled by World.Query in both Tick and Expire.
        /// </summary>
        private static readonly List<Thing> things = new List<Thing>(64);
        private SpriteRenderer core;

        protected override void OnSpawned()
        {
            var radius = (float)Slingshot.RadiusP.V;
            Fx.Add(gameObject, Fx.SoftDisc, Tint.WithAlpha(0.16f), radius * 2f, "Default", -5, "fx");
            var ring = Fx.Add(gameObject, Fx.DashedRing, Tint.WithAlpha(0.5f), radius * 2f, "Default", -4, "fx");
            ring.gameObject.AddComponent<Spin>().DegreesPerSecond = 40;
            core = Fx.Add(gameObject, Fx.Disc, Tint.Lighten(0.2f), 0.9f, "effect", 5, "fx");
            var eye = Fx.Add(core.gameObject, Fx.RingOf(0.2f), Color.white, 1.4f, "effect", 6, "fx");
            eye.gameObject.AddComponent<Spin>().DegreesPerSecond = -360;
            core.gameObject.AddComponent<Pulse>().Amount = 0.15f;
            Puff.Ring(Position, Tint, radius * 2f, 0.4f);
        }

        protected override void Tick(Fix dt)
        {
            var range = Slingshot.RadiusP.V;
            World.Query(Position, range, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.Affector | Kind.ModEntity, things);
            for (var i = 0; i < things.Count; i++)
            {
                var t = things[i];
                var toWell = Position - t.Position;
                var dist = Vec2.Magnitude(toWell);
                // Within 0.05 of the centre there is no stable direction to pull along.
                if (dist < (Fix)0.05) continue;
                var dir = toWell / dist;
                // Pull falls as 1/dist, but distances under 1.2 count as 1.2 so the force stays
                // bounded. That gives 0.83 near the core, 0.33 at 3 units and 0.17 at the 6-unit
                // edge.
                var falloff = Fix.One / Fix.Max(dist, (Fix)1.2);
                var k = t.Kind == Kind.Player ? Slingshot.PlayerPull.V : Slingshot.ProjectilePull.V;
                if (t.Kind == Kind.Affector) k *= (Fix)0.3;
                // For example, a projectile 3 units away at dt = 1/60 gets 140 × 0.333 × 3 / 60 ≈
                // 2.3 per tick. A player at the same spot gets 0.5, and an affector gets 30% of
                // the projectile value, about 0.7.
                World.Nudge(t, dir * k * falloff * 3 * dt);
                if (t.Kind != Kind.Player) Stats.Hit("slingshot.bendTick");
            }
        }

        protected override void Expire()
        {
            // Fling everything inside along its own heading, faster than it was going.
            World.Query(Position, Slingshot.RadiusP.V, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.ModEntity, things);
            for (var i = 0; i < things.Count; i++)
            {
                var t = things[i];
                var v = World.GetVelocity(t);
                // Players get a softer extra shove; everything else has its speed multiplied.
                var boost = v * (Slingshot.FlingBoost.V - Fix.One);
                if (t.Kind == Kind.Player) World.Nudge(t, boost * (Fix)0.5);
                else World.SetVelocity(t, v * Slingshot.FlingBoost.V);
            }
            Fx.Sound("blackholeNoClap");
            Puff.Burst(Position, Tint.Lighten(0.4f), 2.5f, 0.25f);
            Puff.Ring(Position, Color.white, (float)Slingshot.RadiusP.V * 2.2f, 0.35f);
            Despawn();
        }
    }
}
