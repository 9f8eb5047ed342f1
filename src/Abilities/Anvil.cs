/*
 * Casting Anvil spawns an AnvilState entity for the caster that lasts Duration seconds. Each tick
 * it follows its owner, damps sudden knockback, adds extra fall gravity while airborne and tracks
 * the fastest fall. A fast landing fires Slam, which launches nearby things away and upward.
 */
using System.Collections.Generic;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    [Ability("anvil", "Anvil", Cooldown = 8f, Offensive = true,
        Description = "Turn heavy: resist knockback, fall fast, and slam a shockwave on every landing.")]
    public sealed class Anvil : MayhemAbility
    {
        internal static readonly Param Duration = new Param("Duration", 3f, "Seconds you stay heavy.");
        internal static readonly Param FallBoost = new Param("FallBoost", 2.2f, "Extra gravity multiplier while heavy.");
        internal static readonly Param KnockbackKept = new Param("KnockbackKept", 0.35f, "Fraction of outside knockback you still feel.");
        internal static readonly Param SlamRadius = new Param("SlamRadius", 5f, "Shockwave radius.");
        internal static readonly Param SlamForce = new Param("SlamForce", 30f, "Shockwave launch speed.");

        protected override void Cast(in CastContext ctx)
        {
            Entity.Cap<AnvilState>(ctx.PlayerId, 0);
            var state = Entity.Spawn<AnvilState>(ctx.Position, ctx.PlayerId, ctx.Color);
            state.Lifetime = Duration.V;
            Fx.Sound("transform3");
        }
    }

    public sealed class AnvilState : Entity
    {
        private static readonly List<Thing> things = new List<Thing>(32);
        /// <summary>
        /// The knockback velocity as it stood after last tick's damping; this is the baseline for
        /// spotting sudden changes.
        /// </summary>
        private Vec2 lastExternal;
        private bool wasAirborne;
        /// <summary>
        /// The fastest downward speed reached during the current airborne stretch; reset to zero on
        /// the ground.
        /// </summary>
        private BoplFixedMath.Fix airSpeed;

        protected override void OnSpawned()
        {
            var block = Fx.Add(gameObject, Fx.RoundedBox, new Color(0.35f, 0.37f, 0.42f), 1f, "Player", 45, "anvil");
            block.transform.localScale = new Vector3(1.1f, 0.45f, 1f);
            var detail = Fx.Add(block.gameObject, Fx.Chevron, new Color(0.35f, 0.37f, 0.42f), 1f, "Player", 45, "fx");
            detail.transform.localPosition = new Vector3(0.55f, 0.15f, 0f);
            detail.transform.localScale = new Vector3(0.6f, 1.2f, 1f);
        }

        protected override void Tick(BoplFixedMath.Fix dt)
        {
            // The entity hovers 1.5 units above its owner and despawns as soon as no live player
            // with OwnerId is found.
            if (!World.FindPlayer(OwnerId, Position, out var me)) { Despawn(); return; }
            Position = me.Position + Vec2.up * (BoplFixedMath.Fix)1.5;

            var body = me.PBody;
            // Sudden changes to the knockback velocity are damped; the rest passes through unchanged.
            var external = body.externalVelocity;
            // Example with KnockbackKept 0.35: with lastExternal zero, a new hit of (10, 0) gives
            // delta (10, 0), squared 100 > 1, so external becomes 10 − 10·0.65 = (3.5, 0). The
            // 0.95 factor lets earlier knockback decay without counting as new.
            var delta = external - lastExternal * (BoplFixedMath.Fix)0.95;
            if (Vec2.SqrMagnitude(delta) > BoplFixedMath.Fix.One)
                body.externalVelocity = external - delta * (BoplFixedMath.Fix.One - Anvil.KnockbackKept.V);
            lastExternal = body.externalVelocity;

            bool grounded = me.PPhys != null && me.PPhys.IsGrounded();
            if (!grounded && me.PPhys != null)
            {
                // Extra gravity while airborne.
                var extra = me.PPhys.gravity_accel * me.PPhys.gravity_modifier * (Anvil.FallBoost.V - BoplFixedMath.Fix.One);
                // With FallBoost 2.2, 1.2 times the player's scaled gravity is added downward on
                // each airborne tick.
                body.selfImposedVelocity += Vec2.down * extra;
                airSpeed = BoplFixedMath.Fix.Max(airSpeed, -body.Velocity.y);
            }
            // A slam needs a landing this tick after an airborne tick, with the fastest fall above
            // 10.
            if (grounded && wasAirborne && airSpeed > 10) Slam(me);
            if (grounded) airSpeed = BoplFixedMath.Fix.Zero;
            wasAirborne = !grounded;
        }

        private void Slam(in Thing me)
        {
            var radius = Anvil.SlamRadius.V;
            World.Query(me.Position, radius,
                Kind.Player | Kind.Projectile | Kind.Boulder | Kind.Platform | Kind.ModEntity, things);
            for (int i = 0; i < things.Count; i++)
            {
                var t = things[i];
                // The caster and immovable entities are left alone.
                if (t.Kind == Kind.Player && t.PlayerId == OwnerId) continue;
                if (t.Kind == Kind.ModEntity && !t.Mod.Movable) continue;
                // Platforms are pushed straight down instead, through the quarter damping in
                // Nudge.
                if (t.Kind == Kind.Platform) { World.Nudge(t, Vec2.down * 30); continue; }
                // Falloff runs from 1 at the centre to 0.5 at the edge. With radius 5 and force
                // 30, a player 2.5 units to the right gets falloff 0.75 and velocity (1,
                // 1)·0.7·30·0.75 = (15.75, 15.75) before SetVelocity halves the vertical part.
                var push = Vec2.NormalizedSafe(t.Position - me.Position);
                var falloff = BoplFixedMath.Fix.One - BoplFixedMath.Fix.Clamp01(Vec2.Magnitude(t.Position - me.Position) / radius) * (BoplFixedMath.Fix)0.5;
                World.SetVelocity(t, (push + Vec2.up) * (BoplFixedMath.Fix)0.7 * Anvil.SlamForce.V * falloff);
            }
            Stats.Hit("anvil.slam");  // counted once, not once per victim
            Fx.Sound("meteor_dash");
            Puff.Ring(me.Position, Color.white, (float)radius * 2f, 0.3f);
            Puff.Ring(me.Position, Tint, (float)radius * 1.4f, 0.25f);
        }
    }
}
