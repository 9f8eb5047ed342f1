/*
 * Casting picks a random ability icon as bait and lobs a GiftBox forward and upward from the
 * caster. The box flies under Ballistic physics and each tick checks its radius. A projectile or
 * boulder pops it. A player from another team is launched upward at the Launch speed with a random
 * sideways kick, and the box disappears. Bob and the glow pulse are only visual.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// Drop a fake ability pickup. The first rival who touches it gets it and is flung high.
    [Ability("gift", "Gift", Cooldown = 7f, Offensive = true,
        Description = "Drop a fake ability pickup. The rival who grabs it gets launched sky-high.")]
    public sealed class Gift : MayhemAbility
    {
        internal static readonly Param Launch = new Param("LaunchSpeed", 52f, "Upward launch speed of the trap.");
        internal static readonly Param Duration = new Param("Duration", 20f, "Seconds the gift waits.");

        protected override void Cast(in CastContext ctx)
        {
            Entity.Cap<GiftBox>(ctx.PlayerId);

            // The bait is a random ability icon, never the Gift itself.
            var list = AbilityRegistry.FullList;
            Sprite bait = null;
            // Entries 0 and 1 are never chosen as bait. With two or fewer sprites no icon is added
            // and the box is only a glow.
            if (list != null && list.sprites.Count > 2)
            {
                int idx = Updater.RandomInt(2, list.sprites.Count);
                // If the roll lands on the Gift's own entry, index 2 is used instead.
                if (list.sprites[idx].associatedGameObject != null &&
                    list.sprites[idx].associatedGameObject.GetComponent<Gift>() != null)
                    idx = 2;
                bait = list.sprites[idx].sprite;
            }

            var box = Entity.Spawn<GiftBox>(ctx.Position + ctx.Up * (Fix)0.5, ctx.PlayerId, ctx.Color);
            box.SetBait(bait);
            // A lob of 8 along the aim plus 10 upward; an aim of (1,0) gives a velocity of (8,10).
            box.Velocity = ctx.Aim * 8 + Vec2.up * 10;
            box.Lifetime = Duration.V;
            Fx.Sound("throwSmallItem");
        }
    }

    /// A glowing loot box. Touched by a rival: spring, box vanishes. Hit by a projectile or boulder: it pops.
    public sealed class GiftBox : Ballistic
    {
        private static readonly List<Thing> things = new List<Thing>(16);
        public override Fix Radius => (Fix)0.9;

        private SpriteRenderer icon;

        public void SetBait(Sprite s)
        {
            var glow = Fx.Add(gameObject, Fx.SoftDisc, new Color(1f, 1f, 1f, 0.55f), 2.2f, layer: "effect", order: 3, name: "fx");
            Fx.Add(glow.gameObject, Fx.RingOf(0.05f), new Color(1f, 1f, 1f, 0.9f), 0.85f, layer: "effect", order: 4, name: "fx");
            if (s != null)
            {
                icon = Fx.Add(gameObject, s, Color.white, 0.55f, layer: "effect", order: 5, name: "bait");
                icon.gameObject.AddComponent<Bob>();
            }
            glow.gameObject.AddComponent<Pulse>().Amount = 0.05f;
        }

        protected override void Tick(Fix dt)
        {
            Fly(dt);
            World.Query(Position, Radius, Kind.Player | Kind.Projectile | Kind.Boulder, things);
            for (int i = 0; i < things.Count; i++)
            {
                var t = things[i];
                // Query order decides the outcome. The first non-player found pops the box and
                // ends the tick, even if a rival is also in range. Players on the owner's team are
                // passed over.
                if (t.Kind != Kind.Player) { Puff.Burst(Position, Color.white, 2f, 0.2f); Fx.Sound("smallError"); Despawn(); return; }
                if (!World.SameTeam(t.PlayerId, OwnerId)) { Spring(t); return; }
            }
        }

        private void Spring(Thing victim)
        {
            // The sideways part comes from RandomInt(-10, 11) and the upward part is the Launch
            // parameter. SetVelocity replaces the victim's motion, so a roll of -3 with the
            // default 52 sends them off at (-3, 52) whatever they were doing.
            Vec2 side = new Vec2((Fix)Updater.RandomInt(-10, 11), Fix.Zero);
            World.SetVelocity(victim, Vec2.up * Gift.Launch.V + side);
            Stats.Hit("gift.spring");
            Fx.Sound("meteor_jump");
            Puff.Ring(Position, Tint, 4f, 0.3f);
            Puff.At(Position, Fx.Star, Fx.Lighten(Tint, 0.3f), 1f, 3.2f, 0.35f);
            Despawn();
        }
    }

    internal sealed class Bob : MonoBehaviour
    {
        private Vector3 basePos;
        private void Start() => basePos = transform.localPosition;
        private void Update()
        {
            // The bob is measured from the stored start position, so the icon sways up to 0.08
            // either way and never drifts.
            transform.localPosition = basePos + new Vector3(0, Mathf.Sin(Time.time * 3f) * 0.08f, 0);
        }
    }
}
