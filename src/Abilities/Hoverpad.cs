/*
 * Casting places a platform under an airborne caster, or just above a grounded one who is then
 * moved on top of it. It also spawns a HoverpadDriver that owns the platform. Each tick the driver
 * follows the platform and, while steering lasts, moves the platform's home position along the
 * caster's input. Steering ends for good once the button is released, SteerTime passes or the
 * owner dies. The platform is removed when the driver's lifetime ends or when the driver despawns
 * early.
 */
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// Keeps a summoned platform in step with its caster. While the ability button stays held,
    /// the platform steers toward the caster's input; the platform is removed when time runs out.
    public sealed class HoverpadDriver : Entity
    {
        private StickyRoundedRectangle rect;
        private AnimateVelocity anim;
        private int slot;
        /// <summary>
        /// Once this is false it is never set back, so letting go of the button ends steering for
        /// the rest of the platform's life.
        /// </summary>
        private bool steering = true;

        public void Setup(StickyRoundedRectangle platform, int abilitySlot)
        {
            rect = platform;
            slot = abilitySlot;
            anim = platform.GetComponent<AnimateVelocity>();
            Puff.Ring(Position, Tint, 4f, 0.3f);
        }

        protected override void Tick(Fix dt)
        {
            if (rect == null || rect.IsDestroyed || anim == null) { Despawn(); return; }
            Position = rect.GetComponent<FixTransform>().position;
            if (!steering) return;
            var owner = Owner;
            if (owner == null || !owner.IsAlive || Age > Hoverpad.SteerTime.V ||
                !MayhemAbility.ButtonHeld(OwnerId, slot)) { steering = false; return; }
            Vec2 intent = owner.InputVector();
            if (intent != Vec2.zero)
            {
                // This moves the point the platform animates toward, not the platform itself. At
                // 11 units per second and a 1/60-second tick, that is about 0.18 per tick.
                anim.HomePosition += Vec2.NormalizedSafe(intent) * Hoverpad.Speed.V * dt;
                Stats.Hit("hoverpad.steerTick");
            }
        }

        protected override void Expire()
        {
            Vanilla.RemovePlatform(rect);
            Despawn();
        }

        protected override void OnDespawn()
        {
            // Expire already removes the platform, so it is removed here only on an early despawn,
            // while Age is still under Lifetime.
            if (rect != null && !rect.IsDestroyed && Age < Lifetime)
                Vanilla.RemovePlatform(rect);
        }
    }

    [Ability("hoverpad", "Hoverpad", Cooldown = 9f, Offensive = false,
        Description = "Summon a small platform under you. Hold the button to steer it; it is solid for everyone.")]
    public sealed class Hoverpad : MayhemAbility
    {
        internal static readonly Param Duration = new Param("Duration", 6f, "Seconds the platform exists.");
        internal static readonly Param SteerTime = new Param("SteerTime", 3f, "Seconds you can steer it while holding the button.");
        internal static readonly Param Speed = new Param("SteerSpeed", 11f, "Steering speed.");
        internal static readonly Param HalfWidth = new Param("HalfWidth", 1.4f, "Half of the platform width.");

        protected override void Cast(in CastContext ctx)
        {
            Fix halfHeight = (Fix)0.22, bevel = (Fix)0.22;
            // The clearance below the caster is 0.76 + 0.22 + 0.22 + 0.05 = 1.25 when Scale is 1.
            Fix offset = (Fix)0.76 * ctx.Scale + halfHeight + bevel + (Fix)0.05;
            Vec2 spot = ctx.Position - ctx.Up * offset;
            bool grounded = ctx.Grounded;
            // A grounded caster gets the platform 0.4 above them instead and is moved onto it
            // further down.
            if (grounded) spot = ctx.Position + ctx.Up * (Fix)0.4;

            var rect = Vanilla.SpawnPlatform(spot, HalfWidth.V, halfHeight, bevel,
                Fx.Lighten(ctx.Color, 0.1f));
            // Returning before Cap leaves any existing driver untouched when the platform fails to
            // spawn.
            if (rect == null) { Plugin.Log.LogWarning("Hoverpad: platform prefab not found"); return; }
            Stats.Hit("hoverpad.spawned");

            Entity.Cap<HoverpadDriver>(ctx.PlayerId);
            var driver = Entity.Spawn<HoverpadDriver>(spot, ctx.PlayerId, ctx.Color);
            driver.Setup(rect, ctx.Slot);
            driver.Lifetime = Duration.V;

            if (grounded && World.FindPlayer(ctx.PlayerId, ctx.Position, out var self))
            {
                // Placing the player offset above the pad and attaching them to it means they
                // start out standing on it.
                World.Teleport(self, spot + ctx.Up * offset);
                if (self.PPhys != null) self.PPhys.AttachToGround(rect, self.PBody.position);
            }
            Fx.Sound("transform2");
        }
    }
}
