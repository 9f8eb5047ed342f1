/*
 * Raises the per-round reset: the entity list is cleared first, then each subscriber runs inside
 * its own try, so a failing handler is logged and the remaining handlers still run.
 */
using System;

namespace Mayhem.Core
{
    /// <summary>
    /// Per-round cleanup. Objects and state that would otherwise carry over into
    /// the next round subscribe to LevelReset.
    /// </summary>
    public static class Lifecycle
    {
        public static event Action LevelReset;

        internal static void RaiseLevelReset()
        {
            Entity.ResetForNewLevel();
            if (LevelReset == null) return;
            foreach (var h in LevelReset.GetInvocationList())
            {
                try { ((Action)h)(); }
                catch (Exception e) { Plugin.Log.LogError($"Level reset handler failed: {e}"); }
            }
        }
    }
}
