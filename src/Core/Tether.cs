/*
 * Tracks two kinds of rope end and a log of recent player positions. A TetherEnd is either a
 * thing, which Resolve finds again after a respawn, or a point pinned to a platform in the
 * platform's rotating frame; callers resolve it before reading Position or Velocity or nudging it.
 * PositionHistory keeps a ring of the last 240 positions for each player, written once per sim
 * tick by the TrackPositions patch.
 */
using BoplFixedMath;

namespace Mayhem.Core
{
    /// <summary>
    /// One end of a rope: either a thing such as a player, or a fixed point
    /// on a platform that follows the platform as it moves.
    /// </summary>
    public struct TetherEnd
    {
        public bool IsPlayer;
        public int PlayerId;
        public Thing Thing;

        public FixTransform Anchor;
        /// <summary>The point in the platform's local frame, so it follows the platform as it moves.</summary>
        public Vec2 AnchorOffset;

        public bool IsAnchor;

        public static TetherEnd ForThing(in Thing t) =>
            new TetherEnd { IsPlayer = t.Kind == Kind.Player, PlayerId = t.PlayerId, Thing = t };

        public static TetherEnd ForAnchor(FixTransform platform, Vec2 worldPoint)
        {
            Vec2 local = worldPoint - platform.position;
            // back is the platform's right vector with y negated, which undoes its rotation;
            // Position multiplies by right again. Example: a platform at (10, 0) turned 90° has
            // right (0, 1), so world point (10, 2) gives local (0, 2) and offset (2, 0), which
            // becomes (12, 0) once the platform turns back to 0°.
            Vec2 back = new Vec2(platform.right.x, -platform.right.y);
            return new TetherEnd { IsAnchor = true, Anchor = platform, AnchorOffset = Vec2.ComplexMul(local, back) };
        }

        /// <summary>
        /// Returns whether this end can be used this tick. For a player it may overwrite Thing, and
        /// since TetherEnd is a struct, it must be called on the stored field rather than a copy,
        /// or the new body is lost.
        /// </summary>
        public bool Resolve(Vec2 near)
        {
            if (IsAnchor)
                return Alive.Is(Anchor);
            if (IsPlayer)
            {
                Player player = PlayerHandler.Get().GetPlayer(PlayerId);
                if (player == null || !player.IsAlive)
                    return false;
                // Keep the held body while it is still live; otherwise look the
                // player up again, since a respawn brings a new body.
                if (Thing.Valid && Thing.Kind == Kind.Player && Thing.PBody != null &&
                    Thing.PBody.simulated && Thing.Ft.gameObject.activeInHierarchy)
                    return true;
                // Replaces Thing with the player's current body; returns false if none is found.
                return World.FindPlayer(PlayerId, near, out Thing);
            }
            return Thing.Valid;
        }

        public Vec2 Position => IsAnchor
            ? Anchor.position + Vec2.ComplexMul(AnchorOffset, Anchor.right)
            : Thing.Position;

        public bool Movable => !IsAnchor;

        public void Nudge(Vec2 dv)
        {
            if (!IsAnchor) World.Nudge(Thing, dv);
        }

        /// <summary>
        /// An anchor reports zero velocity even when its platform is moving.
        /// </summary>
        public Vec2 Velocity => IsAnchor ? Vec2.zero : World.GetVelocity(Thing);
    }

    /// <summary>
    /// Where every player has been, one entry per sim tick, for retroactive spells.
    /// Cleared on every level reset.
    /// </summary>
    public static class PositionHistory
    {
        public const int Capacity = 240;

        const int MaxPlayers = 8;
        /// <summary>
        /// One extra row, so that player ids 0 through MaxPlayers index the array directly.
        /// </summary>
        static readonly Vec2[,] positions = new Vec2[MaxPlayers + 1, Capacity];
        static readonly int[] counts = new int[MaxPlayers + 1];
        /// <summary>
        /// One write index is shared by all players, so a given slot holds the same tick for
        /// everyone.
        /// </summary>
        static int head;

        /// <summary>
        /// The subscription is made the first time the class is used.
        /// </summary>
        static PositionHistory()
        {
            Lifecycle.LevelReset += Clear;
        }

        public static void Clear()
        {
            for (int i = 0; i < counts.Length; i++)
                counts[i] = 0;
            head = 0;
        }

        internal static void Record()
        {
            // Advanced before writing, so head always points at the newest entry.
            head = (head + 1) % Capacity;
            var players = PlayerHandler.Get().PlayerList();
            for (int i = 0; i < players.Count; i++)
            {
                int id = players[i].Id;
                if (id < 0 || id > MaxPlayers)
                    continue;
                // A dead player's history is dropped, so nothing rewinds them
                // to where they were before they died.
                if (!players[i].IsAlive)
                {
                    counts[id] = 0;
                    continue;
                }
                positions[id, head] = players[i].Position;
                // The count stops at Capacity, after which each write overwrites the oldest entry.
                if (counts[id] < Capacity) counts[id]++;
            }
        }

        public static int Available(int playerId) =>
            playerId < 0 || playerId > MaxPlayers ? 0 : counts[playerId];

        /// <summary>
        /// ticksAgo in 0..Capacity-1, 0 being the last recorded tick.
        /// Falls back to the current position before any history exists, so
        /// callers need no special case at round start.
        /// </summary>
        public static Vec2 Get(int playerId, int ticksAgo)
        {
            int have = Available(playerId);
            if (have == 0)
            {
                Player p = PlayerHandler.Get().GetPlayer(playerId);
                return p != null ? p.Position : Vec2.zero;
            }
            ticksAgo = UnityEngine.Mathf.Clamp(ticksAgo, 0, have - 1);
            // Example: with head at 5 and ticksAgo 7, the index is (5 - 7 + 240) % 240 = 238. With
            // only 3 entries, a ticksAgo of 10 is clamped to 2, the oldest entry.
            int idx = (head - ticksAgo + Capacity) % Capacity;
            return positions[playerId, idx];
        }
    }
}
