/*
 * Casting finds the nearest platform within Reach that lies in the aimed direction and spawns a
 * TurntableSpin on it. For Duration seconds the spin turns the platform's AnimateVelocity home
 * rotation at TurnSpeed, so the platform follows; when the spin goes, the home rotation is turned
 * back by all it was turned. With no platform in reach the cast plays an error sound and refills
 * the slot's cooldown.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    [Ability("turntable", "Turntable", Cooldown = 9f, Offensive = true,
        Description = "Spin the nearest platform you aim at for a few seconds, then it turns back.")]
    public sealed class Turntable : MayhemAbility
    {
        internal static readonly Param Reach = new Param("Reach", 16f, "How far a platform can be.");
        internal static readonly Param Duration = new Param("Duration", 3f, "Seconds the platform turns.");
        internal static readonly Param TurnSpeed = new Param("TurnSpeed", 2f, "Turning speed in radians per second.");

        private static readonly List<Thing> near = new List<Thing>(16);

        protected override void Cast(in CastContext ctx)
        {
            World.Query(ctx.Position, Reach.V, Kind.Platform, near);
            AnimateVelocity best = null;
            Fix bestDist = Fix.Zero;
            for (int i = 0; i < near.Count; i++)
            {
                Vec2 rel = near[i].Position - ctx.Position;
                // Platforms behind the aim are skipped.
                if (Vec2.Dot(rel, ctx.Aim) <= Fix.Zero) continue;
                var av = near[i].Ft.GetComponent<AnimateVelocity>();
                Fix d = Vec2.Magnitude(rel);
                if (av == null || (best != null && d >= bestDist)) continue;
                best = av;
                bestDist = d;
            }
            if (best == null)
            {
                Fx.Sound("smallError");
                Cooldowns.Refill(ctx.Slime, ctx.Slot);
                return;
            }
            var spin = Entity.Spawn<TurntableSpin>(best.GetComponent<FixTransform>().position, ctx.PlayerId, ctx.Color);
            spin.Grab(best);
            spin.Lifetime = Duration.V;
            Fx.Sound("magnetShoot");
        }
    }

    /// Turns one platform's home rotation while it lives and turns it back when it goes.
    public sealed class TurntableSpin : Entity
    {
        private AnimateVelocity grabbed;
        /// <summary>Everything this spin has added to the home rotation.</summary>
        private Fix turned;

        public void Grab(AnimateVelocity platform)
        {
            grabbed = platform;
            Puff.Ring(Position, Tint, 4f, 0.3f);
        }

        protected override void Tick(Fix dt)
        {
            if (grabbed == null) { Despawn(); return; }
            Position = grabbed.GetComponent<FixTransform>().position;
            Fix step = Turntable.TurnSpeed.V * dt;
            grabbed.homeRotation += step;
            turned += step;
            Stats.Hit("turntable.turnTick");
        }

        protected override void OnDespawn()
        {
            // Only this spin's own turn is taken back, so other changes to the home stay.
            if (grabbed != null) grabbed.homeRotation -= turned;
        }
    }
}
