/*
 * Fires an orb that trades position and velocity between the caster and the first thing it
 * touches. Switcheroo.Cast spawns a SwapOrb ahead along the aim with the set speed and lifetime.
 * Each tick the orb raycasts its step against ground and fizzles on a hit; otherwise it advances
 * and queries its radius. The first eligible hit runs TrySwap, which finds the caster's body,
 * exchanges both spots and velocities, and despawns the orb. Expiry, or failing to find the
 * caster, fizzles it instead.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// Slow orb. The first thing it touches swaps places with you (and you swap
    /// velocities, so it's not free). Hits on your own slot are ignored.
    /// </summary>
    [Ability("switcheroo", "Switcheroo", Cooldown = 4f, Offensive = false, Description = "Fire a slow orb; you swap places and momentum with the first thing it touches.")]
    public sealed class Switcheroo : MayhemAbility
    {
        internal static readonly Param Speed = new Param("OrbSpeed", 30f, "Orb speed (units per second).");
        internal static readonly Param OrbLifetime = new Param("OrbLifetime", 0.9f, "Seconds before the orb fizzles.");
        internal static readonly Param OrbRadius = new Param("OrbRadius", 0.55f, "Orb hit radius.");

        protected override void Cast(in CastContext ctx)
        {
            var orb = Entity.Spawn<SwapOrb>(ctx.Position + ctx.Aim * (Fix)1.2 * ctx.Scale, ctx.PlayerId, ctx.Color);
            orb.Velocity = ctx.Aim * Speed.V;
            // Lifetime caps the travel: 30 units per second × 0.9 s gives about 27 units with the
            // defaults.
            orb.Lifetime = OrbLifetime.V;
            Fx.Sound("swapIndicator");
        }
    }

    /// <summary>Drifting swap orb.</summary>
    public sealed class SwapOrb : Entity
    {
        public override Fix Radius => Switcheroo.OrbRadius.V;
        public override bool Movable => true;

        private static readonly List<Thing> hits = new List<Thing>(32);
        private Transform visual;

        protected override void OnSpawned()
        {
            var core = Fx.Add(gameObject, Fx.Disc, Tint.Lighten(0.55f), 0.7f, "effect", 20, "fx");
            Fx.Add(core.gameObject, Fx.RingOf(0.14f), Tint, 1.6f, "effect", 21, "fx");
            var front = Fx.Add(core.gameObject, Fx.Chevron, Color.white, 0.9f, "effect", 22, "fx");
            front.gameObject.AddComponent<Spin>().DegreesPerSecond = 540;
            visual = core.transform;
        }

        protected override void Tick(Fix dt)
        {
            var step = Velocity * dt;
            var len = Vec2.Magnitude(step);
            // The ray covers the step plus half the orb radius, so at 30 units per second and dt =
            // 1/60 it checks 0.5 + 0.275 = 0.775 units. The len > 0 check avoids dividing by zero
            // when the orb is still.
            if (len > Fix.Zero && World.RayToGround(Position, step / len, len + Radius * (Fix)0.5, out var hit))
            {
                Fizzle();
                return;
            }
            // The orb moves itself by its own Velocity.
            Position += step;

            World.Query(Position, Radius, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.ModEntity, hits);
            for (var i = 0; i < hits.Count; i++)
            {
                var h = hits[i];
                // Swap orbs and the caster's own players are not targets.
                if (h.Kind == Kind.ModEntity && h.Mod is SwapOrb) continue;
                // Every body with the caster's player id is ignored, not just one.
                if (h.Kind == Kind.Player && h.PlayerId == OwnerId) continue;
                // TrySwap always returns true, so the first eligible hit in query order ends the
                // tick, and the orb is gone either way.
                if (TrySwap(h)) return;
            }
        }

        private bool TrySwap(Thing target)
        {
            // The caster's body is looked up by OwnerId and the orb's position. If none is found,
            // the orb fizzles and the target is untouched.
            if (!World.FindPlayer(OwnerId, Position, out var me)) { Fizzle(); return true; }
            // All four values are read before either teleport, so the second teleport uses the
            // caster's pre-swap spot and the velocities cross over cleanly.
            var mySpot = me.Position;
            var theirSpot = target.Position;
            var myV = World.GetVelocity(me);
            var theirV = World.GetVelocity(target);
            World.Teleport(me, theirSpot);
            World.Teleport(target, mySpot);
            World.SetVelocity(me, theirV);
            World.SetVelocity(target, myV);
            Stats.Hit("switcheroo.swap");
            Fx.Sound("swap");
            Puff.Ring(mySpot, Tint, 3.2f, 0.35f);
            Puff.Ring(theirSpot, Tint, 3.2f, 0.35f);
            // The extra burst marks the target's old spot, which is where the caster now stands.
            Puff.Burst(theirSpot, Color.white, 1.4f, 0.2f);
            Despawn();
            return true;
        }

        private void Fizzle()
        {
            Puff.Burst(Position, Tint.WithAlpha(0.8f), 1.2f, 0.2f);
            Despawn();
        }

        protected override void Expire() => Fizzle();
    }
}
