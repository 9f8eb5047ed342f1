/*
 * Implements a hook-and-cord ability with three entities. Bungee fires a BungeeHook. The hook
 * flies until it meets anchored ground or a movable thing, then spawns a BungeeCord between its
 * owner and that target. The cord pulls its two ends together while it lasts, and on release or
 * expiry it flings them apart. Once a cord attaches, the ability opens a recast window, so the
 * next cast releases that cord instead of firing a new hook.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// A skill shot that hooks onto whatever it hits - ground or anything movable.
    /// Release it with the ability key again and it fires as a launch, with more
    /// force the further the rope has stretched. Hooking the ground yourself is the
    /// classic play: you get wound in and let go for a big jump.
    /// </summary>
    [Ability("bungee", "Bungee", Cooldown = 6f, Offensive = false,
        Description = "Hook something with a stretchy cord. Release it to snap both ends together - harder the more it stretched.")]
    public sealed class Bungee : MayhemAbility
    {
        internal static readonly Param HookSpeed = new Param("HookSpeed", 55f, "Hook travel speed.");
        internal static readonly Param HookRange = new Param("HookRange", 16f, "Hook range.");
        internal static readonly Param Duration  = new Param("CordDuration", 3f, "Seconds before the cord releases on its own.");
        internal static readonly Param Snap      = new Param("SnapStrength", 4.5f, "Release speed per unit of stretch.");
        internal static readonly Param MaxSnap   = new Param("MaxSnapSpeed", 55f, "Cap on release speed.");

        /// <summary>
        /// This is set only when a hook attaches, not when it is fired, so a recast while a hook is
        /// still in flight fires another hook.
        /// </summary>
        private BungeeCord live;

        protected override void Cast(in CastContext ctx)
        {
            // Casting again while attached lets go - the deliberate release.
            if (live != null && !live.IsDestroyed)
            {
                live.Release();
                live = null;
                EndRecastWindow();
                return;
            }

            BungeeHook hook = Entity.Spawn<BungeeHook>(ctx.Position + ctx.Aim * (Fix)0.9, ctx.PlayerId, ctx.Color);
            hook.Velocity = ctx.Aim * HookSpeed.V;
            // Lifetime is range divided by speed, 16/55 ≈ 0.29 seconds with the defaults, so the
            // hook covers about HookRange before it expires.
            hook.Lifetime = HookRange.V / HookSpeed.V;
            hook.Source = this;

            Fx.Sound("hookshotFire");
        }

        internal void Attached(BungeeCord cord)
        {
            live = cord;
            OpenRecastWindow();
        }

        internal void CordEnded(BungeeCord cord)
        {
            // A cord that ends after a newer one has attached must not clear the newer cord or its
            // recast window.
            if (live != cord) return;
            live = null;
            EndRecastWindow();
        }
    }

    public sealed class BungeeHook : Entity
    {
        internal Bungee Source;
        private LineRenderer line;
        private static readonly List<Thing> things = new List<Thing>(32);
        public override bool Movable { get { return true; } }
        public override Fix Radius { get { return (Fix)0.5; } }

        protected override void OnSpawned()
        {
            Fx.Add(gameObject, Fx.Disc, Tint, 0.6f, "effect", 12, "fx");
            Fx.Add(gameObject, Fx.RingOf(0.2f), Color.white, 0.7f, "effect", 13, "fx");
            line = Fx.Line(gameObject, Fx.Lighten(Tint, 0.3f), 0.12f, 2, "effect", 11);
        }

        private void LateUpdate()
        {
            Player owner = Owner;
            if (line == null || owner == null) return;
            line.SetPosition(0, (Vector2)owner.Position);
            line.SetPosition(1, transform.position);
        }

        protected override void Tick(Fix dt)
        {
            Thing owner;
            // If the owner can't be found, there is nothing to tie the near end to, so the hook
            // despawns.
            if (!World.FindPlayer(OwnerId, Position, out owner)) { Despawn(); return; }

            // Check the path before moving, so the hook catches ground it would
            // pass through this tick.
            Vec2 step = Velocity * dt;
            Fix len = Vec2.Magnitude(step);
            RaycastInformation ray;
            // The ray reaches one Radius past the step, so the front edge of the hook decides the
            // catch rather than its centre.
            if (len > Fix.Zero && World.RayToGround(Position, step / len, len + Radius, out ray))
            {
                // Only ground with a fixTrans becomes an anchor. Any other ground hit is ignored,
                // and the hook keeps moving.
                if (ray.pp.fixTrans != null)
                {
                    Make(in owner, TetherEnd.ForAnchor(ray.pp.fixTrans, ray.nearPos));
                    return;
                }
            }

            Position += step;

            World.Query(Position, Radius, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.ModEntity, things);
            for (int i = 0; i < things.Count; i++)
            {
                Thing t = things[i];

                // Skip yourself, this hook and any fixed mod entity.
                if (t.Kind == Kind.Player && t.PlayerId == OwnerId) continue;
                if (t.Kind == Kind.ModEntity && (t.Mod == (object)this || !t.Mod.Movable)) continue;

                // The first qualifying thing in query order is hooked, and teammates count as
                // well. Only the owner is skipped.
                Make(in owner, TetherEnd.ForThing(in t));
                return;
            }
        }

        private void Make(in Thing owner, TetherEnd other)
        {
            BungeeCord cord = Entity.Spawn<BungeeCord>(Position, OwnerId, Tint);
            // End a is always the owner, and End relies on this when it decides who gets flung and
            // how hard.
            cord.Setup(TetherEnd.ForThing(in owner), other, Source);
            cord.Lifetime = Bungee.Duration.V;
            Source?.Attached(cord);

            // Count what was hooked.
            Stats.Hit("bungee.attach.", other.IsAnchor ? "anchor" : other.Thing.Kind.ToString());

            Fx.Sound("hookshotOnHit");
            Despawn();
        }
    }

    public sealed class BungeeCord : Entity
    {
        private TetherEnd a, b;
        private Fix rest;
        private Bungee source;
        private LineRenderer line;

        private const int Segments = 14;

        public void Setup(TetherEnd ownerEnd, TetherEnd other, Bungee src)
        {
            a = ownerEnd; b = other; source = src;
            // Rest is 60% of the gap at attachment, but never below 2. A 10-unit gap gives rest 6
            // and a 3-unit gap gives 2, so any cord longer than 2 units starts out stretched and
            // pulling.
            rest = Fix.Max(2, Vec2.Magnitude(a.Position - b.Position) * (Fix)0.6);
            line = Fx.Line(gameObject, Fx.Lighten(Tint, 0.2f), 0.16f, Segments, "effect", 11);
        }

        private void LateUpdate()
        {
            if (line == null || IsDestroyed) return;
            Vector2 p0 = a.Position, p1 = b.Position;
            Vector2 delta = p1 - p0;
            float len = delta.magnitude;

            // The zigzag flattens as the cord stretches past its rest length.
            Vector2 side = len > 0.01f ? new Vector2(-delta.y, delta.x) / len : Vector2.up;
            // Sag drops by 0.05 for each unit of length past rest and is clamped between 0.05 and
            // 0.5. With rest 6 and length 12, sag is 0.2.
            float sag = Mathf.Clamp(0.5f - (len - (float)rest) * 0.05f, 0.05f, 0.5f);

            for (int i = 0; i < Segments; i++)
            {
                float u = i / (float)(Segments - 1);
                // The first and last points stay on the straight line so the drawn cord meets both
                // ends. The inner points alternate sides to form the zigzag.
                float bow = (i == 0 || i == Segments - 1) ? 0f : (i % 2 == 0 ? sag : -sag);
                line.SetPosition(i, p0 + delta * u + side * bow);
            }
        }

        protected override void Tick(Fix dt)
        {
            // Either end may become unresolvable, in which case the cord lets go.
            if (!a.Resolve(Position) || !b.Resolve(Position))
            {
                End(snap: false);
                return;
            }

            Vec2 span = b.Position - a.Position;
            Fix dist = Vec2.Magnitude(span);
            Position = a.Position + span * (Fix)0.5;

            // Too far apart for the cord.
            if (dist > 40) { End(snap: false); return; }

            // Above rest the cord is pulling: nudge both ends together in proportion
            // to how far past its allowance the span has gone. Below rest it does nothing.
            if (dist > rest && dist > Fix.Zero)
            {
                Vec2 inward = span / dist;
                // The pull grows with overstretch. With rest 6, a span of 10 gives each end a pull
                // of 12*dt toward the other.
                Fix pull = (dist - rest) * 3 * dt;
                a.Nudge(inward * pull);
                b.Nudge(-inward * pull);
            }
        }

        /// <summary>Let go deliberately, flinging both ends.</summary>
        public void Release() { End(snap: true); }

        protected override void Expire() { End(snap: true); }

        private void End(bool snap)
        {
            if (IsDestroyed) return;

            if (snap && a.Resolve(Position) && b.Resolve(Position))
            {
                // The further it stretched before the release, the harder it kicks.
                Vec2 span = b.Position - a.Position;
                Fix len = Vec2.Magnitude(span);
                if (len > Fix.Zero)
                {
                    Vec2 apart = span / len;
                    // The kick is measured from half the rest length and capped at MaxSnap. Rest 6
                    // and length 10 give (10-3)*4.5 = 31.5, while a length at or below half of
                    // rest gives no kick at all.
                    Fix kick = Fix.Min(Bungee.MaxSnap.V, (len - rest * (Fix)0.5) * Bungee.Snap.V);
                    if (kick > Fix.Zero)
                    {
                        // An anchored end stays put; only the owner is flung.
                        if (b.IsAnchor) World.SetVelocity(in a.Thing, apart * kick + Vec2.up * 6);
                        else
                        {
                            // With a movable target, the owner gets 0.6 of the kick toward it and
                            // the target gets 0.8 of the kick toward the owner, each plus 5
                            // upward.
                            World.SetVelocity(in a.Thing, apart * kick * (Fix)0.6 + Vec2.up * 5);
                            World.SetVelocity(in b.Thing, -apart * kick * (Fix)0.8 + Vec2.up * 5);
                        }
                    }
                }
                Stats.Hit("bungee.snap");
                Fx.Sound("hookshotLetGo");
                Puff.Ring(Position, Tint, 2.5f, 0.25f);
            }

            // This runs on every ending, snapped or not, so the ability always gets to clear its
            // recast window.
            source?.CordEnded(this);
            Despawn();
        }
    }
}
