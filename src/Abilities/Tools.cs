/*
 * Five abilities are defined here, and each does its work in Cast. Mimic searches a point ahead of
 * the caster and hands a MimicCopy the job of swapping the caster's ability slot and later
 * restoring it. Mitt, Pinata and Polarity each cap the caster's existing entity of their type and
 * then place one ahead of the caster, and that entity's Tick and Expire drive the rest. PiggyBank
 * keeps its PiggyCoin between casts: a second cast releases the coin, and the coin's Expire calls
 * back into PiggyBank.Expired. Several classes share static List<Thing> buffers that World.Query
 * refills, so a buffer's contents are only good until the next query.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BoplFixedMath;
using Mayhem.Core;
using UnityEngine;

namespace Mayhem.Abilities
{
    // Copies the last ability a nearby rival used. The copy is a one shot: use it and the
    // original comes back with its cooldown restarted.
    [Ability("mimic", "Mimic",
        Description = "Copy the last ability a nearby rival used. The copy is ready immediately and lasts one use.",
        Cooldown = 8f, Offensive = false)]
    public sealed class Mimic : MayhemAbility
    {
        /// <summary>
        /// Radius of the rival search around the point two units ahead of the caster, read through
        /// V.
        /// </summary>
        internal static readonly Param Range = new Param("Range", 6f, "How close a rival must be.");
        /// <summary>
        /// Copied into MimicCopy.Lifetime, so it sets how long the clone keeps the slot before
        /// Expire hands it back.
        /// </summary>
        internal static readonly Param KeepTime = new Param("KeepTime", 8f, "Seconds you have to use the copy.");

        /// <summary>
        /// Shared by every Mimic cast and refilled by World.Query, so it is read only inside the
        /// Cast that filled it.
        /// </summary>
        private static readonly List<Thing> players = new List<Thing>(8);

        protected override void Cast(in CastContext ctx)
        {
            // For a caster at (0,0) aiming (1,0), the search centres on (2,0), not on the caster.
            Vec2 center = ctx.Position + ctx.Aim * 2;
            World.Query(center, Range.V, Kind.Player, players);
            // best starts at Fix.MaxValue, so the first rival always wins the first comparison;
            // any is needed because a default Thing is not a real target.
            Thing found = default;
            var any = false;
            var best = Fix.MaxValue;
            for (var i = 0; i < players.Count; i++)
            {
                if (World.SameTeam(players[i].PlayerId, ctx.PlayerId)) continue;
                // Squared distances keep the same order as real ones without a square root. Rivals
                // at squared 9 and 4 leave the one at 4, and a tie keeps the earlier one because
                // of >=.
                Fix d = Vec2.SqrMagnitude(players[i].Position - center);
                if (d >= best) continue;
                best = d;
                found = players[i];
                any = true;
            }
            NamedSpriteList list = AbilityRegistry.FullList;
            // pick is -1 when no rival was found, when the registry list is null, or when nothing
            // on the rival is copyable.
            int pick = any && list != null ? PickAbility(found.PlayerId, list) : -1;
            // On failure, a sound and a half-transparent ring of diameter 2 × Range play, and no
            // copy is spawned.
            if (pick < 0)
            {
                Fx.Sound("smallError");
                Puff.Ring(center, Fx.WithAlpha(ctx.Color, 0.5f), (float)Range.V * 2f, 0.3f);
                return;
            }
            // The copy is spawned at the caster, and Instant is handed over as the ability to put
            // back when the copy is done.
            MimicCopy copy = Entity.Spawn<MimicCopy>(ctx.Position, ctx.PlayerId, ctx.Color);
            copy.Begin(ctx.Slime, ctx.Slot, Instant, list.sprites[pick]);
            Stats.Hit("mimic.copy");
            Fx.Sound("transform1");
            Puff.Ring(found.Position, ctx.Color, 3f, 0.3f);
            Puff.Ring(ctx.Position, ctx.Color, 3f, 0.3f);
        }

        // The ability the target last used when there is one we can take, otherwise a random
        // one off their loadout. Never one of ours, never ourselves.
        private static int PickAbility(int playerId, NamedSpriteList list)
        {
            // The rival's last cast wins if it passes Copyable. Otherwise the fallback below
            // rebuilds the rival's loadout as list indices.
            int last = CastTracker.LastCastIndex(playerId);
            if (Copyable(last, list)) return last;
            Player rival = PlayerHandler.Get().GetPlayer(playerId);
            if (rival == null || rival.Abilities == null) return -1;
            var usable = new List<int>(3);
            for (var i = 0; i < rival.Abilities.Count; i++)
            {
                // A null ability or a name missing from the list gives -1, which Copyable rejects.
                int idx = rival.Abilities[i] != null ? list.IndexOf(rival.Abilities[i].name) : -1;
                if (Copyable(idx, list)) usable.Add(idx);
            }
            // One usable index is picked at random. An empty loadout gives -1.
            return usable.Count == 0 ? -1 : usable[Updater.RandomInt(0, usable.Count)];
        }

        private static bool Copyable(int idx, NamedSpriteList list)
        {
            // Indices below 2 and those past the end are rejected. The prefab must also exist and
            // carry no Mimic component, so one Mimic can never copy another.
            if (idx < 2 || idx >= list.sprites.Count) return false;
            GameObject prefab = list.sprites[idx].associatedGameObject;
            return prefab != null && prefab.GetComponent<Mimic>() == null;
        }
    }

    // A one shot clone. It sits in the original's slot so the ability is usable right away,
    // fires the vanilla projectile, then hands the slot back. If you never use it the slot is
    // handed back when the time runs out, with the same cooldown either way.
    public sealed class MimicCopy : Entity
    {
        /// <summary>
        /// Slot state captured by Begin: the owner and slot index, the Mimic ability and sprite to
        /// put back, and the clone now in the slot.
        /// </summary>
        private SlimeController slime;
        private int slot;
        private AbilityMonoBehaviour original;
        private Sprite originalSprite;
        private AbilityMonoBehaviour copy;
        /// <summary>
        /// Set by OnActivated once the clone is actually fired. Tick waits for it before restoring
        /// early.
        /// </summary>
        private bool used;

        /// <summary>
        /// Must run once, straight after Spawn. A second call would subscribe OnActivated twice and
        /// overwrite the saved Mimic ability and sprite with the clone's.
        /// </summary>
        public void Begin(SlimeController s, int abilitySlot, AbilityMonoBehaviour mimicAbility,
            NamedSprite entry)
        {
            slime = s;
            slot = abilitySlot;
            original = mimicAbility;

            // Swap in-place: the ready indicator and the virtual call do the right thing
            // off the list slot, so nothing else needs to know.
            AbilityReadyIndicator ready = s.AbilityReadyIndicators[slot];
            // Read before SetSprite below replaces it, or Restore would have nothing to put back.
            originalSprite = ready.GetPrimarySprite();
            // The clone is instantiated at the origin and then deactivated, so Unity sends none of
            // its components Update calls. It lives only as the object sitting in the slot.
            GameObject clone = FixTransform.InstantiateFixed(entry.associatedGameObject, Vec2.zero);
            clone.SetActive(false);
            copy = clone.GetComponent<AbilityMonoBehaviour>();
            s.abilities[slot] = copy;
            ready.SetSprite(entry.sprite, true);
            ready.ResetAnimation();

            // Lifetime drives Expire, which restores the slot if the copy is never used.
            Lifetime = Mimic.KeepTime.V;

            // Ready now; the real cooldown restarts when the slot is handed back.
            Cooldowns.Refill(s, slot, Fix.Zero);
            // Unsubscribed again in both OnDespawn and OnDestroy.
            CastTracker.AbilityActivated += OnActivated;
        }

        private void OnActivated(SlimeController s, int abilitySlot)
        {
            // Counts only an activation of this slot on this slime while the clone still occupies
            // it. Casts from other slots, or after a restore, leave used unchanged.
            if (s == slime && abilitySlot == slot && s.abilities[slot] == copy) used = true;
        }

        protected override void Tick(Fix dt)
        {
            // If the owner is gone, the entity despawns without touching the slot.
            if (!Alive.Is(slime)) { Despawn(); return; }
            // If the slot went out of range or something else replaced the clone, the slot is no
            // longer this copy's to hand back, so it only despawns.
            if (slot >= slime.abilities.Count || slime.abilities[slot] != copy)
            {
                Despawn();
                return;
            }
            // Give the slot back once the fired shot has resolved.
            if (used && !slime.isInAbility) Restore();
        }

        protected override void Expire()
        {
            // An idle, living slime is restored at once. Otherwise Lifetime grows by 0.25; if the
            // slime died, the next Tick despawns the entity instead.
            if (Alive.Is(slime) && !slime.isInAbility) { Restore(); return; }
            Lifetime += (Fix)0.25;     // wait out the rest of an active ability
        }

        private void Restore()
        {
            // Every condition must hold before the slot is written. If any fails, the entity only
            // despawns and the slot is left as it is.
            if (Alive.Is(slime) && slot < slime.abilities.Count
                && slime.abilities[slot] == copy && Alive.Is(original))
            {
                slime.abilities[slot] = original;
                Stats.Hit(used ? "mimic.usedAndRestored" : "mimic.expiredRestored");
                slime.AbilityReadyIndicators[slot].SetSprite(originalSprite, true);
                // The cooldown restarts on the Mimic ability whether the copy was used or expired.
                Cooldowns.Restart(slime, original);
                if (copy != null && !copy.IsDestroyed) Updater.DestroyFix(copy.gameObject);
            }
            Despawn();
        }

        /// <summary>
        /// Unsubscribing on both despawn and Unity destruction stops the static event from keeping
        /// a handler for a finished entity.
        /// </summary>
        protected override void OnDespawn() { CastTracker.AbilityActivated -= OnActivated; }

        private void OnDestroy() { CastTracker.AbilityActivated -= OnActivated; }
    }

    // Catches the next loose thing near it, then waits a few seconds for you to release. The
    // object goes to whoever throws it, so it hands back onto whoever sits in the throw path.
    [Ability("mitt", "Mitt",
        Description = "Hold to open a mitt that catches the next projectile; release to throw it back as your own.",
        Cooldown = 5f, Offensive = true)]
    public sealed class Mitt : MayhemAbility
    {
        /// <summary>
        /// OpenTime limits the empty phase by Age. HoldTime is measured from caughtAt. ThrowSpeed
        /// is the floor in Throw. CatchRadius becomes CatchMitt.Radius.
        /// </summary>
        internal static readonly Param OpenTime = new Param("OpenTime", 1.2f, "Seconds the mitt stays open while held.");
        internal static readonly Param HoldTime = new Param("MaxHoldTime", 2.5f, "Seconds you can keep a caught object.");
        internal static readonly Param ThrowSpeed = new Param("ThrowSpeed", 42f, "Minimum throw speed.");
        internal static readonly Param CatchRadius = new Param("CatchRadius", 1.7f, "Size of the catch zone.");

        protected override void Cast(in CastContext ctx)
        {
            // A player only gets one mitt out at a time.
            Entity.Cap<CatchMitt>(ctx.PlayerId, 0);
            // 1.4 ahead of the caster, the same offset Tick keeps the mitt at.
            CatchMitt m = Entity.Spawn<CatchMitt>(ctx.Position + ctx.Aim * (Fix)1.4, ctx.PlayerId, ctx.Color);
            // Slot is kept so Tick can poll whether this ability's button is still held.
            m.Slot = ctx.Slot;
            m.Aim = ctx.Aim;
            Fx.Sound("magnetPickup");
        }
    }

    /// <summary>
    /// Runs in two phases. With hasCatch false it looks for something to catch. With hasCatch true
    /// it carries the caught thing until Throw, and Drop or Despawn ends either phase.
    /// </summary>
    public sealed class CatchMitt : Entity
    {
        public int Slot;
        public Vec2 Aim;

        private bool hasCatch;
        private Thing caught;
        /// <summary>
        /// Speed of the thing when caught, used to scale the throw.
        /// </summary>
        private Fix caughtSpeed;
        private Fix caughtAt;
        private Transform visual;

        public override Fix Radius { get { return Mitt.CatchRadius.V; } }

        protected override void OnSpawned()
        {
            // One glove plus a fan of fingers ahead of it.
            SpriteRenderer glove = Fx.Add(gameObject, Fx.Disc, Fx.Lighten(Tint, 0.15f), 1.5f,
                "Player", 20, "glove");
            Fx.Add(glove.gameObject, Fx.RingOf(0.12f), Color.white, 1.15f, "Player", 21, "fx");
            // Four fingers at -45, -15, 15 and 45 degrees, each 0.55 from the glove centre.
            for (var i = 0; i < 4; i++)
            {
                SpriteRenderer f = Fx.Add(glove.gameObject, Fx.Disc, Fx.Lighten(Tint, 0.15f), 0.42f,
                    "Player", 19, "finger");
                float a = (-45f + i * 30f) * Mathf.Deg2Rad;
                f.transform.localPosition = new Vector3(Mathf.Cos(a) * 0.55f, Mathf.Sin(a) * 0.55f, 0);
            }
            visual = glove.transform;
        }

        protected override void Tick(Fix dt)
        {
            // If the owner cannot be found, Drop stops the caught thing where it is.
            if (!World.FindPlayer(OwnerId, Position, out Thing me)) { Drop(); return; }
            Player owner = Owner;
            Vec2 aim = owner != null ? owner.AimVector() : Vec2.zero;
            // A zero aim keeps the previous direction, so the mitt doesn't snap to a default.
            if (aim != Vec2.zero) Aim = Vec2.NormalizedSafe(aim);
            Position = me.Position + Aim * (Fix)1.4;
            Ft.rotation = Vec2.NormalizedVectorAngle(Aim);

            bool held = MayhemAbility.ButtonHeld(OwnerId, Slot);

            if (!hasCatch)
            {
                // Releasing early or exceeding OpenTime ends the open phase with nothing thrown.
                // At the default 1.2, an Age of 1.3 despawns the mitt.
                if (!held || Age > Mitt.OpenTime.V) { Despawn(); return; }
                World.Query(Position, Radius, Kind.Loose, things);
                for (var i = 0; i < things.Count; i++)
                {
                    Thing t = things[i];
                    // Only catch something loose: another mod object, a projectile or a rock.
                    if (t.Kind == Kind.ModEntity && !t.Mod.Movable) continue;
                    if (t.Kind == Kind.ModEntity && t.Mod == this) continue;
                    caught = t;
                    hasCatch = true;
                    caughtSpeed = Vec2.Magnitude(World.GetVelocity(in t));
                    caughtAt = Age;
                    // Ownership is taken at the catch and again at the throw.
                    World.TakeOwnership(in t, OwnerId);
                    Stats.Hit("mitt.catch");
                    Fx.Sound("pickupBoulder");
                    Puff.Ring(Position, Color.white, 2.5f, 0.2f);
                    break;
                }
                // Returning here means the frame of the catch doesn't also move the thing.
                return;
            }

            // If the caught thing no longer exists, the mitt despawns and nothing is thrown.
            if (!caught.Valid) { Despawn(); return; }
            // Ride along in front until you let go or the hold time runs out.
            World.Teleport(in caught, Position + Aim * (Fix)0.4);
            // Zeroing velocity each tick keeps the thing from drifting out of the mitt while it is
            // held.
            World.SetVelocity(in caught, Vec2.zero);
            if (!held || Age - caughtAt > Mitt.HoldTime.V) Throw();
        }

        // Hand it back fast enough to mean something.
        private void Throw()
        {
            // A catch at 30 throws at max(42, 37.5) = 42. A catch at 40 throws at 50.
            Fix speed = Fix.Max(Mitt.ThrowSpeed.V, caughtSpeed * (Fix)1.25);
            // Moved out to 1.2, past the 0.4 carry spot, before it is launched.
            World.Teleport(in caught, Position + Aim * (Fix)1.2);
            World.SetVelocity(in caught, Aim * speed);
            World.TakeOwnership(in caught, OwnerId);
            Stats.Hit("mitt.throw");
            Fx.Sound("throwBoulder");
            Puff.Burst(Position, Color.white, 1.4f, 0.15f);
            Despawn();
        }

        private void Drop()
        {
            // The caught thing is left stopped where it is, still under the ownership taken at the
            // catch.
            if (hasCatch && caught.Valid) World.SetVelocity(in caught, Vec2.zero);
            Despawn();
        }

        private static readonly List<Thing> things = new List<Thing>(32);
    }

    // Two parts. Press once and the slime stops where it is with its momentum stored. Press
    // again and it lets go in any direction you aim, boosted. If the second press does not come
    // within a few seconds the momentum is gone and the ability recharges.
    [Ability("piggybank", "Piggy Bank",
        Description = "Press to store your momentum and stop; press again to release it, boosted, in any direction.",
        Cooldown = 6f, Offensive = false)]
    public sealed class PiggyBank : MayhemAbility
    {
        /// <summary>
        /// Window becomes the coin's Lifetime. Interest multiplies the stored speed, and the result
        /// is clamped between MinSpeed and MaxSpeed.
        /// </summary>
        internal static readonly Param Window = new Param("SpendWindow", 5f, "Seconds you have to spend stored momentum.");
        internal static readonly Param Interest = new Param("Interest", 1.3f, "Multiplier on stored speed when released.");
        internal static readonly Param MinSpeed = new Param("MinReleaseSpeed", 24f, "Release speed even when little was stored.");
        internal static readonly Param MaxSpeed = new Param("MaxReleaseSpeed", 70f, "Cap on release speed.");

        /// <summary>
        /// Per-ability-instance state. A live coin means the next Cast is a release rather than a
        /// bank.
        /// </summary>
        private PiggyCoin coin;

        protected override void Cast(in CastContext ctx)
        {
            // If the caster is not found, the cast does nothing at all.
            if (!World.FindPlayer(ctx.PlayerId, ctx.Position, out Thing me)) return;

            if (coin != null && !coin.IsDestroyed)
            {
                // Release. Direction is taken fresh so you can steer it at the moment it goes,
                // boosted by whatever it had been carrying.
                Fix stored = coin.Stored;
                // Stored 30 gives 39. Stored 0 is lifted to 24. Stored 60 gives 78, which is
                // capped to 70.
                Fix sp = Fix.Clamp(stored * Interest.V, MinSpeed.V, MaxSpeed.V);
                World.SetVelocity(in me, ctx.Aim * sp);
                Stats.Hit("piggybank.release");
                Fx.Sound("dash");
                Puff.At(ctx.Position, Fx.Disc, new Color(1f, 0.85f, 0.3f), 1.2f, 3f, 0.25f, "effect", 5);
                // The coin is despawned and forgotten before the recast window closes, so a later
                // Expired for it fails the coin != c check.
                coin.Despawn();
                coin = null;
                EndRecastWindow();
                return;
            }

            // Bank it. Everything you had goes into the coin and stays there until you spend it
            // or the window runs out.
            Fix speed = Vec2.Magnitude(World.GetVelocity(in me));
            World.SetVelocity(in me, Vec2.zero);
            coin = Entity.Spawn<PiggyCoin>(ctx.Position, ctx.PlayerId, ctx.Color);
            coin.Stored = speed;
            // When this lifetime runs out, the coin's Expire calls Expired, which ends the recast
            // window.
            coin.Lifetime = Window.V;
            coin.Source = this;
            // Closed again by EndRecastWindow, either on release or in Expired.
            OpenRecastWindow();
            Fx.Sound("reelInFire");
        }

        internal void Expired(PiggyCoin c)
        {
            // A coin that is no longer the current one is ignored, so a stale coin cannot close a
            // newer window.
            if (coin != c) return;
            coin = null;
            EndRecastWindow();
        }
    }

    public sealed class PiggyCoin : Entity
    {
        public Fix Stored;
        internal PiggyBank Source;
        /// <summary>
        /// For the first 0.25 of Age, Tick pins the slime's velocity to zero.
        /// </summary>
        private Fix hover = (Fix)0.25;

        protected override void OnSpawned()
        {
            SpriteRenderer s = Fx.Add(gameObject, Fx.Disc, new Color(1f, 0.82f, 0.25f), 0.7f,
                "Player", 40, "coin");
            Fx.Add(s.gameObject, Fx.RingOf(0.15f), new Color(0.85f, 0.6f, 0.1f), 1f, "Player", 41, "fx");
            s.gameObject.AddComponent<CoinFlip>();
        }

        protected override void Tick(Fix dt)
        {
            // Going through Expire rather than Despawn lets PiggyBank clear its coin and close the
            // recast window.
            if (!World.FindPlayer(OwnerId, Position, out Thing me))
            {
                // Their body went somewhere it cannot come back from. Hand the recast back.
                Expire();
                return;
            }
            // Floats above the slime; for a moment after banking it also holds the slime still.
            Position = me.Position + Vec2.up * (Fix)1.4;
            if (Age < hover) World.SetVelocity(in me, Vec2.zero);
        }

        protected override void Expire()
        {
            // Source may be null, for example on a coin spawned without a PiggyBank.
            Source?.Expired(this);
            Puff.Burst(Position, new Color(1f, 0.82f, 0.25f, 0.6f), 1f, 0.2f);
            Despawn();
        }
    }

    /// <summary>
    /// Fakes a spinning coin by squeezing its width. x scale is 0.7 × |cos(5t)|, floored at 0.15,
    /// so the narrowest width is 0.105, reached about every 0.63 seconds.
    /// </summary>
    internal sealed class CoinFlip : MonoBehaviour
    {
        private void Update()
        {
            float s = Mathf.Abs(Mathf.Cos(Time.time * 5f));
            transform.localScale = new Vector3(0.7f * Mathf.Max(0.15f, s), 0.7f, 1);
        }
    }

    // A target that bursts into confetti. Every thing that hits it adds a hit, and enough hits
    // make it burst early. The burst blasts everything around it, players included.
    [Ability("pinata", "Pinata",
        Description = "A pinata that grows with every hit and finally bursts, blasting everything nearby. More hits, bigger blast.",
        Cooldown = 8f, Offensive = true)]
    public sealed class Pinata : MayhemAbility
    {
        internal static readonly Param Duration = new Param("Duration", 8f, "Seconds before it bursts on its own.");
        internal static readonly Param MaxHits = new Param("MaxHits", 5f, "Hits that make it burst immediately.");
        internal static readonly Param BaseBlast = new Param("BaseBlast", 16f, "Blast speed with no hits.");
        internal static readonly Param BlastPerHit = new Param("BlastPerHit", 8f, "Extra blast speed per hit.");

        protected override void Cast(in CastContext ctx)
        {
            Entity.Cap<PinataBody>(ctx.PlayerId, 0);
            // Close enough to swing at, not close enough to squash the shooter against it.
            Vec2 pos = ctx.Position + ctx.Aim * 3 + Vec2.up;
            if (World.InsideGround(pos)) pos = ctx.Position + Vec2.up * 2;
            PinataBody p = Entity.Spawn<PinataBody>(pos, ctx.PlayerId, ctx.Color);
            // When Lifetime runs out, Expire calls Burst with whatever hits have built up.
            p.Lifetime = Duration.V;
            Fx.Sound("plantObjectOnPlatform");
        }
    }

    public sealed class PinataBody : Entity
    {
        /// <summary>
        /// Each hit grows Radius and the burst. Reaching MaxHits.I bursts it at once.
        /// </summary>
        private int hits;
        private Transform visual;
        private float wobble;
        /// <summary>
        /// Keys of non-player things and instance ids of blasts that have already counted; each
        /// counts once for the pinata's whole life.
        /// </summary>
        private readonly List<int> counted = new List<int>();
        /// <summary>
        /// Parallel lists that map a player key to the Age until which that player cannot score
        /// again.
        /// </summary>
        private readonly List<int> bumpKeys = new List<int>();
        private readonly List<Fix> bumpUntil = new List<Fix>();

        public override bool Interactable { get { return true; } }

        /// <summary>
        /// Zero hits give 0.9, and three hits give 1.35.
        /// </summary>
        public override Fix Radius { get { return (Fix)0.9 + hits * (Fix)0.15; } }

        protected override void OnSpawned()
        {
            // A striped drum with a cord from the top; each stripe is its own rounded box.
            var pinata = new GameObject("pinata");
            Transform t = pinata.transform;
            t.SetParent(transform, false);
            Color[] stripes = { Tint, new Color(1f, 0.85f, 0.3f), new Color(0.4f, 0.85f, 0.9f), new Color(1f, 0.45f, 0.65f) };
            for (var i = 0; i < stripes.Length; i++)
            {
                Component band = Fx.Add(pinata, Fx.RoundedBox, stripes[i], 1f, "effect", 10 + i, "band");
                band.transform.localScale = new Vector3(1.5f - i * 0.12f, 0.36f, 1);
                band.transform.localPosition = new Vector3(0, 0.5f - i * 0.33f, 0);
            }
            // A small dark mark on the top band.
            Component star = Fx.Add(pinata, Fx.Disc, Color.black, 0.16f, "effect", 20, "fx");
            star.transform.localPosition = new Vector3(0.38f, 0.45f, 0);
            LineRenderer hang = Fx.Line(pinata, Color.white, 0.05f, 2, "effect", 5);
            hang.useWorldSpace = false;
            hang.SetPosition(0, new Vector3(0, 0.7f, 0));
            hang.SetPosition(1, new Vector3(0, 3f, 0));
            visual = t;
        }

        private void Update()
        {
            if (visual == null) return;
            wobble = Mathf.MoveTowards(wobble, 0, Time.deltaTime * 2);
            // The visual scales by Radius / 0.9, so three hits draw it at 1.5×. wobble falls from
            // 1 to 0 in half a second and scales a swing of up to ±25 degrees.
            float s = (float)Radius / 0.9f;
            visual.localScale = new Vector3(s, s, 1);
            visual.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(Time.time * 18f) * 25f * wobble);
        }

        protected override void Tick(Fix dt)
        {
            // Radius is captured once. Hits scored during this tick grow it only for the next
            // tick's query and blast check.
            Fix r = Radius;
            World.Query(Position, r, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.ModEntity, things);
            for (var i = 0; i < things.Count; i++)
            {
                Thing t = things[i];
                // Same mod-entity filter as Burst: only movable mod entities other than this
                // pinata are affected.
                if (t.Kind == Kind.ModEntity && !(t.Mod.Movable && t.Mod != this)) continue;

                Vec2 away = Vec2.NormalizedSafe(t.Position - Position);
                // When centres coincide, up is used so the push still has a direction.
                if (away == Vec2.zero) away = Vec2.up;

                if (t.Kind == Kind.Player)
                {
                    // Players count once per cooldown window so it cannot be machine gunned.
                    if (BumpCooling(t.Key)) continue;
                    SetBump(t.Key, Age + (Fix)0.6);
                    World.Nudge(in t, away * 14);
                    Hit();
                }
                else
                {
                    // A non-player thing scores only once, but its velocity is reflected about the
                    // outward direction.
                    if (counted.Contains(t.Key)) continue;
                    counted.Add(t.Key);
                    Vec2 v = World.GetVelocity(in t);
                    World.Reflect(ref v, away);
                    World.SetVelocity(in t, v);
                    Hit();
                }
                // Hit can Burst, which despawns the pinata, so the loop stops rather than touching
                // things after the burst.
                if (IsDestroyed) return;
            }

            // Explosions touch it rather than entering the hit tests.
            int n = DetPhysics.Get().CircleCastAll(Position, r + Fix.One,
                (UnityEngine.LayerMask)(1 << World.ExplosionLayer), ref blastBuffer);
            for (var i = 0; i < n && !IsDestroyed; i++)
            {
                int id = blastBuffer[i].instanceId;
                if (counted.Contains(id)) continue;
                counted.Add(id);
                Hit();
                Hit();     // a blast is worth a couple of ordinary hits
            }
        }

        private void Hit()
        {
            if (IsDestroyed) return;
            hits++;
            Stats.Hit("pinata.hit");
            wobble = 1f;
            Fx.Sound("rockBounce");
            // Under the loop above, a blast adds two hits, so one blast plus three ordinary hits
            // reaches the default of 5.
            if (hits >= Pinata.MaxHits.I) Burst();
        }

        private bool BumpCooling(int key)
        {
            int i = bumpKeys.IndexOf(key);
            // Players not in bumpKeys are never cooling.
            return i >= 0 && bumpUntil[i] > Age;
        }

        private void SetBump(int key, Fix until)
        {
            int i = bumpKeys.IndexOf(key);
            // An existing entry is updated in place, so each player key appears only once.
            if (i >= 0) { bumpUntil[i] = until; return; }
            bumpKeys.Add(key);
            bumpUntil.Add(until);
        }

        // Breaks open. Everything around it, players and loose stuff, is blasted outward, with
        // a ring and a spray of confetti.
        private void Burst()
        {
            if (IsDestroyed) return;
            // Two hits give a reach of 4.6 and a blast of 16 + 16 = 32. Five hits give a reach of
            // 7 and a blast of 56.
            Fix reach = 3 + hits * (Fix)0.8;
            Fix blast = Pinata.BaseBlast.V + hits * Pinata.BlastPerHit.V;
            World.Query(Position, reach, Kind.Player | Kind.Projectile | Kind.Boulder | Kind.ModEntity, things);
            for (var i = 0; i < things.Count; i++)
            {
                Thing t = things[i];
                if (t.Kind == Kind.ModEntity && !(t.Mod.Movable && t.Mod != this)) continue;
                Vec2 away = Vec2.NormalizedSafe(t.Position - Position);
                if (away == Vec2.zero) away = Vec2.up;
                // Velocity is replaced rather than added to, with an extra 6 upward on top of the
                // outward blast.
                World.SetVelocity(in t, away * blast + Vec2.up * 6);
            }
            Stats.Hit("pinata.burst");
            Fx.Sound("smokeBombExplosion");
            Puff.Ring(Position, Tint, (float)reach * 2f, 0.35f);
            for (var i = 0; i < 6; i++)
            {
                Color c = Color.HSVToRGB(i / 6f, 0.6f, 1f);
                // Six stars, 1.047 radians (about 60 degrees) apart, each 0.8 from the centre.
                Vector2 o = new Vector2(Mathf.Cos(i * 1.047f), Mathf.Sin(i * 1.047f)) * 0.8f;
                Puff.At((Vector2)Position + o, Fx.Star, c, 0.4f, 1.6f, 0.45f, "effect", 5);
            }
            Despawn();
        }

        /// <summary>
        /// Timing out still bursts. With zero hits that is a reach of 3 and a blast of 16.
        /// </summary>
        protected override void Expire() { Burst(); }

        /// <summary>
        /// Both buffers are static, so all pinatas share them and read them only within one call.
        /// </summary>
        private static readonly List<Thing> things = new List<Thing>(32);
        private static PhysicsParent[] blastBuffer = new PhysicsParent[32];
    }

    // A totem that pulls projectiles in and pushes players away.
    [Ability("polarity", "Polarity",
        Description = "A magnet totem that pulls projectiles in and pushes players away.",
        Cooldown = 8f, Offensive = false)]
    public sealed class Polarity : MayhemAbility
    {
        internal static readonly Param Duration = new Param("Duration", 5f, "Seconds the totem stays.");
        internal static readonly Param RadiusP = new Param("Radius", 7f, "Range of the field.");
        internal static readonly Param Pull = new Param("ProjectilePull", 120f, "Pull on projectiles and rocks.");
        internal static readonly Param Push = new Param("PlayerPush", 55f, "Push on players.");

        protected override void Cast(in CastContext ctx)
        {
            Entity.Cap<MagnetTotem>(ctx.PlayerId, 0);
            // Out in front, or on top of you if that spot is in a wall.
            Vec2 pos = ctx.Position + ctx.Aim * 2;
            if (World.InsideGround(pos)) pos = ctx.Position;
            MagnetTotem t = Entity.Spawn<MagnetTotem>(pos, ctx.PlayerId, ctx.Color);
            // Duration sets how long the totem lasts.
            t.Lifetime = Duration.V;
            Fx.Sound("magnetEnter");
        }
    }
}
