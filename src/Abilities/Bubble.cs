/*
 * Bubble toggles. With no live bubble, a cast spawns a TrapBubble ahead of the caster and opens a
 * recast window. A cast while the bubble lives pops it. Popped lets a bubble report its own end so
 * the ability drops it and closes the window.
 */
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    [Ability("bubble", "Bubble", Cooldown = 8f, Offensive = false,
        Description = "Trap loose projectiles in a floating bubble; press again to pop it and fire everything outward.")]
    public sealed class Bubble : MayhemAbility
    {
        internal static readonly Param Distance = new Param("PlaceDistance", 4.5f, "How far in front of you the bubble forms.");
        internal static readonly Param RadiusP = new Param("Radius", 3.2f, "Bubble radius.");
        internal static readonly Param Duration = new Param("Duration", 5f, "Seconds before it pops on its own.");
        internal static readonly Param PopSpeed = new Param("PopSpeed", 34f, "Speed of objects released when it pops.");

        private TrapBubble live;

        protected override void Cast(in CastContext ctx)
        {
            // A second press pops the live bubble.
            if (live != null && !live.IsDestroyed)
            {
                live.Pop();
                live = null;
                EndRecastWindow();
                return;
            }
            // With PlaceDistance 4.5, scale 1 and aim (1, 0), the bubble forms 4.5 units to the
            // caster's right.
            var center = ctx.Position + ctx.Aim * Distance.V * ctx.Scale;
            live = Entity.Spawn<TrapBubble>(center, ctx.PlayerId, ctx.Color);
            live.Lifetime = Duration.V;
            live.Source = this;
            OpenRecastWindow();
            Fx.Sound("waterSplash");
        }

        internal void Popped(TrapBubble b)
        {
            // A report from any bubble other than the tracked one is ignored, so the current
            // bubble and its recast window stay intact.
            if (live != b) return;
            live = null;
            EndRecastWindow();
        }
    }
}
