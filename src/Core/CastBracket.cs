/*
 * Wraps SlimeController.EnterAbility between Cooldowns.BeginCast and EndCast, so refills requested
 * during the cast wait until it ends.
 */
using HarmonyLib;
using BoplFixedMath;

namespace Mayhem.Core
{
    /// <summary>
    /// Bracket the vanilla ability cast, so a refill requested during it is
    /// applied when the cast ends.
    /// </summary>
    [HarmonyPatch(typeof(SlimeController), "EnterAbility")]
    internal static class CastBracket
    {
        private static void Prefix()  => Cooldowns.BeginCast();
        // Finalizer, not a postfix: if anything in the cast throws, the flag
        // must still come down or a later refill would be held forever.
        private static void Finalizer() => Cooldowns.EndCast();
    }
}
