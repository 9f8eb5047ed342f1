/*
 * Swaps all players' positions in a random permutation after a warning delay. Shuffle.Cast spawns
 * a ShuffleCountdown that lives for the warning time, refusing to start another while the caster
 * already has one. During the countdown, Update places a spinning marker above each living player
 * every frame. When the lifetime ends, Expire collects one body per player id, shuffles their
 * starting spots with Updater's RNG, teleports each body to its new spot and despawns the
 * countdown.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// Everyone swaps places, randomly, after a short warning.
    /// </summary>
    [Ability("shuffle", "Shuffle", Cooldown = 14f, Offensive = false, Description = "After a short warning, all players swap places with each other at random.")]
    public sealed class Shuffle : MayhemAbility
    {
        internal static readonly Param Warning = new Param("WarningTime", 0.9f, "Seconds of warning before the swap.");

        protected override void Cast(in CastContext ctx)
        {
            // One countdown per caster; a recast during the warning does nothing.
            if (Entity.Count<ShuffleCountdown>(ctx.PlayerId) > 0) return;
            var e = Entity.Spawn<ShuffleCountdown>(ctx.Position, ctx.PlayerId, ctx.Color);
            e.Lifetime = Warning.V;
            Fx.Sound("loadLightning");
        }
    }

    /// <summary>
    /// Marks every living player during the warning. When it ends, the players
    /// present then swap places.
    /// </summary>
    public sealed class ShuffleCountdown : Entity
    {
        private readonly List<UnityEngine.GameObject> marks = new List<UnityEngine.GameObject>();

        private static readonly List<Thing> bodies = new List<Thing>(16);

        /// <summary>
        /// Empty: the markers are driven by Update and the swap by Expire.
        /// </summary>
        protected override void Tick(Fix dt)
        {
        }

        /// <summary>
        /// Unity's per-frame Update, used only to move the markers, never to change game state.
        /// </summary>
        private void Update()
        {
            var players = PlayerHandler.Get().PlayerList();
            // The marker pool only grows, one per player in the list, and surplus markers are
            // hidden below.
            while (marks.Count < players.Count)
            {
                var m = new GameObject("shuffleMark");
                m.transform.SetParent(transform, false);
                Fx.Add(m, Fx.DashedRing, Tint, 1.6f, "effect", 50, "fx").gameObject.AddComponent<Spin>().DegreesPerSecond = 360;
                Fx.Add(m, Fx.Disc, Color.white.WithAlpha(0.7f), 0.35f, "effect", 51, "fx");
                marks.Add(m);
            }
            for (var i = 0; i < marks.Count; i++)
            {
                // Marker i follows player i in PlayerList order and is hidden for dead players.
                var show = i < players.Count && players[i].IsAlive;
                marks[i].SetActive(show);
                if (!show) continue;
                marks[i].transform.position = (Vector2)players[i].Position + new Vector2(0f, 1.8f);
            }
        }

        protected override void Expire()
        {
            World.Players(bodies);
            // One body per player: only list each player once.
            var distinct = new List<Thing>(4);
            for (var i = 0; i < bodies.Count; i++)
            {
                var dup = false;
                // Bodies are compared by PlayerId, so the first body listed for each player is the
                // one that gets moved.
                for (var d = 0; d < distinct.Count; d++) dup |= distinct[d].PlayerId == bodies[i].PlayerId;
                if (!dup) distinct.Add(bodies[i]);
            }
            // With fewer than two distinct players there is nothing to swap, but the countdown
            // still despawns.
            if (distinct.Count >= 2)
            {
                var n = distinct.Count;
                // Fisher-Yates over deterministic RNG so every client agrees.
                var perm = new int[n];
                for (var i = 0; i < n; i++) perm[i] = i;
                for (var i = n - 1; i > 0; i--)
                {
                    var j = Updater.RandomInt(0, i);
                    var tmp = perm[i]; perm[i] = perm[j]; perm[j] = tmp;
                }
                // All spots are captured before any teleport, so later teleports still read the
                // original positions. For example, with perm [2,0,1], body 0 goes to spot 2, body
                // 1 to spot 0 and body 2 to spot 1. The permutation can leave a player on their
                // own spot.
                var homes = new Vec2[n];
                for (var i = 0; i < n; i++) homes[i] = distinct[i].Position;
                for (var i = 0; i < n; i++)
                {
                    World.Teleport(distinct[i], homes[perm[i]]);
                    // The ring marks each original spot.
                    Puff.Ring(homes[i], Tint, 3f, 0.35f);
                }
                Stats.Hit("shuffle.done");
                Fx.Sound("teleport");
            }
            Despawn();
        }
    }
}
