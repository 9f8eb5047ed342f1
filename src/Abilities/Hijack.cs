/*
 * Casting searches within Range for the closest loose object, skipping mod entities that cannot
 * move. It takes ownership of that object and spawns a HijackLink on it. Each tick the link
 * follows the target and keeps its speed at or above MinSpeed. It also turns the target's heading
 * toward the owner's aim by at most TurnRate times dt. The link ends when its lifetime runs out,
 * the target becomes invalid, or the owner dies.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// Take over the nearest projectile: it bends toward your aim for 2 seconds.
    [Ability("hijack", "Hijack", Cooldown = 6f, Offensive = true,
        Description = "Take control of the nearest projectile and steer it with your aim for a few seconds.")]
    public sealed class Hijack : MayhemAbility
    {
        internal static readonly Param Range = new Param("Range", 10f, "How far away a projectile can be grabbed.");
        internal static readonly Param Duration = new Param("SteerTime", 2.2f, "Seconds you steer it.");
        internal static readonly Param TurnRate = new Param("TurnRate", 6f, "Turn rate in radians per second.");
        internal static readonly Param MinSpeed = new Param("MinSpeed", 22f, "Steered objects never go slower than this.");
        private static readonly List<Thing> things = new List<Thing>(32);

        protected override void Cast(in CastContext ctx)
        {
            World.Query(ctx.Position, Range.V, Kind.Loose, things);
            Thing best = default; bool have = false; Fix bestD = Fix.MaxValue;
            for (int i = 0; i < things.Count; i++)
            {
                var t = things[i];
                if (t.Kind == Kind.ModEntity && !t.Mod.Movable) continue;   // stationary mod entities are not steerable
                // Squared distance ranks candidates the same way as distance without needing a
                // square root; on a tie, the first one found is kept.
                Fix d = Vec2.SqrMagnitude(t.Position - ctx.Position);
                if (d < bestD) { bestD = d; best = t; have = true; }
            }
            if (!have)
            {
                Fx.Sound("smallError");
                // With nothing in reach, the ring shows the full grab area, with a diameter of
                // twice Range.
                Puff.Ring(ctx.Position, ctx.Color.WithAlpha(0.4f), (float)Range.V * 2f, 0.3f);
                return;
            }
            World.TakeOwnership(best, ctx.PlayerId);
            var link = Entity.Spawn<HijackLink>(best.Position, ctx.PlayerId, ctx.Color);
            link.Target = best;
            link.Lifetime = Duration.V;
            Stats.Hit("hijack.grab");
            Fx.Sound("magnetEnter");
        }
    }

    /// Steers its target each fixed tick while the caster is alive; releases when time runs out.
    public sealed class HijackLink : Entity
    {
        public Thing Target;
        private LineRenderer line;
        private SpriteRenderer reticle;

        protected override void OnSpawned()
        {
            line = Fx.Line(gameObject, Tint.WithAlpha(0.5f), 0.08f, layer: "effect", order: 9);
            reticle = Fx.Add(gameObject, Fx.DashedRing, Tint, 1.8f, layer: "effect", order: 10, name: "fx");
            reticle.gameObject.AddComponent<Spin>().DegreesPerSecond = 240f;
        }

        private void LateUpdate()
        {
            var owner = Owner;
            // Runs every rendered frame to draw the tether from the owner to the target, and does
            // nothing once either is gone.
            if (line == null || owner == null) return;
            line.SetPosition(0, (Vector2)owner.Position);
            line.SetPosition(1, transform.position);
        }

        protected override void Tick(Fix dt)
        {
            var owner = Owner;
            if (!Target.Valid || owner == null || !owner.IsAlive) { Despawn(); return; }
            // The link rides on the target so its reticle and tether end stay on it.
            Position = Target.Position;
            Vec2 cur = World.GetVelocity(Target);
            // Speed can only be raised: a projectile moving at 10 is pushed to 22, while one at 30
            // keeps 30.
            Fix speed = Fix.Max(Vec2.Magnitude(cur), Hijack.MinSpeed.V);
            Vec2 dir = Vec2.NormalizedSafe(cur);
            // A target at rest has no direction, so it starts heading up.
            if (dir == Vec2.zero) dir = Vec2.up;
            Vec2 intent = owner.AimVector();
            if (intent != Vec2.zero)
                dir = Vec2.ApproachNormalizedVector(dir, Vec2.NormalizedSafe(intent), Hijack.TurnRate.V * dt);
            World.SetVelocity(Target, dir * speed);
            // Bodies are rotated to face their new heading.
            if (Target.Body != null) Target.Body.rotation = Vec2.NormalizedVectorAngle(dir);
        }
    }
}
