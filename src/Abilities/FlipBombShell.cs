/*
 * Throws a spinning vial that opens a FlipZone at its position when it lands, when it touches a
 * player, or when its lifetime ends. Each tick the zone queries players, projectiles, boulders and
 * mod entities within its radius and pushes them upward by twice the gravity acting on them, so
 * airborne players and loose objects fall up. Both classes reuse a static scratch list for their
 * queries. RiseLoop only animates the zone's chevron sprites.
 */
using System.Collections.Generic;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// A thrown vial that opens a flip zone where it lands or when it touches a player.
    public sealed class FlipBombShell : Ballistic
    {
        /// <summary>
        /// Scratch buffer shared by every shell and refilled by each World.Query call, so its
        /// contents hold only until the next query.
        /// </summary>
        private static readonly List<Thing> things = new List<Thing>(8);
        public override Fix Radius => (Fix)0.45;

        protected override void OnSpawned()
        {
            var vial = Fx.Add(gameObject, Fx.Disc, new Color(0.55f, 0.35f, 0.9f), 0.9f, layer: "effect", order: 12, name: "fx");
            var arrow = Fx.Add(vial.gameObject, Fx.Chevron, Color.white, 0.8f, layer: "effect", order: 13, name: "fx");
            arrow.transform.localRotation = Quaternion.Euler(0, 0, 90f); // up
            vial.gameObject.AddComponent<Spin>().DegreesPerSecond = 300f;
        }
        protected override void Tick(Fix dt)
        {
            bool land = Fly(dt);
            if (!land)
            {
                World.Query(Position, Radius, Kind.Player, things);
                // Touching any rival opens the zone at once; the thrower's own body counts only
                // after 0.4 seconds, so the shell does not go off as it leaves their hand.
                for (int i = 0; i < things.Count; i++)
                    if (things[i].PlayerId != OwnerId || Age > (Fix)0.4) { land = true; break; }
            }
            if (land) Open();
        }
        /// <summary>
        /// Running out of lifetime mid-air still opens the zone.
        /// </summary>
        protected override void Expire() => Open();
        private void Open()
        {
            // The zone takes the shell's owner and tint, and the shell removes itself straight
            // after.
            var z = Entity.Spawn<FlipZone>(Position, OwnerId, Tint);
            z.Lifetime = FlipBomb.Duration.V;
            Fx.Sound("grow");
            Despawn();
        }
    }

    /// A zone that reverses gravity for airborne players and for loose objects inside it.
    public sealed class FlipZone : Entity
    {
        private static readonly List<Thing> things = new List<Thing>(64);
        public override Fix Radius => FlipBomb.RadiusP.V;

        protected override void OnSpawned()
        {
            float diameter = (float)FlipBomb.RadiusP.V * 2f;
            Fx.Add(gameObject, Fx.SoftDisc, new Color(0.55f, 0.35f, 0.9f, 0.22f), diameter, layer: "Default", order: -5, name: "fx");
            var ring = Fx.Add(gameObject, Fx.DashedRing, new Color(0.7f, 0.5f, 1f, 0.6f), diameter, layer: "Default", order: -4, name: "fx");
            ring.gameObject.AddComponent<Spin>().DegreesPerSecond = 20f;

            // Upward chevrons, gently rising and looping.
            for (int i = 0; i < 4; i++)
            {
                var c = Fx.Add(gameObject, Fx.Chevron, new Color(1f, 1f, 1f, 0.5f), 0.9f, layer: "Default", order: -3, name: "up");
                c.transform.localRotation = Quaternion.Euler(0, 0, 90f); // points up
                // The offsets i - 1.5 give -1.5, -0.5, 0.5 and 1.5 times 0.18 of the diameter, so
                // the four chevrons are spread evenly about the centre.
                c.transform.localPosition = new Vector3((i - 1.5f) * diameter * 0.18f, 0, 0);
                c.gameObject.AddComponent<RiseLoop>().Height = diameter * 0.35f;
            }
            Puff.Ring(Position, new Color(0.7f, 0.5f, 1f), diameter, 0.4f);
        }

        protected override void Tick(Fix dt)
        {
            World.Query(Position, Radius, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.ModEntity, things);
            for (int i = 0; i < things.Count; i++)
            {
                var t = things[i];
                switch (t.Kind)
                {
                    case Kind.Player:
                        // Only airborne players are lifted.
                        if (t.PPhys == null || t.PPhys.IsGrounded()) break;

                        // Twice the gravity currently acting on the player, halved on space levels.
                        Fix pull = t.PPhys.gravity_accel * t.PPhys.gravity_modifier;
                        // Adding twice the pull each tick outweighs the player's own downward
                        // pull. For example, a pull of 20 becomes 10 on a space level, and then 20
                        // is added upward.
                        if (Constants.isSpaceLevel) pull *= (Fix)0.5;
                        t.PBody.selfImposedVelocity += Vec2.up * pull * 2;
                        Stats.Hit("flipbomb.playerTick");
                        break;

                    // FlipBombShell instances are skipped, so shells still in flight are not
                    // lifted by an existing zone.
                    case Kind.ModEntity:
                        // Movable mod projectiles are lifted too, except flip bombs themselves.
                        if (t.Mod is Ballistic b && b.Movable && !(t.Mod is FlipBombShell))
                            World.Nudge(t, Vec2.up * b.Gravity * 2 * dt);
                        break;

                    default:
                        // Projectiles and boulders get twice their own gravity upward.
                        if (t.Body != null)
                        {
                            // The lift scales with the body's gravityScale, so a body at scale 0
                            // gets none. With g = 30, each tick adds 60 * dt upward, which leaves
                            // a net 30 upward after the body's own gravity.
                            Fix g = Fix.Abs(DetPhysics.Get().gravityAccel) * t.Body.gravityScale;
                            World.Nudge(t, Vec2.up * g * 2 * dt);
                            Stats.Hit("flipbomb.projectileTick");
                        }
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Moves a sprite from -Height to +Height along local y, then snaps back to the bottom; each
    /// cycle takes 1.25 seconds.
    /// </summary>
    internal sealed class RiseLoop : MonoBehaviour
    {
        public float Height = 3f;
        private float phase;
        /// <summary>
        /// The phase comes from the sprite's x offset, so chevrons at different positions rise out
        /// of step.
        /// </summary>
        private void Start() => phase = transform.localPosition.x * 0.37f;
        private void Update()
        {
            float p = (Time.time * 0.8f + phase) % 1f; // 0 low -> 1 high
            var l = transform.localPosition;
            transform.localPosition = new Vector3(l.x, (p - 0.5f) * 2f * Height, 0);
        }
    }
}
