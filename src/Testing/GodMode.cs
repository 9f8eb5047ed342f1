/*
 * Harmony prefix on PlayerCollision.killPlayer. When dev tools are active, god mode is on and an
 * offline local match is running, it skips the original method and reports false; in every other
 * case the original runs.
 */
using HarmonyLib;
using UnityEngine;

namespace Mayhem.Testing
{
    /// <summary>
    /// Keeps the player alive regardless of ability self-damage / SelfDestruct,
    /// so that arbitrary ability loadouts survive long enough to exercise their
    /// full behaviour.  Only in dev mode and only for local matches.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class GodMode
    {
        /// <summary>
        /// Returning false skips the original method, and __result becomes its return value.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (DevConsole.Instance == null || !LocalMatch.GodMode || !LocalMatch.Running || GameLobby.isOnlineGame)
                return true;
            __result = false;
            return false;
        }
    }
}
