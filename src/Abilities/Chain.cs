/*
 * Builds a tether between the caster and a rival in two stages. Chain fires a Shackle, and the
 * first rival the Shackle overlaps is linked to the caster by a ChainLink. Each tick the link
 * resolves both ends and sits at their midpoint. It passes a share of any sudden velocity change
 * from one end to the other, and pulls the ends back together when the gap exceeds its length. It
 * breaks when an end can't be resolved, when the gap passes 2.5 times the length, or when it
 * expires.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// Chain yourself to a rival. Once linked, the chain keeps the two of you
    /// within reach of each other, and any sudden knockback one of you takes is
    /// partly passed on to the other.
    /// </summary>
    [Ability("chain", "Chain", Cooldown = 9f, Offensive = true,
        Description = "Chain yourself to a rival. You cannot separate, and knockback on one drags the other.")]
    public sealed class Chain : MayhemAbility
    {
        internal static readonly Param Speed    = new Param("ShackleSpeed", 45f, "Shackle travel speed.");
        internal static readonly Param Range    = new Param("ShackleRange", 14f, "Shackle range.");
        internal static readonly Param Duration = new Param("Duration", 4f, "Seconds the chain holds.");
        internal static readonly Param MaxLength = new Param("MaxLength", 7f, "Longest the chain can get.");
        internal static readonly Param Share    = new Param("KnockbackShare", 0.5f, "Fraction of a sudden knockback passed to the other end.");

        protected override void Cast(in CastContext ctx)
        {
            Shackle shot = Entity.Spawn<Shackle>(ctx.Position + ctx.Aim * (Fix)0.9, ctx.PlayerId, ctx.Color);
            shot.Velocity = ctx.Aim * Speed.V;
            // With the defaults this is 14/45 ≈ 0.31 seconds, so the shot covers about
            // ShackleRange.
            shot.Lifetime = Range.V / Speed.V;

            Fx.Sound("hookshotFire");
        }
    }

    /// <summary>The shot from one player to another, linking the pair the moment it lands.</summary>
    public sealed class Shackle : Entity
    {
        public override bool Movable { get { return true; } }
        public override Fix Radius { get { return (Fix)0.6; } }

        protected override void OnSpawned()
        {
            Fx.Add(gameObject, Fx.RingOf(0.22f), Color.gray, 0.9f, "effect", 12, "fx");
            Fx.Add(gameObject, Fx.RingOf(0.12f), Tint, 0.6f, "effect", 13, "fx");
        }

        protected override void Tick(Fix dt)
        {
            Vec2 step = Velocity * dt;
            Fix len = Vec2.Magnitude(step);
            RaycastInformation ray;
            // Unlike the bungee hook, any ground hit within this step ends the shot without a
            // link.
            if (len > Fix.Zero && World.RayToGround(Position, step / len, len, out ray)) { Despawn(); return; }

            Position += step;
            World.Query(Position, Radius, Kind.Player, things);
            for (int i = 0; i < things.Count; i++)
            {
                Thing t = things[i];
                if (World.SameTeam(t.PlayerId, OwnerId)) continue;

                Thing owner;
                // If the owner is missing, the loop stops without linking and the shackle keeps
                // flying.
                if (!World.FindPlayer(OwnerId, Position, out owner)) break;

                ChainLink link = Entity.Spawn<ChainLink>(Position, OwnerId, Tint);
                link.Setup(TetherEnd.ForThing(in owner), TetherEnd.ForThing(in t));
                link.Lifetime = Chain.Duration.V;

                Stats.Hit("chain.link");
                Fx.Sound("hookshotHitPlayer");
                Despawn();
                return;
            }
        }

        /// <summary>
        /// One buffer is shared by every shackle and refilled by each query.
        /// </summary>
        private static readonly List<Thing> things = new List<Thing>(16);
    }

    public sealed class ChainLink : Entity
    {
        private TetherEnd a, b;
        private Fix maxLen;
        private Vec2 lastVa, lastVb;
        private LineRenderer line;

        public void Setup(TetherEnd ownerEnd, TetherEnd victim)
        {
            a = ownerEnd; b = victim;

            // A little longer than the gap when it landed, within the allowed limits.
            Fix start = Vec2.Magnitude(a.Position - b.Position);
            // A 1-unit gap gives 3, a 4-unit gap gives 5, and a 9-unit gap is capped at the
            // default 7.
            maxLen = Fix.Clamp(start + Fix.One, 3, Chain.MaxLength.V);

            // Seeding these with the current velocities means the first tick only measures change
            // since linking, not the speed each end already had.
            lastVa = a.Velocity; lastVb = b.Velocity;

            line = Fx.Line(gameObject, new Color(0.35f, 0.35f, 0.4f), 0.2f, 2, "Player", 30);
            line.textureMode = LineTextureMode.Tile;
        }

        private void LateUpdate()
        {
            if (line == null || IsDestroyed) return;
            line.SetPosition(0, (Vector2)a.Position);
            line.SetPosition(1, (Vector2)b.Position);
        }

        protected override void Tick(Fix dt)
        {
            if (!a.Resolve(Position) || !b.Resolve(Position)) { Break(); return; }

            Vec2 span = b.Position - a.Position;
            Fix dist = Vec2.Magnitude(span);

            // Park us between them.
            Position = a.Position + span * (Fix)0.5;

            // Past this distance, for example 12.5 units when the length is 5, the link breaks
            // instead of pulling.
            if (dist > maxLen * (Fix)2.5) { Break(); return; }

            // Knockback sharing: a sudden velocity change on one end (an actual hit,
            // not walking) is partly passed to the other.
            Vec2 va = a.Velocity, vb = b.Velocity;
            Vec2 dVa = va - lastVa, dVb = vb - lastVb;
            Fix threshold = 12;

            // A change above 12 within one tick counts as a hit. With the default share, a jump of
            // 20 nudges the other end by 10.
            if (Vec2.Magnitude(dVa) > threshold) b.Nudge(dVa * Chain.Share.V);
            if (Vec2.Magnitude(dVb) > threshold) a.Nudge(dVb * Chain.Share.V);

            // Taut: past the length limit, pull them back together.
            if (dist > maxLen && dist > Fix.Zero)
            {
                Vec2 inward = span / dist;
                Fix over = dist - maxLen;
                // This is the relative speed of the ends along the chain, positive when they are
                // moving apart, and only a positive value adds to the pull.
                Fix closing = Vec2.Dot(b.Velocity - a.Velocity, inward);
                Fix pull = over * 8 + Fix.Max(closing, Fix.Zero);

                // Each end gets half of the pull. For example, 1 unit over with the ends
                // separating at 2 gives a pull of 10, so each end is nudged 5 toward the other.
                a.Nudge(inward * pull * (Fix)0.5);
                Stats.Hit("chain.tautTick");
                b.Nudge(-inward * pull * (Fix)0.5);
            }

            // These are read after this tick's nudges and become the baseline for the next tick's
            // change.
            lastVa = a.Velocity; lastVb = b.Velocity;
        }

        private void Break()
        {
            Fx.Sound("hookshotLetGo");
            Puff.Burst(Position, Color.gray, 1f, 0.2f);
            Despawn();
        }

        protected override void Expire() { Break(); }
    }
}
