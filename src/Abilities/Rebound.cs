/*
 * Applies an instant pulse at cast time with no entity left behind. Everything queried within the
 * radius, scaled by ctx.Scale, has its velocity rewritten in one pass. Other players have their
 * velocity reversed at 80% and get an outward shove. Projectiles, rocks, affectors and movable mod
 * entities are reflected or pushed out, sped up, and handed to the caster's ownership.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// Instant pulse. Projectiles and rocks inside reverse and speed up; players
    /// inside are shoved the other way. No entity — the effect is immediate.
    /// </summary>
    [Ability("rebound", "Rebound", Cooldown = 6f, Offensive = false, Description = "Instant pulse: everything nearby reverses direction. Reflected projectiles become yours.")]
    public sealed class Rebound : MayhemAbility
    {
        internal static readonly Param RadiusP = new Param("Radius", 5.5f, "Pulse radius.");
        internal static readonly Param SpeedUp = new Param("ProjectileSpeedUp", 1.2f, "Speed multiplier for reflected projectiles.");
        internal static readonly Param PlayerShove = new Param("PlayerShove", 18f, "Extra outward push on other players.");

        private static readonly List<Thing> things = new List<Thing>(64);

        protected override void Cast(in CastContext ctx)
        {
            var radius = RadiusP.V * ctx.Scale;
            World.Query(ctx.Position, radius, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.Affector | Kind.ModEntity, things);
            for (var i = 0; i < things.Count; i++)
            {
                var t = things[i];
                // Only bodies with the caster's own player id are skipped.
                if (t.Kind == Kind.Player && t.PlayerId == ctx.PlayerId) continue;
                // Immovable mod entities can't be sensibly bounced; skip them.
                if (t.Kind == Kind.ModEntity && !t.Mod.Movable) continue;
                var v = World.GetVelocity(t);
                var away = Vec2.NormalizedSafe(t.Position - ctx.Position);
                // A thing sitting exactly on the centre has no outward direction, so the caster's
                // aim is used instead.
                if (away == Vec2.zero) away = ctx.Aim;

                if (t.Kind == Kind.Player)
                {
                    // For example, a player to the right moving at (10,0) gets -8 + 18, which is
                    // (10,0) outward.
                    World.SetVelocity(t, -v * (Fix)0.8 + away * PlayerShove.V);
                    Stats.Hit("rebound.player");
                }
                else
                {
                    // Reflect and speed up. If it was nearly at rest, give it an outward push.
                    var speed = Vec2.Magnitude(v);
                    // Things faster than 2 are reversed. Slower ones are sent outward at 12, and
                    // with the default SpeedUp of 1.2 that becomes 14.4. A projectile at speed 20
                    // leaves at 24.
                    var reflected = speed > 2 ? -v : away * 12;
                    World.SetVelocity(t, reflected * SpeedUp.V);
                    World.TakeOwnership(t, ctx.PlayerId);
                    Stats.Hit("rebound.reflect");
                }
            }
            Fx.Sound("magnetShoot");
            Puff.Ring(ctx.Position, ctx.Color, (float)radius * 2f, 0.3f);
            Puff.Ring(ctx.Position, Color.white, (float)radius * 1.6f, 0.22f);
        }
    }
}
