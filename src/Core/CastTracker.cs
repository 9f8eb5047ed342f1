/*
 * Follows casts through two Harmony patches. A prefix on SlimeController.EnterAbility raises
 * AbilityActivated and stores, for each player number, where the cast ability's sprite sits in
 * AbilityRegistry.FullList. A postfix on Updater.TickSimulation records positions each tick. The
 * stored indices go back to -1 on every level reset.
 */
using System;

namespace Mayhem.Core
{
    /// <summary>
    /// Which ability each slime most recently cast, as an index into the full
    /// sprite list.
    /// </summary>
    public static class CastTracker
    {
        // Last cast index per player number, -1 when none; reset every level.
        static readonly int[] lastCast;

        static CastTracker()
        {
            // Sixteen entries cover player numbers 0 to 15; other numbers are ignored.
            lastCast = new int[16];
            Lifecycle.LevelReset += () =>
            {
                for (int i = 0; i < lastCast.Length; i++) lastCast[i] = -1;
            };
            // Also filled here, because the reset handler runs only at the next level reset.
            for (int i = 0; i < lastCast.Length; i++) lastCast[i] = -1;
        }

        public static int LastCastIndex(int playerId)
        {
            if (playerId < 0 || playerId >= lastCast.Length) return -1;
            return lastCast[playerId];
        }

        public static event Action<SlimeController, int> AbilityActivated;

        internal static void Record(SlimeController slime, int slot)
        {
            // Raised before any check, so listeners see every activation, including ones that are
            // not recorded.
            AbilityActivated?.Invoke(slime, slot);

            int pid = slime.playerNumber;
            if (pid < 0 || pid >= lastCast.Length) return;
            if (slime.AbilityReadyIndicators == null || slot >= slime.AbilityReadyIndicators.Length) return;

            var indicator = slime.AbilityReadyIndicators[slot];
            var list = AbilityRegistry.FullList;
            if (indicator == null || list == null) return;

            // Matched by the slot indicator's primary sprite; a sprite missing from the list
            // leaves the previous index in place.
            int index = list.IndexOf(indicator.GetPrimarySprite());
            if (index >= 0) lastCast[pid] = index;
        }

        /// <summary>
        /// Where the ability in a button slot currently lives in the full sprite list.
        /// -1 when the slot, its indicator or the list is missing, or the sprite is not in the list.
        /// </summary>
        public static int SlotIndex(SlimeController slime, int slot)
        {
            if (!Alive.Is(slime) || slime.AbilityReadyIndicators == null
                || slot < 0 || slot >= slime.AbilityReadyIndicators.Length) return -1;
            var indicator = slime.AbilityReadyIndicators[slot];
            var list = AbilityRegistry.FullList;
            return indicator != null && list != null ? list.IndexOf(indicator.GetPrimarySprite()) : -1;
        }
    }

    /// <summary>Records every ability activation that goes through EnterAbility.</summary>
    [HarmonyLib.HarmonyPatch(typeof(SlimeController), "EnterAbility")]
    static class TrackEnterAbility
    {
        /// <summary>
        /// Runs as a prefix, so the cast is recorded before the game's EnterAbility; abilityIndex
        /// is passed as the button slot.
        /// </summary>
        static void Prefix(SlimeController __instance, int abilityIndex)
            => CastTracker.Record(__instance, abilityIndex);
    }

    /// <summary>Records player positions after each simulation tick.</summary>
    [HarmonyLib.HarmonyPatch(typeof(Updater), "TickSimulation")]
    static class TrackPositions
    {
        static void Postfix() => PositionHistory.Record();
    }
}
