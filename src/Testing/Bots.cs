/*
 * Before each simulation tick, works out a scripted input for every non-human player and forces it
 * into that player's input profile. Each choice comes from an FNV-1a style hash of the match seed,
 * the player id, a bucket of ticks and a per-decision salt, followed by a final mixing step. The
 * same seed therefore gives the same inputs on every run. Bots steer toward the nearest living
 * rival with hashed jitter, and each button fires on its own window size.
 */
using System.Collections.Generic;
using UnityEngine;
using BoplFixedMath;

namespace Mayhem.Testing
{
    /// <summary>
    /// Scripted opponents.  Bots drive their players by forcing the input
    /// profile.  Every bot's behaviour is a pure function of (session seed,
    /// player id, tick), so simulation checksums stay comparable across runs.
    /// One player can be left to a human for interactive runs.
    /// </summary>
    public static class Bots
    {
        public static bool Active;
        public static int HumanPlayer; // id, 0 = none

        internal static void BeforeTick()
        {
            // Online games and replays keep their real input.
            if (!Active || GameLobby.isOnlineGame || GameLobby.isPlayingAReplay)
                return;
            var all = PlayerHandler.Get().PlayerList();
            // Tick at 60 per simulated second, so 2.5 s gives tick 150.
            int tick = (int)(Updater.SimTimeSinceLevelLoaded * 60);
            for (int i = 0; i < all.Count; i++)
            {
                var p = all[i];
                if (p.Id == HumanPlayer)
                    continue;
                Drive(p, all, tick);
            }
        }

        static uint Hash(uint a, uint b, uint c, uint d)
        {
            uint h = 2166136261u;
            h = (h ^ a) * 16777619u;
            h = (h ^ b) * 16777619u;
            h = (h ^ c) * 16777619u;
            h = (h ^ d) * 16777619u;
            h = (h ^ (h >> 13)) * 0x5bd1e995u;
            return h ^ (h >> 15);
        }

        static void Drive(Player p, List<Player> all, int tick)
        {
            uint seed = LocalMatch.Seed;
            uint id = (uint)p.Id;
            // Decisions keyed on epoch change every 24 ticks; ticks 0 to 23 share epoch 0.
            uint epoch = (uint)(tick / 24);
            uint r1 = Hash(seed, id, epoch, 1);

            // Nearest living rival.
            Vec2 toRival = Vec2.right;
            // Any living rival beats the starting value. If no rival is alive, the bot keeps
            // heading right.
            Fix best = Fix.MaxValue;
            for (int i = 0; i < all.Count; i++)
            {
                if (all[i] == p || !all[i].IsAlive)
                    continue;
                Fix d = Vec2.SqrMagnitude(all[i].Position - p.Position);
                if (d < best)
                {
                    best = d;
                    toRival = Vec2.NormalizedSafe(all[i].Position - p.Position);
                }
            }

            byte angle = Player.InputProfile.JoyStickAngleByteFromVector(toRival);
            // Re-jitter regularly so they orbit and eventually contest pickups.
            int jitter = (int)(Hash(seed, id, (uint)(tick / 8), 2) % 21) - 10;
            // Shifts the angle by a jitter of -10 to 10 and wraps it within 1..255; 250 plus 10
            // becomes 5, and 1 minus 10 becomes 246.
            angle = (byte)(1 + ((angle - 1 + jitter + 255) % 255));

            // Pattern 0 or 1 presses one button for the whole epoch, pattern 3 picks by which side
            // the rival is on, and patterns 2 and 4 press neither.
            int pattern = (int)(r1 % 5);
            bool left = pattern == 0 || (pattern == 3 && toRival.x < Fix.Zero);
            bool right = pattern == 1 || (pattern == 3 && toRival.x >= Fix.Zero);
            bool jump = Hash(seed, id, (uint)(tick / 6), 3) % 9 == 0;
            bool down = Hash(seed, id, epoch, 4) % 11 == 0;
            bool up = !down && Hash(seed, id, epoch, 5) % 4 == 0;
            bool[] slots = new bool[3];
            for (int s = 0; s < 3; s++)
            {
                // Fire in an uneven rhythm per slot.
                uint t = (uint)(tick / (9 + s * 4));
                // Slots 0, 1 and 2 re-roll every 9, 13 and 17 ticks and fire in about one window
                // in seven.
                slots[s] = Hash(seed, id, t, (uint)(10 + s)) % 7 == 0;
            }

            p.ForceSetInputProfile(
                false, false, jump,
                slots[0], slots[1], slots[2],
                angle,
                up, left, down, right);
        }
    }
}
