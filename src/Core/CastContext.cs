/*
 * The caster's state at the moment of a cast, filled by MayhemAbility.HandleCast and passed by
 * reference to each ability's Cast. Aim and Up are unit vectors; Color is the slime's side colour.
 */
using BoplFixedMath;
using UnityEngine;

namespace Mayhem.Core
{
    /// <summary>One cast: who cast it, from which slot, where and which way.</summary>
    public struct CastContext
    {
        public int PlayerId;
        public Player Player;
        public SlimeController Slime;
        /// <summary>Button slot pressed, 0-2.</summary>
        public int Slot;
        public Vec2 Position;
        public Vec2 Aim;
        public bool FacingRight;
        public bool Grounded;
        public Vec2 Up;
        /// <summary>External plus self-imposed velocity.</summary>
        public Vec2 Velocity;
        public Fix Scale;
        public Material Material;
        public Color Color;
    }
}
