/*
 * Makes a failed cast cost only a short delay instead of a full cooldown. A refill is applied at
 * once, unless it arrives between BeginCast and EndCast. In that case it is held and applied in
 * EndCast, after the game's cast has finished writing the timer. Only the last refill requested
 * during a cast is held. Restart and SlotOf work directly on the slime's slot lists.
 */
using BoplFixedMath;

namespace Mayhem.Core
{
    /// <summary>
    /// Cast-failure refunds.
    ///
    /// Vanilla grants a cast by EnterAbility on the player's slot and refills
    /// that slot. A spell that decides NOT to cast - nothing in range, no
    /// anchor, blocked - must give the charge back, otherwise a miss costs a
    /// full cooldown and the slot looks stuck until the timer lapses.
    /// </summary>
    public static class Cooldowns
    {
        /// <summary>
        /// The refund: a real cast still costs the full cooldown; a failed
        /// cast costs this. Small, not zero.
        /// </summary>
        public static readonly Fix FailedCastDelay = (Fix)0.4;

        // A refill requested while a vanilla cast is in flight is held here
        // and applied when the cast ends, so it is not overwritten by the cast.
        private static SlimeController pendingSlime;
        /// <summary>
        /// -1 means no slot; EndCast sets it back to this.
        /// </summary>
        private static int pendingSlot = -1;
        private static Fix pendingDelay;
        private static bool inCast;

        /// <summary>True while inside a vanilla ability cast and a refill is held.</summary>
        internal static bool InCastForDebug => inCast;

        internal static void BeginCast() => inCast = true;
        /// <summary>
        /// Returns -1 for a dead slime, a null ability or one that is in no slot.
        /// </summary>
        public static int SlotOf(SlimeController slime, AbilityMonoBehaviour ability)
        {
            if (!Alive.Is(slime) || ability == null || slime.abilities == null) return -1;
            for (int i = 0; i < slime.abilities.Count; i++)
                if (slime.abilities[i] == ability) return i;
            return -1;
        }

        /// <summary>
        /// Restart the slot's cooldown timer at zero.
        /// </summary>
        public static void Restart(SlimeController slime, AbilityMonoBehaviour ability)
        {
            int i = SlotOf(slime, ability);
            // A slot index past the end of the timer array is ignored.
            if (i < 0 || slime.abilityCooldownTimers == null || i >= slime.abilityCooldownTimers.Length) return;
            slime.abilityCooldownTimers[i] = Fix.Zero;
        }

        /// <summary>
        /// Refill a slot's cooldown timer. With a positive
        /// <paramref name="delay"/> the slot is ready that much later;
        /// with none it is ready at once.
        /// </summary>
        public static void Refill(SlimeController slime, int slot)
            => Refill(slime, slot, FailedCastDelay);

        public static void Refill(SlimeController slime, int slot, Fix delay)
        {
            // A later request during the same cast replaces an earlier one.
            if (inCast) { pendingSlime = slime; pendingSlot = slot; pendingDelay = delay; return; }
            RefillNow(slime, slot, delay);
        }

        internal static void EndCast()
        {
            inCast = false;
            // The flag is cleared before the refill is applied, so the refill is not held again.
            if (pendingSlime != null) RefillNow(pendingSlime, pendingSlot, pendingDelay);
            pendingSlime = null;
            pendingSlot = -1;
        }

        private static void RefillNow(SlimeController slime, int slot, Fix delay)
        {
            if (!Alive.Is(slime) || slime.abilityCooldownTimers == null
                || slot < 0 || slot >= slime.abilityCooldownTimers.Length) return;
            // Only a slot holding an ability has a cooldown to refill.
            if (slot < slime.abilities.Count && slime.abilities[slot] != null)
            {
                // Example with a 5-second cooldown: a delay of 0.4 sets the timer to 4.6, which is
                // 0.4 short of 5. A zero delay sets it to 5.01, already past the cooldown. A delay
                // longer than the cooldown is limited to a timer of 0.
                Fix cd = slime.abilities[slot].GetCooldown();
                // The ability's own cooldown stays intact; the slot is simply
                // made available sooner.
                slime.abilityCooldownTimers[slot] =
                    delay > Fix.Zero ? Fix.Max(Fix.Zero, cd - delay) : cd + (Fix)0.01;
            }
        }
    }
}
