/*
 * Starts a platform pull. Cast raycasts along the aim up to Reach and accepts the hit only if it
 * is on a platform whose AnimateVelocity reports HomeIsMovable and that is at least 3 units away.
 * It then spawns a TractorBeam at the hit point and locks it to that platform. Any failed check
 * plays an error sound and refills the slot's cooldown, so a miss costs nothing.
 */
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// Pull the *platform* you're aiming at toward you, rather than a player.
    /// A visible beam reels it in over a few seconds; it then floats for a while
    /// and drifts back home.
    /// </summary>
    [Ability("tractor", "Tractor", Cooldown = 10f, Offensive = true, Description = "Drag the platform you aim at toward you. It drifts back home after a few seconds.")]
    public sealed class Tractor : MayhemAbility
    {
        internal static readonly Param Reach = new Param("Reach", 20f, "Beam range.");
        internal static readonly Param PullTime = new Param("PullTime", 1.6f, "Seconds the beam pulls.");
        internal static readonly Param Speed = new Param("PullSpeed", 9f, "Pull speed.");
        internal static readonly Param HoldTime = new Param("HoldTime", 5f, "Seconds the platform stays before drifting home.");

        protected override void Cast(in CastContext ctx)
        {
            if (!World.RayToGround(ctx.Position, ctx.Aim, Reach.V, out var hit) || hit.pp.fixTrans == null)
            {
                Fx.Sound("smallError");
                Cooldowns.Refill(ctx.Slime, ctx.Slot);
                return;
            }
            var trans = hit.pp.fixTrans;
            var av = trans.GetComponent<AnimateVelocity>();
            // A platform hit closer than 3 units is refused; a hit at 2.5 units fails even if the
            // platform can move.
            if (av == null || !av.HomeIsMovable || hit.nearDist < 3)
            {
                Fx.Sound("smallError");
                Cooldowns.Refill(ctx.Slime, ctx.Slot);
                return;
            }

            var beam = Entity.Spawn<TractorBeam>(hit.nearPos, ctx.PlayerId, ctx.Color);
            // Keep the start offset so the beam pulls to the hit spot, not the pivot.
            beam.Lock(av, hit.nearPos - trans.position);
            // The beam outlives the pull so it also covers the hold: 1.6 + 5 = 6.6 s with the
            // defaults.
            beam.Lifetime = PullTime.V + HoldTime.V;
            Fx.Sound("magnetShoot");
        }
    }
}
