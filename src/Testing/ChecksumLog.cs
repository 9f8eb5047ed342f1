/*
 * While open, writes one line per simulation tick holding the round, the tick, the game's checksum
 * and the entity count, separated by spaces. Open replaces any earlier writer, and a null path
 * only closes it. Close flushes and releases the file.
 */
using System.IO;
using System.Text;
using UnityEngine;
using BoplFixedMath;

namespace Mayhem.Testing
{
    /// <summary>
    /// Per-tick record of the deterministic simulation state.  Two runs that
    /// agree tick-for-tick have taken the same simulation decisions; the first
    /// tick where they diverge points at the non-deterministic feature.
    /// </summary>
    public static class ChecksumLog
    {
        static StreamWriter writer;

        public static void Open(string path)
        {
            Close();
            if (path == null)
                return;
            // The false argument overwrites an existing file rather than appending to it.
            writer = new StreamWriter(path, false, Encoding.ASCII);
        }

        public static void Close()
        {
            writer?.Flush();
            writer?.Dispose();
            writer = null;
        }

        internal static void AfterTick()
        {
            if (writer == null)
                return;
            int tick = (int)(Updater.SimTimeSinceLevelLoaded * 60);
            writer.Write(LocalMatch.Round);
            writer.Write(' ');
            writer.Write(tick);
            writer.Write(' ');
            writer.Write(Updater.ComputeChecksum());
            writer.Write(' ');
            writer.Write(Mayhem.Core.Entity.All.Count);
            writer.Write('\n');
            // Flushing every 120 ticks, two simulated seconds, limits how much buffered output is
            // lost if the game crashes.
            if (tick % 120 == 0)
                writer.Flush();
        }
    }
}
