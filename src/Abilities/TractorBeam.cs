/*
 * The beam a Tractor cast leaves on a platform. Lock records the platform's AnimateVelocity and the
 * hit spot. For PullTime seconds each tick moves the platform's home position toward the caster at
 * PullSpeed, stopping 3 units short; the platform then stays put for the rest of the beam's life.
 * When the beam goes, the home is moved back by all it was moved, so the platform drifts home.
 */
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    /// <summary>
    /// Reels a platform toward its caster, holds it, and lets it drift home when it ends.
    /// </summary>
    public sealed class TractorBeam : Entity
    {
        /// <summary>The platform mover this beam pulls; null until Lock.</summary>
        public AnimateVelocity Grabbed { get; private set; }
        /// <summary>The hit spot relative to the platform's position.</summary>
        private Vec2 offset;
        /// <summary>Everything this beam has added to the home position.</summary>
        private Vec2 moved;
        private LineRenderer line;

        public void Lock(AnimateVelocity platform, Vec2 hitOffset)
        {
            Grabbed = platform;
            offset = hitOffset;
        }

        protected override void OnSpawned()
        {
            line = Fx.Line(gameObject, Tint.WithAlpha(0.6f), 0.12f, layer: "effect", order: 9);
        }

        private void LateUpdate()
        {
            var owner = Owner;
            if (line == null || owner == null) return;
            line.SetPosition(0, (Vector2)owner.Position);
            line.SetPosition(1, transform.position);
        }

        protected override void Tick(Fix dt)
        {
            var owner = Owner;
            if (Grabbed == null || owner == null || !owner.IsAlive) { Despawn(); return; }
            // The beam rides on the spot it hit.
            Position = Grabbed.GetComponent<FixTransform>().position + offset;
            if (Age > Tractor.PullTime.V) return;
            Vec2 to = owner.Position - Position;
            Fix dist = Vec2.Magnitude(to);
            if (dist <= 3) return;
            Vec2 step = to / dist * Fix.Min(Tractor.Speed.V * dt, dist - 3);
            Grabbed.HomePosition += step;
            moved += step;
            Stats.Hit("tractor.pullTick");
        }

        protected override void OnDespawn()
        {
            // Only this beam's own shift is taken back, so other moves of the home stay.
            if (Grabbed != null) Grabbed.HomePosition -= moved;
        }
    }
}
