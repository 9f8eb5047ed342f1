/*
 * Casting throws a Potato whose lifetime is its fuse. While loose, it flies and sticks to the
 * first player it touches. While held, it rides above the holder and, after PassDelay, jumps to
 * another player within 1.2. The holder, previousHolder and heldSince fields carry this state
 * between ticks. When the lifetime runs out it explodes at its position, held or loose, while a
 * ring around it shrinks and reddens as the fuse burns.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// A lit bomb that sticks to whoever it touches and passes when touched again.
    /// Holding it as it detonates is very bad.
    [Ability("hotpotato", "Hot Potato", Cooldown = 9f, Offensive = true,
        Description = "A ticking bomb that sticks to whoever it touches and passes on contact. Do not be holding it at zero.")]
    public sealed class HotPotato : MayhemAbility
    {
        internal static readonly Param Fuse = new Param("Fuse", 5f, "Seconds from throw to explosion.");
        internal static readonly Param ThrowSpeed = new Param("ThrowSpeed", 26f, "Throw speed.");
        internal static readonly Param PassDelay = new Param("PassDelay", 0.5f, "Seconds before a new holder can pass it on.");

        protected override void Cast(in CastContext ctx)
        {
            // It spawns 1.2 along the aim, clear of the thrower, with an extra 8 upward to give
            // the throw an arc.
            var p = Entity.Spawn<Potato>(ctx.Position + ctx.Aim * (Fix)1.2, ctx.PlayerId, ctx.Color);
            p.Velocity = ctx.Aim * ThrowSpeed.V + Vec2.up * 8;
            p.Lifetime = Fuse.V;
            p.Thrower = ctx.PlayerId;
            Fx.Sound("throwSmallItem");
        }
    }

    public sealed class Potato : Ballistic
    {
        private static readonly List<Thing> things = new List<Thing>(16);
        public int Thrower;
        /// <summary>
        /// -1 means loose; any other value is the id of the carrying player.
        /// </summary>
        private int holder = -1;
        /// <summary>
        /// The holder before the current one, kept to block an instant pass back.
        /// </summary>
        private int previousHolder = -1;
        private Fix heldSince;
        private SpriteRenderer timerRing;
        private SpriteRenderer body;

        public override Fix Radius => (Fix)0.55;

        protected override void OnSpawned()
        {
            body = Fx.Add(gameObject, Fx.Disc, new Color(0.62f, 0.42f, 0.25f), 1.1f,
                layer: "Player", order: 25, name: "potato");
            var stem = Fx.Add(body.gameObject, Fx.Disc, new Color(0.5f, 0.32f, 0.18f), 0.25f,
                layer: "Player", order: 26, name: "fx");
            stem.transform.localPosition = new Vector3(0.18f, 0.12f, 0);
            var fuse = Fx.Add(body.gameObject, Fx.Star, new Color(1f, 0.7f, 0.2f), 0.45f,
                layer: "Player", order: 27, name: "spark");
            fuse.transform.localPosition = new Vector3(0, 0.55f, 0);
            fuse.gameObject.AddComponent<Spin>().DegreesPerSecond = 400f;
            timerRing = Fx.Add(gameObject, Fx.RingOf(0.08f), Tint, 1.9f,
                layer: "Player", order: 24, name: "timer");
        }

        private void Update()
        {
            if (timerRing == null || Lifetime <= Fix.Zero) return;
            // frac runs from 1 at the throw to 0 at detonation. At 4 of 5 seconds it is 0.2, which
            // gives a ring scale of 1.04 and a mostly red colour. Because 0.2 is under 0.3, the
            // ring also flashes between full and 0.3 alpha.
            float frac = Mathf.Clamp01(1f - (float)(Age / Lifetime));
            timerRing.transform.localScale = Vector3.one * (0.8f + 1.2f * frac);
            float pulse = frac < 0.3f ? (Mathf.Sin(Time.time * 30f) > 0 ? 1f : 0.3f) : 1f;
            timerRing.color = Fx.WithAlpha(Color.Lerp(Color.red, Tint, frac), pulse);
        }

        protected override void Tick(Fix dt)
        {
            if (holder >= 0)
            {
                // If the holder can't be found, the potato drops loose with a small upward pop.
                if (!World.FindPlayer(holder, Position, out var holderThing)) { holder = -1; Velocity = Vec2.up * 6; return; }
                Position = holderThing.Position + Vec2.up * (Fix)1.1;
                // A new holder keeps the potato for at least PassDelay.
                if (Age - heldSince < HotPotato.PassDelay.V) return;
                World.Query(holderThing.Position, (Fix)1.2, Kind.Player, things);
                // Any other player in range takes it, except the previous holder until twice
                // PassDelay after the grab. With 0.5, others can take it at 0.5 s, and the player
                // who just passed it only at 1.0 s.
                for (int i = 0; i < things.Count; i++)
                    if (things[i].PlayerId != holder &&
                        !(things[i].PlayerId == previousHolder && Age - heldSince < HotPotato.PassDelay.V * 2))
                    { Grab(things[i].PlayerId); Fx.Sound("hookshotLetGo"); break; }
                return;
            }
            Fly(dt);
            World.Query(Position, Radius + (Fix)0.3, Kind.Player, things);
            for (int i = 0; i < things.Count; i++)
            {
                // The thrower is skipped during the first 0.6 seconds of age, so the throw does
                // not stick to them.
                if (things[i].PlayerId == Thrower && Age < (Fix)0.6) continue;
                Grab(things[i].PlayerId);
                break;
            }
        }

        private void Grab(int playerId)
        {
            previousHolder = holder;
            holder = playerId;
            heldSince = Age;
            // Unland and a zero velocity stop ballistic motion, so only the holder's position
            // decides where the potato sits.
            Unland();
            Velocity = Vec2.zero;
            Puff.Ring(Position, Tint, 2f, 0.2f);
            Stats.Hit(previousHolder >= 0 ? "potato.pass" : "potato.stick");
        }

        protected override void Expire()
        {
            Stats.Hit(holder >= 0 ? "potato.boomHeld" : "potato.boomLoose");
            Fx.Sound("smokeBombExplosion");
            // If the game's explosion can't be produced, players within 3 are nudged outward at 40
            // instead. Thrower, not the holder, is passed to the explosion.
            if (!Vanilla.Explode(Position, Thrower, (Fix)1.5))
            {
                World.Query(Position, 3, Kind.Player, things);
                for (int i = 0; i < things.Count; i++)
                    World.Nudge(things[i], Vec2.NormalizedSafe(things[i].Position - Position) * 40);
            }
            Despawn();
        }
    }
}
