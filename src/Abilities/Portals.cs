/*
 * Places a linked pair of teleport rings over two presses. Portals.Cast spawns an unlinked
 * entrance that lives only for the placement window and opens a recast window. A second cast
 * inside that window spawns the exit, joins the two with Portal.Link and closes the window. A
 * linked Portal moves each newly entering thing to the same offset around its partner and marks it
 * as already inside there, so it is not sent straight back. When a linked ring expires or finds
 * its partner destroyed, it takes the pair down, and an entrance that expires unlinked clears its
 * Portals source so the next cast starts fresh.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// Cast twice. The first cast drops an entrance; selecting the
    /// ability again within the window puts the exit exactly where you stand.
    /// Missing the window just means the entrance expires on its own.
    /// </summary>
    [Ability("portals", "Portals", Cooldown = 8f, Offensive = false, Description = "Two presses place a linked pair of rings. Anything entering one exits the other with its momentum.")]
    public sealed class Portals : MayhemAbility
    {
        internal static readonly Param PlaceWindow = new Param("SecondPressWindow", 6f, "Seconds you have to place the exit before the entrance closes.");
        internal static readonly Param Duration = new Param("Duration", 7f, "Seconds the linked pair stays open.");
        internal static readonly Param RadiusP = new Param("Radius", 1.3f, "Ring radius.");

        /// <summary>
        /// The entrance waiting for its exit, or null when none is waiting. It is cleared when the
        /// pair links or when EntranceExpired reports this same ring.
        /// </summary>
        private Portal pending;

        protected override void Cast(in CastContext ctx)
        {
            var spot = ctx.Position;
            // Start a new pair when no entrance is waiting, or when the remembered one is already
            // gone or already linked.
            if (pending == null || pending.IsDestroyed || pending.Linked)
            {
                Entity.Cap<Portal>(ctx.PlayerId, 0);
                pending = Entity.Spawn<Portal>(spot, ctx.PlayerId, ctx.Color);
                // Only the placement window for now. Link replaces this with the full pair
                // duration.
                pending.Lifetime = PlaceWindow.V;
                pending.Source = this;
                OpenRecastWindow();
                Fx.Sound("swapIndicator");
            }
            else
            {
                var exit = Entity.Spawn<Portal>(spot, ctx.PlayerId, ctx.Color.Lighten(0.45f));
                pending.Link(exit);
                pending = null;
                EndRecastWindow();
                Fx.Sound("teleport");
            }
        }

        /// <summary>The entrance ran out before the exit was placed.</summary>
        internal void EntranceExpired(Portal p)
        {
            // An older entrance that is no longer the pending one must not close the current
            // recast window.
            if (pending != p) return;
            pending = null;
            EndRecastWindow();
        }
    }

    /// <summary>
    /// A ring that anything crossing teleports to its partner, carrying its momentum.
    /// Everything seen inside is remembered until it leaves, so anything that arrives
    /// inside a linked portal gets moved once instead of being bounced straight back.
    /// </summary>
    public sealed class Portal : Entity
    {
        public Portal Partner;
        public Portals Source;
        public override Fix Radius => Portals.RadiusP.V;
        public override bool Interactable => false;

        /// <summary>
        /// Keys of things seen inside on the previous tick. insideNext collects the current tick's
        /// keys and is copied over at the end of Tick.
        /// </summary>
        private readonly List<int> inside = new List<int>(16);
        private readonly List<int> insideNext = new List<int>(16);

        public bool Linked => Partner != null;

        protected override void OnSpawned()
        {
            var d = (float)Portals.RadiusP.V * 2f;
            Fx.Add(gameObject, Fx.SoftDisc, Tint.WithAlpha(0.35f), d * 1.1f, "Default", -3, "fx");
            var ring = Fx.Add(gameObject, Fx.RingOf(0.12f), Tint, d, "effect", 4, "fx");
            ring.gameObject.AddComponent<Spin>().DegreesPerSecond = 200;
            var inner = Fx.Add(gameObject, Fx.DashedRing, Color.white, d * 0.7f, "effect", 5, "fx");
            inner.gameObject.AddComponent<Spin>().DegreesPerSecond = -320;
            Puff.Ring(Position, Tint, d * 1.6f, 0.35f);
        }

        private static readonly List<Thing> things = new List<Thing>(32);

        public void Link(Portal exit)
        {
            Partner = exit;
            exit.Partner = this;
            exit.Source = Source;
            // The exit's Lifetime is just Duration, and the entrance's Lifetime gets its Age
            // added. For example, an entrance placed 2 s ago gets 2 + 7 = 9, and the exit gets 7.
            Lifetime = Age + Portals.Duration.V;
            exit.Lifetime = Portals.Duration.V;
        }

        protected override void Tick(Fix dt)
        {
            // An unlinked entrance neither teleports nor tracks anything.
            if (!Linked) return; // standing at the entrance waiting for the exit
            // A ring whose partner has been destroyed cannot send anything anywhere, so it removes
            // itself.
            if (Partner.IsDestroyed)
            {
                Despawn();
                return;
            }
            insideNext.Clear();
            // Immovable mod entities and other portals stay where they are.
            World.Query(Position, Radius, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.Affector | Kind.ModEntity, things);
            for (var i = 0; i < things.Count; i++)
            {
                var t = things[i];
                if (t.Kind == Kind.ModEntity && (!t.Mod.Movable || t.Mod is Portal)) continue;
                insideNext.Add(t.Key);
                // Already inside last tick, or marked by the partner on arrival: it is moved only
                // once per entry.
                if (inside.Contains(t.Key)) continue;

                var offset = t.Position - Position;
                // The offset from this ring's centre is kept, so something entering near the left
                // edge arrives near the partner's left edge.
                World.Teleport(t, Partner.Position + offset);
                // Without this, the partner's next tick would see the arrival as new and send it
                // straight back.
                Partner.MarkInside(t.Key);
                Stats.Hit("portals.teleport.", t.Kind);
                Puff.Ring(Position, Tint, 2.6f, 0.25f);
                Puff.Ring(Partner.Position, Partner.Tint, 2.6f, 0.25f);
                if (t.Kind == Kind.Player) Fx.Sound("teleport2");
            }
            // Anything not seen this tick drops out of the list, so leaving and entering again
            // teleports it again.
            inside.Clear();
            inside.AddRange(insideNext);
        }

        internal void MarkInside(int key)
        {
            if (!inside.Contains(key)) inside.Add(key);
        }

        protected override void Expire()
        {
            // Only an entrance that never got its exit tells the ability, which frees the next
            // cast to start a fresh pair.
            if (!Linked && Source != null) Source.EntranceExpired(this);
            Puff.Burst(Position, Tint.WithAlpha(0.6f), 2f, 0.2f);
            Despawn();
            // A linked ring takes its partner down with it.
            if (Linked && !Partner.IsDestroyed) Partner.Despawn();
        }
    }
}
