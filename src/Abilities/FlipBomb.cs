/*
 * Throws a flip bomb. Cast spawns a FlipBombShell 1.2 units along the aim with a three-second
 * lifetime and plays a throw sound. The zone's radius and duration are declared here as tunable
 * parameters next to the throw speed.
 */
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// Throw a small bomb that creates a zone of reversed gravity for players
    /// and projectiles.
    /// </summary>
    [Ability("flipbomb", "Flip Bomb", Cooldown = 8f, Offensive = false,
        Description = "Throw a bomb that creates a zone of reversed gravity for players and projectiles.")]
    public sealed class FlipBomb : MayhemAbility
    {
        internal static readonly Param ThrowSpeed = new Param("ThrowSpeed", 24f, "Throw speed.");
        internal static readonly Param RadiusP    = new Param("Radius", 5.5f, "Zone radius.");
        internal static readonly Param Duration   = new Param("Duration", 4f, "Seconds the zone lasts.");

        protected override void Cast(in CastContext ctx)
        {
            FlipBombShell shell = Entity.Spawn<FlipBombShell>(ctx.Position + ctx.Aim * (Fix)1.2, ctx.PlayerId, ctx.Color);
            // The added upward 8 lofts the throw so it arcs even when aimed flat. Aiming straight
            // right with the defaults gives a velocity of (24, 8).
            shell.Velocity = ctx.Aim * ThrowSpeed.V + Vec2.up * 8;
            shell.Lifetime = 3;
            Fx.Sound("throwSmallItem");
        }
    }
}
