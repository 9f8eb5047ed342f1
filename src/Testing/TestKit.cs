/*
 * Drives the real game for in-process tests. Scripted buttons, aim and movement are stored per
 * player id, and BeforeTick writes them into each player through ForceSetInputProfile on every
 * tick. Held players are pinned to a spot on the same tick. The helpers find a player's slime
 * controller, put an ability from the full icon list into a slot with its cooldown refilled, fire
 * arrows, and look for an empty point in the sky. A log hook counts Unity exceptions and errors
 * that mention "Mayhem" so a runner can check them after a scenario.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BoplFixedMath;
using MC = Mayhem.Core;

namespace Mayhem.Testing
{
    /// <summary>
    /// In-process test harness. Lets a scenario runner puppet the real game:
    /// feed fake inputs into Player's own read path, equip specific abilities
    /// onto specific slimes, clear the map, place platforms, and watch cooldowns.
    ///
    /// Everything here goes through the same code paths a real keypress takes,
    /// so a passing matrix means the abilities work in-game, not in a mock.
    /// </summary>
    public static class TestKit
    {
        // --- scripted input (read directly in Tick, no Input System needed) ---
        public struct Inputs { public bool[] Buttons; public Vec2 Aim; public Vec2 Move; public bool Jump; }
        /// <summary>
        /// Scripted input per player id. A player with no entry gets the default struct: Buttons is
        /// null, and aim and move are zero.
        /// </summary>
        private static readonly Dictionary<int, Inputs> inputs = new Dictionary<int, Inputs>();

        public static int Errors;                  // Unity errors seen so far
        public static string LastError = "";
        /// <summary>
        /// Keeps the log handler from being added twice. Reset clears neither this flag nor Errors
        /// nor LastError.
        /// </summary>
        private static bool hooked;
        public static int TraceTicks;
        public static void HookErrors()
        {
            if (hooked) return;
            hooked = true;
            Application.logMessageReceived += (cond, stack, type) =>
            {
                // Every exception is counted, but a plain error is counted only if its message
                // contains "Mayhem". LastError keeps the message plus the first line of the stack
                // trace, and a null stack gives an empty string there.
                if (type == LogType.Exception || (type == LogType.Error && cond.Contains("Mayhem")))
                {
                    Errors++;
                    LastError = cond + " " + (stack ?? "").Split('\n')[0];
                }
            };
        }

        /// <summary>
        /// Clears the scripted inputs and holds only. Error counts and TraceTicks are left as they
        /// are.
        /// </summary>
        public static void Reset()
        {
            inputs.Clear();
            holds.Clear();
        }

        /// <summary>Pushes the scripted inputs and held positions into the game.</summary>
        internal static void BeforeTick()
        {
            // While TraceTicks is positive, each tick lowers it by one and logs the slot 0 state
            // of player 1. Setting it to 5 gives five log lines.
            if (TraceTicks > 0)
            {
                TraceTicks--;
                var slime = Slime(1); var player = PlayerHandler.Get().GetPlayer(1);
                if (slime != null && player != null)
                    Plugin.Log.LogInfo($"[trace] state={slime.getCurrentState()} inAbility={slime.isInAbility} suppress={slime.suppressInput} btn0={player.AbilityButtonIsDown(0)} timer={(float)slime.abilityCooldownTimers[0]:0.00} cd={(float)slime.abilities[0].GetCooldown():0.00} castable={slime.isAbilityCastable(0)} canUse={player.CanUseAbilities} active={slime.gameObject.activeInHierarchy}");
            }
            foreach (var p in PlayerHandler.Get().PlayerList())
            {
                // When a player has no entry, TryGetValue leaves inp at its default, so that
                // player sends all buttons up, no jump and no movement.
                inputs.TryGetValue(p.Id, out var inp);
                var b = inp.Buttons ?? new bool[3];
                // A zero aim sends angle byte 0 rather than converting a zero vector.
                byte angle = inp.Aim == Vec2.zero
                    ? (byte)0
                    : Player.InputProfile.JoyStickAngleByteFromVector(inp.Aim);
                // ForceSetInputProfile is called every tick so the scripted input wins.
                p.ForceSetInputProfile(false, false, inp.Jump, b[0], b[1], b[2], angle,
                    inp.Move.y > Fix.Zero, inp.Move.x < Fix.Zero, inp.Move.y < Fix.Zero, inp.Move.x > Fix.Zero);
            }
            // Holds are applied after the inputs. The player is teleported to the held spot and
            // its velocity is zeroed on every tick.
            foreach (var kv in holds)
            {
                if (MC.World.FindPlayer(kv.Key, kv.Value, out var h))
                {
                    MC.World.Teleport(h, kv.Value);
                    MC.World.SetVelocity(h, Vec2.zero);
                }
            }
        }

        /// <summary>
        /// Inputs is a struct, so TryGetValue returns a copy. Each setter edits that copy and must
        /// store it back in the dictionary, or the change is lost.
        /// </summary>
        public static void Aim(int id, Vec2 aim)  { inputs.TryGetValue(id, out var i); i.Aim = aim; inputs[id] = i; }
        /// <summary>Walk direction as the player would hold it: (y>0) up, (x>0) right.</summary>
        public static void Move(int id, Vec2 dir) { inputs.TryGetValue(id, out var i); i.Move = dir; inputs[id] = i; }
        /// <summary>
        /// The three-slot array is made on first use. A slot outside 0 to 2 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static void Button(int id, int slot, bool down) { inputs.TryGetValue(id, out var i); i.Buttons ??= new bool[3]; i.Buttons[slot] = down; inputs[id] = i; }

        // --- hover tests: hold a player in place, like standing on a jump pad ---
        private static readonly Dictionary<int, Vec2> holds = new Dictionary<int, Vec2>();
        /// <summary>Pin a player to this spot every tick (velocity zeroed each frame).</summary>
        public static void Hold(int id, Vec2 pos) { holds[id] = pos; }
        /// <summary>
        /// Only this player's hold is removed. ReleaseAll below removes every hold.
        /// </summary>
        public static void Release(int id) { holds.Remove(id); }
        public static void ReleaseAll() { holds.Clear(); }

        // --- slime & state ---
        /// <summary>The live Thing for a player, or an invalid one.</summary>
        public static MC.Thing P(int id)
        {
            // The found flag is ignored. Callers check Thing.Valid, as Pos does.
            MC.World.FindPlayer(id, Vec2.zero, out var t);
            return t;
        }

        /// <summary>Position of a player, or (0,0) if not found.</summary>
        public static Vec2 Pos(int id)
            => P(id).Valid ? P(id).Position : Vec2.zero;

        /// <summary>The slime controller for a player, or null.</summary>
        public static SlimeController Slime(int id)
        {
            // n counts the matching live controllers, and it is used only for the log line below.
            SlimeController best = null;
            int n = 0;
            foreach (var sc in Object.FindObjectsOfType<SlimeController>())
            {
                // Destroyed controllers and other players' controllers are skipped.
                if (sc.IsDestroyed || sc.playerNumber != id) continue;
                n++;
                // A player can have more than one SlimeController alive at once.
                // Prefer the one that is actually spawned and simulated.
                if (best == null
                    || (sc.HasSpawned && !best.HasSpawned)
                    || (sc.body != null && sc.body.simulated && (best.body == null || !best.body.simulated)))
                    best = sc;
            }
            // Logged only when more than one controller matched, naming the one chosen.
            if (n > 1) Plugin.Log.LogInfo($"[test] {n} SlimeControllers for player {id}; using {best.name} spawned={best.HasSpawned}");
            return best;
        }

        // --- ability slots ---
        /// <summary>Equip a named ability into a slot (0/1/2). Returns false if unknown.</summary>
        public static bool Equip(int id, int slot, string abilityName)
        {
            var sc = Slime(id);
            var list = MC.AbilityRegistry.FullList;
            // Returns false when there is no full list, the name is not in it, or the player has
            // no slime.
            int idx = list != null ? list.IndexOf(abilityName) : -1;
            if (sc == null || idx < 0) return false;

            var ns = list.sprites[idx];
            // A new copy of the listed prefab is made at the origin and deactivated before it is
            // put into the slot.
            var go = FixTransform.InstantiateFixed(ns.associatedGameObject, Vec2.zero);
            go.SetActive(false);
            sc.abilities[slot] = go.GetComponent<AbilityMonoBehaviour>();
            // The slot's ready indicator shows the listed icon.
            sc.AbilityReadyIndicators[slot].SetSprite(ns.sprite, true);
            // Refill the new slot at once, with no delay.
            MC.Cooldowns.Refill(sc, slot, Fix.Zero);
            // With a zero delay the timer reads the cooldown plus 0.01, unless a cast is in
            // flight. In that case inCast shows true and the refill is held until the cast ends.
            Plugin.Log.LogInfo($"[test] equip p{id} slot{slot}={abilityName} timer={(float)sc.abilityCooldownTimers[slot]:0.00} cd={(float)sc.abilities[slot].GetCooldown():0.00} inCast={MC.Cooldowns.InCastForDebug}");
            return true;
        }

        public static string SlotName(int id, int slot)
        {
            // A negative index from CastTracker.SlotIndex gives "?". Otherwise the name at that
            // index in the full icon list is returned.
            var sc = Slime(id);
            var list = MC.AbilityRegistry.FullList;
            int idx = MC.CastTracker.SlotIndex(sc, slot);
            return idx < 0 ? "?" : list.sprites[idx].name;
        }

        // --- map ---
        private static BoplBody arrowPrefab;
        /// <summary>Fire a real arrow, owned by <paramref name="owner"/>, from a point.</summary>
        public static BoplBody Arrow(Vec2 pos, Vec2 vel, int owner)
        {
            // Looks up the arrow prefab on the first call and caches it. Only BowTransforms
            // outside any valid scene are used, which are loaded assets rather than scene objects.
            if (arrowPrefab == null)
            {
                foreach (var b in Resources.FindObjectsOfTypeAll<BowTransform>())
                    if (b != null && !b.gameObject.scene.IsValid() && b.Arrow != null) { arrowPrefab = b.Arrow; break; }
            }
            // Returns null when no bow asset with an arrow was found.
            if (arrowPrefab == null) return null;
            // The rotation comes from the normalized velocity. NormalizedSafe is used so that a
            // zero velocity can be passed in.
            var arrow = FixTransform.InstantiateFixed<BoplBody>(arrowPrefab, pos,
                Vec2.NormalizedVectorAngle(Vec2.NormalizedSafe(vel)));
            // The owner is set only if the arrow has a component that holds a player id.
            arrow.GetComponent<IPlayerIdHolder>()?.SetPlayerId(owner);
            arrow.StartVelocity = vel;          // applied by the body once it initializes
            return arrow;
        }

        /// <summary>The arrow's live velocity, once the body has applied it.</summary>
        public static Vec2 Vel(BoplBody b)
            => (b != null && MC.Alive.Is(b) && b.HasBeenInitialized) ? b.velocity : (b != null ? b.StartVelocity : Vec2.zero);

        /// <summary>
        /// Returns -1 for a null body or one without a Projectile.
        /// </summary>
        public static int Owner(BoplBody b)
        {
            var p = b != null ? b.GetComponent<Projectile>() : null;
            return p != null ? p.PlayerOwnerId : -1;
        }

        /// <summary>
        /// Find a point with no platform within <paramref name="clearance"/>
        /// that is not inside the ground, and at least <paramref name="minSeparation"/>
        /// away from <paramref name="avoid"/> when it is given.
        ///
        /// Used to manufacture anchor points for anything that needs empty space.
        /// </summary>
        public static Vec2 FindOpenSky(Fix clearance, Vec2 avoid, Fix minSeparation)
        {
            // One buffer is reused for every query.
            var buf = new List<MC.Thing>();
            // Search downward from the sky, alternating left and right of the centre.
            for (int y = 14; y >= 0; y -= 2)
                for (int i = 0; i <= 24; i++)
                {
                    // The columns alternate sides of the centre with growing steps. For i = 0, 1,
                    // 2, 3, 4 this gives dx = 0, 0, 2, -2, 4, and x reaches ±24 at i = 24. Rows
                    // run from y = 14 down to 0 in steps of 2.
                    int dx = (i % 2 == 0 ? 1 : -1) * (i / 2) * 2;
                    var p = new Vec2((Fix)dx, (Fix)y);
                    // A zero avoid point turns off the separation check, so the origin itself
                    // cannot be avoided.
                    if (avoid != Vec2.zero && Vec2.Distance(p, avoid) < minSeparation) continue;
                    MC.World.Query(p, clearance, MC.Kind.Platform, buf);
                    if (buf.Count == 0 && !MC.World.InsideGround(p)) return p;
                }
            // If no point qualifies, (0, 12) is returned without being checked.
            return new Vec2(0, 12);
        }

        /// <summary>
        /// Despawn every Mayhem entity before a fresh measurement.
        /// </summary>
        public static void ClearEntities()
        {
            // Walk the registry live: despawning removes the node from the
            // list, so the index is checked against the current count each step.
            for (int i = MC.Entity.All.Count - 1; i >= 0; i--)
                if (i < MC.Entity.All.Count) MC.Entity.All[i].Despawn();
        }
    }
}
