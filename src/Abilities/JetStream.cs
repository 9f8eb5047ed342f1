/*
 * Casting spawns a WindLane at the caster, fixed along the aim of that moment. Each tick the lane
 * gathers candidates with a circle query around its midpoint, keeps only those inside its
 * rectangle, and nudges each one along the lane by its force times dt. Setup must run before the
 * first tick because it sets the direction the tick uses. WindChevron only animates the arrows.
 */
using BoplFixedMath;
using System.Collections.Generic;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// A lane of wind along the caster's aim.
    [Ability("jetstream", "Jet Stream", Cooldown = 7f, Offensive = false,
        Description = "A lane of wind that carries players and projectiles along it for a few seconds.")]
    public sealed class JetStream : MayhemAbility
    {
        internal static readonly Param Length = new Param("Length", 15f, "Lane length.");
        internal static readonly Param HalfWidth = new Param("HalfWidth", 1.8f, "Half of the lane width.");
        internal static readonly Param Duration = new Param("Duration", 4f, "Seconds the wind blows.");
        internal static readonly Param PlayerForce = new Param("PlayerForce", 70f, "Acceleration applied to players.");
        internal static readonly Param ProjectileForce = new Param("ProjectileForce", 90f, "Acceleration applied to projectiles and rocks.");

        protected override void Cast(in CastContext ctx)
        {
            Entity.Cap<WindLane>(ctx.PlayerId);
            var lane = Entity.Spawn<WindLane>(ctx.Position, ctx.PlayerId, ctx.Color);
            lane.Setup(ctx.Aim);
            lane.Lifetime = Duration.V;
            Fx.Sound("menuWhoosh1");
        }
    }

    /// Pushes everything inside its corridor along the lane every tick: players at the player
    /// force, projectiles and boulders at the projectile force, affectors at a fifth of that.
    public sealed class WindLane : Entity
    {
        private static readonly List<Thing> things = new List<Thing>(64);
        private Vec2 dir;

        public void Setup(Vec2 direction)
        {
            dir = direction;
            // Rotating the transform lets child sprites use local x as the lane axis.
            Ft.rotation = Vec2.NormalizedVectorAngle(direction);
            float length = (float)JetStream.Length.V;
            float width = (float)JetStream.HalfWidth.V * 2f;
            var band = Fx.Add(gameObject, Fx.RoundedBox,
                Fx.WithAlpha(Tint, 0.13f), 1f, "Default", -6, "lane");
            band.transform.localScale = new Vector3(length, width, 1);
            // Shifted half a length forward, so the band starts at the caster instead of being
            // centred on them.
            band.transform.localPosition = new Vector3(length * 0.5f, 0, 0);
            for (int i = 0; i < 6; i++)
            {
                var c = Fx.Add(gameObject, Fx.Chevron, Fx.WithAlpha(Color.white, 0.55f),
                    width * 0.55f, "Default", -5, "chevron");
                var wind = c.gameObject.AddComponent<WindChevron>();
                wind.Length = length;
                // Offsets of 0, 1/6, up to 5/6 space the six chevrons evenly along the lane.
                wind.Offset = i / 6f;
            }
        }

        protected override void Tick(Fix dt)
        {
            Fix length = JetStream.Length.V, halfWidth = JetStream.HalfWidth.V;
            // A circle of radius length/2 + halfWidth around the midpoint contains the whole
            // rectangle, since the corners lie sqrt((length/2)^2 + halfWidth^2) away. With 15 and 1.8
            // the radius is 9.3, against corners at about 7.7.
            World.Query(Position + dir * length * (Fix)0.5,
                length * (Fix)0.5 + halfWidth,
                Kind.Player | Kind.Projectile | Kind.Boulder | Kind.Affector | Kind.ModEntity, things);
            // MulByI turns the direction a quarter turn, giving the lane's sideways axis.
            Vec2 lateral = Vec2.MulByI(dir);
            for (int i = 0; i < things.Count; i++)
            {
                var t = things[i];
                Vec2 rel = t.Position - Position;
                Fix along = Vec2.Dot(rel, dir);
                Fix across = Fix.Abs(Vec2.Dot(rel, lateral));
                // This is the exact rectangle test: a thing 5 along and 1 to the side is pushed,
                // but one 16 along or 2 to the side is not.
                if (along < Fix.Zero || along > length || across > halfWidth) continue;
                Fix strength = t.Kind == Kind.Player ? JetStream.PlayerForce.V : JetStream.ProjectileForce.V;
                // Affectors get a fifth of the projectile force, 18 by default, while mod entities
                // get the full 90.
                if (t.Kind == Kind.Affector) strength *= (Fix)0.2;
                World.Nudge(t, dir * strength * dt);
                Stats.Hit("jetstream.pushTick.", t.Kind);
            }
        }
    }

    internal sealed class WindChevron : MonoBehaviour
    {
        public float Length = 10f;
        public float Offset;
        private void Update()
        {
            // Each chevron slides from the lane's start to its end and then wraps around, taking
            // about 1.1 seconds per pass.
            float p = (Time.time * 0.9f + Offset) % 1f;
            transform.localPosition = new Vector3(p * Length, 0, 0);
        }
    }
}
