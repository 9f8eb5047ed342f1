/*
 * While an offline dev-tools local match is running, replaces the seed passed to Updater.InitSeed
 * with LocalMatch.Seed, so runs started with the same seed begin from the same simulation seed.
 */
using HarmonyLib;

namespace Mayhem.Testing
{
    /// <summary>
    /// Pins the simulation seed for local matches run by the dev tools
    /// (online games keep the value from the lobby).
    /// </summary>
    [HarmonyPatch(typeof(Updater), "InitSeed")]
    internal static class FixedSeed
    {
        static void Prefix(ref uint seed)
        {
            if (DevConsole.Instance != null && LocalMatch.Running && !GameLobby.isOnlineGame)
                seed = LocalMatch.Seed;
        }
    }
}
