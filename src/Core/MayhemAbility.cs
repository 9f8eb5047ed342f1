/*
 * Connects the game's instant-ability component to Mayhem spells. HandleCast checks that the
 * caster still exists and stores the owner, slime and slot. It then normalises the aim and up
 * vectors, counts the cast, and passes a filled CastContext to the subclass Cast. The recast
 * helpers switch the instant ability's cooldown skip on and off so that a spell can take a second
 * press.
 */
using BoplFixedMath;

namespace Mayhem.Core
{
    /// <summary>
    /// Base class for every ability. A cast arrives through HandleCast, which builds
    /// a CastContext from the player's state and hands it to Cast.
    /// </summary>
    public abstract class MayhemAbility : MonoUpdatable
    {
        /// <summary>
        /// Must be set before Awake runs, because Def is looked up from it there.
        /// </summary>
        public string abilityId;

        protected AbilityDef Def { get; private set; }
        protected InstantAbility Instant { get; private set; }
        protected FixTransform FixTrans { get; private set; }
        /// <summary>Button slot pressed, 0-2, taken from the latest cast.</summary>
        protected int Slot { get; private set; }
        protected SlimeController OwnerSlime { get; private set; }
        /// <summary>-1 until the first cast arrives.</summary>
        protected int OwnerId { get; private set; } = -1;

        protected virtual void Awake()
        {
            Def = AbilityCatalog.ById(abilityId);
            Instant = GetComponent<InstantAbility>();
            FixTrans = GetComponent<FixTransform>();
        }

        internal void HandleCast(PlayerInfo info)
        {
            Player player = PlayerHandler.Get().GetPlayer(info.playerId);
            var slime = info.slimeController;
            // Returns without touching OwnerId, OwnerSlime or Slot, so those keep the previous
            // cast's values.
            if (player == null || slime == null || slime.IsDestroyed)
                return;

            OwnerId = info.playerId;
            OwnerSlime = slime;
            Slot = info.AbilityButtonUsedIndex012;

            // Without any aim input, aim the way the slime is facing.
            Vec2 aim = player.AimVector();
            // Tests for an exact zero: any non-zero aim, however small, is normalised.
            if (aim == Vec2.zero)
                aim = info.isFacingRight ? Vec2.right : Vec2.left;
            else
                aim = Vec2.NormalizedSafe(aim);

            // Up falls back to world up when the slime reports none, and Velocity is the sum of
            // the external and self-imposed parts.
            var ctx = new CastContext
            {
                PlayerId = info.playerId,
                Player = player,
                Slime = slime,
                Slot = Slot,
                Position = info.position,
                Aim = aim,
                FacingRight = info.isFacingRight,
                Grounded = info.isGrounded,
                Up = info.upVector == Vec2.zero ? Vec2.up : info.upVector,
                Velocity = info.externalVelocity + info.selfImposedVelocity,
                Scale = player.Scale,
                Material = info.playerMaterial,
                Color = Fx.PlayerColor(info.playerMaterial)
            };

            // Counted before Cast runs, so a cast that throws is still counted.
            Stats.Hit("cast.", Def.Id);
            Cast(in ctx);
        }

        protected abstract void Cast(in CastContext ctx);

        /// <summary>
        /// Lets the next use of the button skip the cooldown, for two-press spells.
        /// </summary>
        protected void OpenRecastWindow() => Instant.ignoreNextCooldown = true;

        /// <summary>
        /// Clears the skip and restarts the cooldown through Cooldowns, so the press that ends a
        /// two-press spell starts a fresh cooldown.
        /// </summary>
        protected void EndRecastWindow()
        {
            Instant.ignoreNextCooldown = false;
            Cooldowns.Restart(OwnerSlime, Instant);
        }

        public static bool ButtonHeld(int playerId, int slot)
        {
            Player p = PlayerHandler.Get().GetPlayer(playerId);
            // False when the id has no player.
            return p != null && p.AbilityButtonIsDown(slot);
        }

        // Required overrides; abilities do nothing per tick on their own.
        public override void Init() { }
        public override void UpdateSim(Fix simDeltaTime) { }
    }
}
