/*
 * Replays the caster's recorded positions as a ghost. Casting copies a stretch of PositionHistory
 * into a path, oldest position first, spawns an EchoGhost at its start and opens a recast window.
 * The ghost moves one path entry per tick, shoving each rival it touches and reflecting anything
 * else, once per thing. A recast while the ghost lives teleports the owner to it and despawns it.
 * A ghost that runs out of path or lifetime reports through Finished, which closes the window.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// Replay your recent movement. A ghost retraces where you were over the last
    /// couple of seconds, shoving rivals and deflecting projectiles it touches.
    /// Casting again while it runs swaps you with it.
    /// </summary>
    [Ability("echo", "Echo", Cooldown = 7f, Offensive = false,
        Description = "A ghost replays your last seconds of movement, shoving rivals and deflecting shots. Press again to swap with it.")]
    public sealed class Echo : MayhemAbility
    {
        /// <summary>How much past movement the ghost replays.</summary>
        internal static readonly Param Seconds = new Param("ReplaySeconds", 2.5f, "How much past movement the ghost replays.");
        internal static readonly Param Shove   = new Param("Shove", 30f, "Knockback on rivals the ghost touches.");

        private EchoGhost live;

        protected override void Cast(in CastContext ctx)
        {
            // Casting again swaps places with your own ghost.
            if (live != null && !live.IsDestroyed)
            {
                live.SwapWithOwner();
                live = null;
                EndRecastWindow();
                return;
            }

            // Seconds is turned into ticks at 60 per second and clamped between 30 and 239, so the
            // default 2.5 gives 150.
            int ticks = Mathf.Clamp((int)(Seconds.V * 60), 30, PositionHistory.Capacity - 1);

            // History may be shorter than asked for - a fresh round, or a
            // just-revived player whose history has cleared. Use what there is.
            ticks = Mathf.Min(ticks, PositionHistory.Available(ctx.PlayerId) - 1);

            if (ticks < 15)
            {
                // Not enough history to replay anything worth replaying - save the charge.
                Fx.Sound("smallError");
                Cooldowns.Refill(ctx.Slime, ctx.Slot);
                return;
            }

            // Snapshot the path now: the ghost replays a fixed copy, and will not
            // react if you suddenly take a different turn mid-replay.
            Vec2[] path = new Vec2[ticks + 1];
            // Entry i is read from ticks - i back, so path[0] is the oldest position and
            // path[ticks] the newest, and the ghost walks forward in time.
            for (int i = 0; i <= ticks; i++) path[i] = PositionHistory.Get(ctx.PlayerId, ticks - i);

            // The ghost appears where the caster was ticks ago.
            live = Entity.Spawn<EchoGhost>(path[0], ctx.PlayerId, ctx.Color);
            live.Path = path;
            // Lifetime matches the path length at 60 steps per second, so 150 ticks last 2.5
            // seconds.
            live.Lifetime = (Fix)ticks / 60;
            live.Source = this;

            OpenRecastWindow();
            Fx.Sound("invisibility");
        }

        internal void Finished(EchoGhost g)
        {
            // Reports from any ghost other than the one being tracked are ignored.
            if (live != g) return;
            live = null;
            EndRecastWindow();
        }
    }

    /// <summary>The replaying body. Stepping through its path each tick produces the
    /// movement by pure positional change, so nothing about its speed is configured -
    /// it is simply going as fast as you went.</summary>
    public sealed class EchoGhost : Entity
    {
        /// <summary>
        /// Echo.Cast sets this after spawning, and Tick reads one entry per tick.
        /// </summary>
        public Vec2[] Path;
        internal Echo Source;
        private int step;

        public override bool Interactable { get { return true; } }
        public override Fix Radius { get { return (Fix)0.9; } }

        protected override void OnSpawned()
        {
            // Pale and slightly ethereal - it never reaches full opacity.
            SpriteRenderer body   = Fx.Add(gameObject, Fx.Disc, Fx.WithAlpha(Tint, 0.55f), 1.6f, "Player", -2, "ghost");
            Fx.Add(body.gameObject, Fx.RingOf(0.1f), Fx.WithAlpha(Color.white, 0.7f), 1.05f, "Player", -1, "fx");

            // Little blank eyes, so it reads as a body and not a hole in the map.
            SpriteRenderer eye1   = Fx.Add(body.gameObject, Fx.Disc, Color.white, 0.22f, "Player", 0, "fx");
            eye1.transform.localPosition = new Vector3(-0.15f,  0.12f, 0f);
            SpriteRenderer eye2   = Fx.Add(body.gameObject, Fx.Disc, Color.white, 0.22f, "Player", 0, "fx");
            eye2.transform.localPosition = new Vector3( 0.15f,  0.12f, 0f);

            body.gameObject.AddComponent<Pulse>().Amount = 0.05f;
        }

        private readonly List<int> hitKeys = new List<int>();
        private static readonly List<Thing> things = new List<Thing>(32);

        protected override void Tick(Fix dt)
        {
            // The ghost finishes once it reaches the last index, so a path of n entries gives n-1
            // moves. A null Path finishes on the first tick.
            if (Path == null || step >= Path.Length - 1) { Finish(); return; }

            step++;
            Vec2 was = Position;
            Position = Path[step];
            // The displacement this tick times 60 gives a velocity in units per second, which
            // feeds the shove.
            Vec2 move = (Position - was) * 60;

            World.Query(Position, Radius, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.ModEntity, things);
            for (int i = 0; i < things.Count; i++)
            {
                Thing t = things[i];
                // Skip this ghost and any fixed mod entity.
                if (t.Kind == Kind.ModEntity && (t.Mod == (object)this || !t.Mod.Movable)) continue;

                // Friendly fire off: a teammate's replay of their own movement can never hurt you.
                if (t.Kind == Kind.Player && World.SameTeam(t.PlayerId, OwnerId)) continue;

                // Each thing is struck at most once per ghost, even if the path crosses it again.
                if (hitKeys.Contains(t.Key)) continue;
                hitKeys.Add(t.Key);
                Stats.Hit("echo.hit.", t.Kind);

                Vec2 outward = Vec2.NormalizedSafe(t.Position - Position);
                // A target at the exact centre is sent straight up.
                if (outward == Vec2.zero) outward = Vec2.up;

                if (t.Kind == Kind.Player)
                {
                    // Movement continuity: carrying the ghost's own motion means a ghost
                    // running into someone sends them off the way it was going.
                    World.SetVelocity(in t, outward * Echo.Shove.V + move * (Fix)0.3 + Vec2.up * 8);
                    Fx.Sound("bite");
                }
                else
                {
                    // Projectiles bounce off, so the ghost acts as a wall as well.
                    Vec2 v = World.GetVelocity(in t);
                    // The velocity is mirrored about the outward direction and written back.
                    World.Reflect(ref v, outward);
                    World.SetVelocity(in t, v);
                    Fx.Sound("rockBounce");
                }
                Puff.Ring(t.Position, Tint, 1.8f, 0.2f);
            }
        }

        /// <summary>Step into the ghost's place - a second, player-controlled chance to use the route.</summary>
        public void SwapWithOwner()
        {
            Thing p;
            // If the owner can't be found, no swap happens, but the ghost still despawns.
            if (World.FindPlayer(OwnerId, Position, out p))
            {
                Vec2 was = p.Position;
                World.Teleport(in p, Position);
                World.SetVelocity(in p, Vec2.zero);
                Puff.Ring(was, Tint, 3f, 0.3f);
                Puff.Ring(Position, Tint, 3f, 0.3f);
                Stats.Hit("echo.swap");
                Fx.Sound("swap");
            }
            // The caller already ends the recast window, so detach before despawning.
            Source = null;
            Despawn();
        }

        private void Finish()
        {
            Source?.Finished(this);
            Puff.Burst(Position, Fx.WithAlpha(Tint, 0.5f), 1.6f, 0.25f);
            Despawn();
        }

        protected override void Expire() { Finish(); }
    }
}
