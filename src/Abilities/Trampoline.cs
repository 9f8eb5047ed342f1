/*
 * Casting raycasts from the caster along the aim, or straight down when the aim points away from
 * the ground, and places a SpringPad where the ray meets the ground. A miss plays an error sound
 * and refills the slot's cooldown. Each tick the pad looks for players above it who are falling
 * toward it and throws them back up at BounceSpeed. The pad expires after Duration, and the owner
 * keeps at most one.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    [Ability("trampoline", "Trampoline", Cooldown = 8f, Offensive = false,
        Description = "Place a springy pad on the ground below you. Anyone landing on it is thrown high up.")]
    public sealed class Trampoline : MayhemAbility
    {
        internal static readonly Param Reach = new Param("Reach", 8f, "How far below you the pad can be placed.");
        internal static readonly Param Duration = new Param("Duration", 8f, "Seconds the pad lasts.");
        internal static readonly Param HalfWidth = new Param("HalfWidth", 1.2f, "Half of the pad width.");
        internal static readonly Param BounceSpeed = new Param("BounceSpeed", 30f, "Upward speed given to a player who lands on it.");

        protected override void Cast(in CastContext ctx)
        {
            // Aiming up or sideways still places the pad under the caster.
            Vec2 dir = Vec2.Dot(ctx.Aim, ctx.Up) < Fix.Zero ? ctx.Aim : -ctx.Up;
            if (!World.RayToGround(ctx.Position, dir, Reach.V, out var hit))
            {
                Fx.Sound("smallError");
                Cooldowns.Refill(ctx.Slime, ctx.Slot);
                return;
            }
            Entity.Cap<SpringPad>(ctx.PlayerId);
            var pad = Entity.Spawn<SpringPad>(hit.nearPos, ctx.PlayerId, ctx.Color);
            pad.Setup(ctx.Up);
            pad.Lifetime = Duration.V;
            Fx.Sound("transform2");
        }
    }

    /// A pad on the ground that throws falling players back up.
    public sealed class SpringPad : Entity
    {
        private static readonly List<Thing> things = new List<Thing>(16);
        private Vec2 up = Vec2.up;

        public void Setup(Vec2 surfaceUp)
        {
            up = surfaceUp;
            Ft.rotation = Vec2.NormalizedVectorAngle(Vec2.MulByI(-up));
            var band = Fx.Add(gameObject, Fx.RoundedBox, Tint.Lighten(0.3f), 1f, "Default", 5, "pad");
            band.transform.localScale = new Vector3((float)Trampoline.HalfWidth.V * 2f, 0.3f, 1);
        }

        protected override void Tick(Fix dt)
        {
            Fix half = Trampoline.HalfWidth.V;
            World.Query(Position, half + 2, Kind.Player, things);
            Vec2 side = Vec2.MulByI(up);
            for (int i = 0; i < things.Count; i++)
            {
                var t = things[i];
                Vec2 rel = t.Position - Position;
                Fix above = Vec2.Dot(rel, up);
                // Only a player over the pad, at most two units up and moving toward it, bounces;
                // someone standing on it is left alone.
                if (above < Fix.Zero || above > 2 || Fix.Abs(Vec2.Dot(rel, side)) > half) continue;
                if (Vec2.Dot(World.GetVelocity(t), up) >= Fix.Zero) continue;
                World.SetVelocity(t, up * Trampoline.BounceSpeed.V);
                Puff.Ring(Position, Tint, 3f, 0.25f);
                Stats.Hit("trampoline.bounce");
            }
        }
    }
}
