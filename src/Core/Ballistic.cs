/*
 * Moves a falling Entity with gravity each tick and sticks it to what it lands on. While flying,
 * Fly adds gravity, casts a ray along this tick's step and, on a hit, places the body one radius
 * off the surface. On a sticky platform it stores its offset in the platform's own frame, and on
 * each later tick it is placed back at that rotated offset, so it turns and moves with the
 * platform. A destroyed or inactive platform, or a speed above 2, sets it falling again.
 */
using BoplFixedMath;
using UnityEngine;

namespace Mayhem.Core
{
    /// <summary>
    /// A gravity-driven thing that lands on the ground and stays where it came
    /// to rest, moving with any sticky platform beneath it.
    /// </summary>
    public abstract class Ballistic : Entity
    {
        /// <summary>
        /// Downward acceleration in units per second squared, applied while not landed.
        /// </summary>
        public Fix Gravity = 45;
        public bool Landed { get; private set; }
        public override bool Movable => true;

        protected StickyRoundedRectangle Ground { get; private set; }
        protected Vec2 GroundNormal { get; private set; } = Vec2.up;
        /// <summary>
        /// Stored in the platform's local frame, which is unrotated, and only meaningful while
        /// Ground is set.
        /// </summary>
        private Vec2 localPos; // relative to Ground, in its local frame

        /// <summary>
        /// Unlanded: applies gravity and sweeps for ground. Landed: rides
        /// <see cref="Ground"/>, re-anchoring every tick so it never lags a
        /// moving platform. Returns true on the tick it lands.
        /// </summary>
        protected bool Fly(Fix dt)
        {
            // Landing on a surface that is not sticky still sets Landed with no Ground. The check
            // below then clears it on the next tick, so the body falls again.
            if (Landed)
            {
                // The platform is gone or something knocked it loose: it falls again.
                if (Ground == null || Ground.IsDestroyed || !Ground.gameObject.activeInHierarchy
                    || Vec2.SqrMagnitude(Velocity) > 4) { Landed = false; Ground = null; }
                else
                {
                    var pf = Ground.GetComponent<FixTransform>();
                    // pf.right acts as a unit complex rotation. With the platform turned 90°,
                    // right = (0,1), so a local offset of (2,0) becomes (0,2).
                    Position = pf.position + Vec2.ComplexMul(localPos, pf.right);
                    Velocity = Vec2.zero;
                    return false;
                }
            }

            Velocity += Vec2.down * Gravity * dt;
            var step = Velocity * dt;
            Fix dist = Vec2.Magnitude(step);
            // The ray reaches one radius past the step, so the body's edge touches the ground
            // rather than its centre. A zero-length step skips the cast.
            if (dist > Fix.Zero && World.RayToGround(Position, step / dist, dist + Radius, out var hit))
            {
                // A sticky platform carries the body; anything else just stops it.
                var platform = hit.pp.fixTrans != null
                    ? hit.pp.fixTrans.GetComponent<StickyRoundedRectangle>()
                    : null;
                // Surfaces that are not sticky count as flat ground with an upward normal.
                var normal = platform != null ? Vec2.NormalizedSafe(platform.currentNormal(hit.nearPos)) : Vec2.up;
                Position = hit.nearPos + normal * Radius;
                if (platform != null)
                {
                    Ground = platform;
                    GroundNormal = normal;
                    var pf = platform.GetComponent<FixTransform>();
                    // Multiplying by the conjugate of right undoes the rotation. In the 90°
                    // example, (0,2) × (0,−1) = (2,0).
                    localPos = Vec2.ComplexMul(Position - pf.position, new Vec2(pf.right.x, -pf.right.y));
                }
                Velocity = Vec2.zero;
                Landed = true;
                return true;
            }
            Position += step;
            return false;
        }

        /// <summary>Stop riding: fly again from wherever it currently is.</summary>
        protected void Unland() { Landed = false; Ground = null; }
    }
}
