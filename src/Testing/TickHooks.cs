/*
 * Wraps Updater.TickSimulation while the dev console exists. Before the tick either scenarios or
 * bots set inputs, never both; after the tick a checksum line is written, so each record reflects
 * that tick's inputs.
 */
using HarmonyLib;
using UnityEngine;

namespace Mayhem.Testing
{
    /// <summary>Runs the bots and records checksums around each real simulation tick.</summary>
    [HarmonyPatch(typeof(Updater), "TickSimulation")]
    internal static class TickHooks
    {
        static void Prefix()
        {
            if (DevConsole.Instance == null)
                return;
            if (Scenarios.Running)
                Scenarios.BeforeTick();
            else
                Bots.BeforeTick();
        }

        static void Postfix()
        {
            if (DevConsole.Instance != null)
                ChecksumLog.AfterTick();
        }
    }
}
