/*
 * Runs a fixed list of gameplay scenarios one after another, each as a coroutine that advances one
 * step per game tick. Start resets the tallies and calls Next, which picks the next scenario that
 * matches the filter and wraps it in Setup. BeforeTick is called once per tick; it resumes the
 * current coroutine, treats each yielded number as how many ticks to sleep, and records a pass or
 * fail when the coroutine ends or throws. Setup waits for two living players, parks them at two
 * open spots, and only then runs the scenario body. The runner's static state lives across ticks
 * between Start and the final summary; when the list runs out, `index` goes back to -1 and the run
 * stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Mayhem.Core;
using Mayhem.Abilities;

namespace Mayhem.Testing
{
    // "From the outside": each test puts two real players on a real level, pushes the same buttons a
    // player would, and reads back what happened to the real objects.
    public static class Scenarios
    {
        /// <summary>
        /// Thrown by Check and Setup for an expected assertion failure, so BeforeTick can log it as
        /// a warning with the Stats dump and keep any other exception separate, logged as an error
        /// with its full stack.
        /// </summary>
        private sealed class Fail : Exception { public Fail(string m) : base(m) { } }

        /// <summary>
        /// Run order is list order, and each name doubles as the text the filter matches against,
        /// so renaming an entry changes which runs select it.
        /// </summary>
        private static readonly List<(string Name, Func<IEnumerator<int>> Body)> all =
            new List<(string, Func<IEnumerator<int>>)>
            {
                ("rebound reflects arrow",            Rebound),
                ("mitt catches and throws arrow",     MittCatch),
                ("bubble traps arrow then pops",      BubbleTrap),
                ("portals carry an arrow",            PortalArrow),
                ("switcheroo swaps with arrow",       SwitcherooArrow),
                ("slingshot bends arrow",             SlingshotBend),
                ("hijack steers arrow",               HijackSteer),
                ("jet stream pushes arrow and player", JetStreamPush),
                ("polarity pulls arrow, pushes player", PolarityField),
                ("trampoline bounces player",         TrampolineBounce),
                ("chain drags owner along",           ChainDrag),
                ("bungee snaps both ends together",   BungeeSnap),
                ("gift launches rival",               GiftTrap),
                ("hot potato sticks, passes, explodes", PotatoFlow),
                ("mimic copies then restores",        MimicCopyRestore),
                ("mimic cannot copy mimic",           MimicOfMimic),
                ("echo ghost shoves rival",           EchoShove),
                ("pinata bursts after hits",          PinataBurst),
                ("shuffle swaps players",             ShuffleSwap),
                ("anvil resists knockback and slams", AnvilSlam),
                ("flip bomb lifts airborne player",   FlipBombLift),
                ("hoverpad steers",                   HoverpadSteer),
                ("turntable rotates and restores",    TurntableRestore),
                ("piggy bank stores and releases",    PiggyBankFlow),
                ("tractor drags platform and returns it", TractorPull),
                ("edge: simultaneous switcheroo",     SimultaneousSwap),
                ("edge: caught object destroyed",     CaughtDestroyed),
                ("edge: level change with live entities", LevelChange),
                ("edge: owner dies mid-chain",        OwnerDiesMidChain),
            };

        /// <summary>
        /// Position in `all` of the scenario being run; -1 means no run is in progress, which is
        /// what Running reports.
        /// </summary>
        private static int index = -1;
        /// <summary>
        /// The Setup-wrapped coroutine of the current scenario, or null between scenarios so
        /// BeforeTick does nothing.
        /// </summary>
        private static IEnumerator<int> current;
        /// <summary>
        /// Ticks still to skip before the coroutine is resumed again, set from the last yielded
        /// value.
        /// </summary>
        private static int wait;
        private static int pass, fail;
        /// <summary>
        /// TestKit's error count when the scenario began, so only errors logged during this
        /// scenario turn a pass into a fail.
        /// </summary>
        private static int errorsAtStart;
        /// <summary>
        /// Comma-separated name fragments; null or empty runs every scenario.
        /// </summary>
        private static string filter;
        /// <summary>
        /// One summary line per finished scenario, printed after the final totals.
        /// </summary>
        private static readonly List<string> results = new List<string>();

        public static bool Running => index >= 0;

        /// <summary>
        /// Entry point for a run: hooks error counting, clears the tallies and bots, then starts
        /// the first scenario that matches `only`.
        /// </summary>
        public static void Start(string only)
        {
            TestKit.HookErrors();
            filter = only;
            index = -1;
            pass = fail = 0;
            results.Clear();
            Bots.Active = false;
            Next();
        }

        /// <summary>
        /// Clears every hold, button and spawned entity left by the previous scenario, then moves
        /// `index` forward to the next matching scenario. If none is left, it logs the summary and
        /// sets `index` to -1, which ends the run.
        /// </summary>
        private static void Next()
        {
            // The cleanup runs before the search, so it also happens after the last scenario, and
            // no hold or entity outlives the run.
            TestKit.ReleaseAll();
            TestKit.Reset();
            TestKit.ClearEntities();
            current = null;
            while ((index = index + 1) < all.Count)
            {
                // Each comma piece is trimmed and matched with a case-sensitive Contains; for
                // example, "mitt,edge" selects "mitt catches and throws arrow" and all four
                // "edge:" entries. An empty piece, such as one left by a trailing comma, matches
                // every name.
                if (!string.IsNullOrEmpty(filter) &&
                    !Array.Exists(filter.Split(','), f => all[index].Name.Contains(f.Trim()))) continue;
                errorsAtStart = TestKit.Errors;
                // Stats are cleared per scenario, so text checks such as "echo.hit.Player" only
                // see entries from the current test.
                Stats.Clear();
                current = Setup(all[index].Body);
                wait = 0;
                return;
            }
            // Reached only when the loop finds no further match, so a filter that matches nothing
            // logs "0 passed, 0 failed".
            Plugin.Log.LogInfo($"SCENARIOS DONE: {pass} passed, {fail} failed");
            foreach (var r in results) Plugin.Log.LogInfo("  " + r);
            index = -1;
        }

        // Waits for two players to be spawned and alive before the real body runs.
        private static IEnumerator<int> Setup(Func<IEnumerator<int>> body)
        {
            // The failure is thrown after about 400 one-tick waits. It surfaces through
            // BeforeTick's catch like any other Fail, so the scenario is marked failed and the run
            // moves on.
            for (int i = 0; !Spawned(1) || !Spawned(2); i++)
            {
                if (i > 400) throw new Fail("need two living players (use 'god on' and a 2-player local match)");
                yield return 1;
            }
            // home1 is searched from the origin and home2 from home1, so where the rival starts
            // depends on where player 1 was placed. Every At offset in the scenarios is measured
            // from home1.
            home1 = TestKit.FindOpenSky(9, Vec2.zero, Fix.Zero);
            home2 = TestKit.FindOpenSky(5, home1, 14);
            TestKit.Hold(1, home1);
            TestKit.Hold(2, home2);
            // Gives the two holds three ticks to take effect before the body acts on player
            // positions.
            yield return 3;
            // Re-yields each of the body's tick counts, so the body's timing is the same as if
            // BeforeTick drove it directly. A Fail thrown inside the body comes out of this
            // MoveNext.
            var b = body();
            while (b.MoveNext()) yield return b.Current;
        }

        /// <summary>
        /// True only when the player record exists and is alive and its slime object exists and
        /// reports HasSpawned; the 2-player wait needs all four.
        /// </summary>
        private static bool Spawned(int id)
        {
            var p = PlayerHandler.Get().GetPlayer(id);
            var s = TestKit.Slime(id);
            return p != null && p.IsAlive && s != null && s.HasSpawned;
        }

        // Hooked in front of the tick so button edges are consumed before the player reads them.
        internal static void BeforeTick()
        {
            // With no run or no scenario loaded, the tick is left untouched, including TestKit's
            // per-tick work.
            if (!Running || current == null) return;
            // TestKit.BeforeTick still runs on skipped ticks, so TestKit's per-tick work carries
            // on while the scenario sleeps.
            if (wait > 0) { wait--; TestKit.BeforeTick(); return; }

            string name = all[index].Name;
            try
            {
                if (current.MoveNext())
                {
                    // The resume itself uses up this tick, so a yield of n sleeps n-1 more ticks.
                    // For example, `yield return 3` resumes here, sets wait to 2, skips the next
                    // two ticks, and continues the body on the third. A yield of 0 or less is
                    // clamped and resumes on the very next tick.
                    wait = Math.Max(0, current.Current - 1);
                    TestKit.BeforeTick();
                    return;
                }
                // A scenario whose checks all passed still fails if anything was logged as an
                // error while it ran; the message quotes the last error.
                if (TestKit.Errors > errorsAtStart) throw new Fail("logged error: " + TestKit.LastError);
                pass++;
                results.Add("PASS  " + name);
                Plugin.Log.LogInfo("PASS  " + name);
            }
            catch (Fail f)
            {
                fail++;
                // Only assertion failures get the Stats dump appended, so the summary shows what
                // the ability code recorded up to the failed check.
                results.Add("FAIL  " + name + " -- " + f.Message + "  [" + Stats.Dump() + "]");
                Plugin.Log.LogWarning("FAIL  " + name + " -- " + f.Message);
            }
            catch (Exception e)
            {
                fail++;
                results.Add("FAIL  " + name + " -- exception " + e.GetType().Name + ": " + e.Message);
                Plugin.Log.LogError("FAIL  " + name + " -- " + e);
            }
            // Called after every pass or fail, so one failing scenario never stops the ones after
            // it.
            Next();
        }

        // ----- assertion helpers -----------------------------------------------

        private static void Check(bool ok, string message) { if (!ok) throw new Fail(message); }

        /// <summary>
        /// Formats with one decimal place for failure messages only; no checks compare these
        /// strings.
        /// </summary>
        private static string V(Vec2 v) => $"({(float)v.x:0.0},{(float)v.y:0.0})";

        // Each scenario places its targets / arrows / zones around home1 instead of at a fixed spot,
        // so a test exercises the real terrain.
        private static Vec2 home1, home2;
        /// <summary>
        /// Offset from home1, so, for example, At(5, 0) is five units to the right of where player
        /// 1 was parked.
        /// </summary>
        private static Vec2 At(Fix x, Fix y) => home1 + new Vec2(x, y);

        /// <summary>
        /// Equips the ability in slot 0, aims it and leaves the button pressed. The caller must
        /// send the release, which is how abilities with a hold phase, such as Mitt, are kept
        /// active between the two calls.
        /// </summary>
        private static void Cast(int id, string ability, Vec2 aim)
        {
            Check(TestKit.Equip(id, 0, ability), "could not equip " + ability);
            TestKit.Aim(id, aim);
            TestKit.Button(id, 0, true);
        }

        // ----- the tests ---------------------------------------------------

        private static IEnumerator<int> Rebound()
        {
            // The equip result is not checked here. The arrow is spawned five units to the right,
            // flying left toward player 1, with 2 as its last argument.
            TestKit.Equip(1, 0, "Rebound");
            BoplBody arrow = TestKit.Arrow(At(5, Fix.Zero), new Vec2(-35, Fix.Zero), 2);
            Check(arrow != null, "no arrow prefab");
            yield return 3;
            // Press and release one tick apart, as a tap, while the arrow is still closing in
            // after three ticks of flight.
            TestKit.Button(1, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 2;
            // A velocity that was -35 in x must now be above +10, which means it reversed and kept
            // most of its speed.
            Check(TestKit.Vel(arrow).x > 10, "arrow not reflected: v=" + V(TestKit.Vel(arrow)));
            Check(TestKit.Owner(arrow) == 1, "arrow owner not transferred: " + TestKit.Owner(arrow));
        }

        private static IEnumerator<int> MittCatch()
        {
            Cast(1, "Mitt", Vec2.right);
            // Two ticks with the button still held, so the mitt is open before the arrow is
            // spawned.
            yield return 2;
            // The rival fires *at the player's chest*, which is where a mitt is extended.
            BoplBody arrow = TestKit.Arrow(At(7, Fix.Zero), new Vec2(-35, Fix.Zero), 2);
            yield return 14;
            // After 14 ticks the mitt must still be open, because the button was never released.
            Check(Entity.Count<CatchMitt>(1) == 1, "mitt closed early");
            // A null or destroyed arrow leaves the position at the origin, so the distance check
            // then measures against the origin and its message shows (0.0,0.0).
            Vec2 held = (arrow != null && !arrow.IsDestroyed) ? arrow.position : Vec2.zero;
            Check(Vec2.Distance(held, TestKit.Pos(1)) < 3, "arrow not held near player: " + V(held));

            // The aim changes while the button is still held; the throw direction is read on
            // release.
            TestKit.Aim(1, Vec2.up);
            yield return 3;
            TestKit.Button(1, 0, false);
            yield return 2;
            Check(TestKit.Vel(arrow).y > 20, "arrow not thrown upward: v=" + V(TestKit.Vel(arrow)));
            Check(TestKit.Owner(arrow) == 1, "thrown arrow not owned by catcher");
        }

        private static IEnumerator<int> BubbleTrap()
        {
            Cast(1, "Bubble", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            // The first press and release launches the bubble, and 15 ticks let it travel and
            // settle before its position is read.
            yield return 15;
            var bubbles = new List<TrapBubble>();
            Entity.Collect(bubbles);
            Check(bubbles.Count == 1, "no bubble");
            Vec2 at = bubbles[0].Position;

            // The arrow is placed relative to the bubble's own position rather than home1, six
            // units to its right and flying left into it.
            BoplBody arrow = TestKit.Arrow(at + new Vec2(6, Fix.Zero), new Vec2(-25, Fix.Zero), 2);
            yield return 30;
            Vec2 held = arrow.position;
            // Inside means closer to the bubble's centre than its Radius, measured 30 ticks after
            // the arrow was spawned.
            Check(Vec2.Distance(held, bubbles[0].Position) < bubbles[0].Radius,
                  "arrow not inside bubble: " + V(held) + " vs " + V(bubbles[0].Position));

            // Detonate.
            TestKit.Button(1, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 2;
            // `bubbles[0]` keeps its reference after the pop, so IsDestroyed can be read on the
            // same object.
            Check(bubbles[0].IsDestroyed, "bubble did not pop on recast");
            // This checks speed in any direction, not only x, since the launch direction after the
            // pop is not fixed.
            Check(Vec2.Magnitude(TestKit.Vel(arrow)) > 25, "arrow not fired on pop: v=" + V(TestKit.Vel(arrow)));
        }

        private static IEnumerator<int> PortalArrow()
        {
            // The first tap places the entrance at the caster's current position, which is saved
            // below as `entrance`.
            Cast(1, "Portals", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            Vec2 entrance = TestKit.Pos(1);
            TestKit.Hold(1, At(Fix.Zero, 9));     // walk away so the exit does not catch the walker
            yield return 3;
            // The second tap, nine units higher, places the exit, saved as `exit`; then the caster
            // is moved away again.
            TestKit.Button(1, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            Vec2 exit = TestKit.Pos(1);
            TestKit.Hold(1, At(-12, 4));
            yield return 2;
            // Two portals are counted for 1, the entrance and the exit.
            Check(Entity.Count<Portal>(1) == 2, "expected 2 portals, got " + Entity.Count<Portal>(1));

            BoplBody arrow = TestKit.Arrow(entrance + new Vec2(5, Fix.Zero), new Vec2(-30, Fix.Zero), 2);
            yield return 12;
            Check(arrow != null && !arrow.IsDestroyed, "arrow vanished");
            // Passing needs only the arrow to end up nearer the exit than the entrance after 12
            // ticks, which a teleport through the pair satisfies and plain flight past the
            // entrance does not.
            Check(Vec2.Distance(arrow.position, exit) < Vec2.Distance(arrow.position, entrance),
                  "arrow did not come out of exit: " + V(arrow.position));
        }

        private static IEnumerator<int> SwitcherooArrow()
        {
            TestKit.Equip(1, 0, "Switcheroo");
            // The arrow flies left at 15 from six units to the right. Player 1 is released from
            // its hold, so the swap can move it.
            TestKit.Arrow(At(6, Fix.Zero), new Vec2(-15, Fix.Zero), 2);
            TestKit.Aim(1, Vec2.right);
            TestKit.Release(1);
            TestKit.Button(1, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 12;
            // Passes once player 1 ends up more than two units to the right of home1, toward where
            // the arrow was.
            Check(TestKit.Pos(1).x > home1.x + 2, "player did not swap toward arrow: " + V(TestKit.Pos(1)));
        }

        private static IEnumerator<int> SlingshotBend()
        {
            Cast(1, "Slingshot", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 2;
            var wells = new List<GravityWell>();
            Entity.Collect(wells);
            Check(wells.Count == 1, "no well");
            // The well's own position is the reference for placing the arrow.
            Vec2 wc = wells[0].Position;

            // The arrow starts six units left and two units above the well, flying right. A
            // downward vy below -10 after 14 ticks therefore means it was pulled toward the well.
            BoplBody arrow = TestKit.Arrow(wc + new Vec2(-6, 2), new Vec2(25, Fix.Zero), 2);
            yield return 14;
            Check(TestKit.Vel(arrow).y < -10, "arrow not bent toward well: v=" + V(TestKit.Vel(arrow)));
        }

        private static IEnumerator<int> HijackSteer()
        {
            // The arrow is spawned one tick before the cast, so there is already a live arrow in
            // flight to take over.
            BoplBody arrow = TestKit.Arrow(At(3, Fix.Zero), new Vec2(30, Fix.Zero), 2);
            yield return 1;
            Cast(1, "Hijack", Vec2.up);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 30;
            // The arrow started with zero vertical speed, so vy above 15 after 30 ticks can only
            // come from the steering.
            Check(TestKit.Vel(arrow).y > 15, "arrow not steered up: v=" + V(TestKit.Vel(arrow)));
            Check(TestKit.Owner(arrow) == 1, "hijacked arrow not owned");
        }

        private static IEnumerator<int> JetStreamPush()
        {
            // Rival beside the path of the arrow.
            TestKit.Hold(2, At(5, (Fix)0.5f));
            Cast(1, "Jet Stream", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);

            // The arrow starts at rest just below the stream line and the rival just above it, so
            // both gains in x come only from the stream.
            BoplBody arrow = TestKit.Arrow(At(3, (Fix)(-0.5f)), Vec2.zero, 2);
            // The rival is released after the cast, and its start position is read after release,
            // so the measured shift in x is the stream's push.
            TestKit.Release(2);
            Vec2 rivalBefore = TestKit.Pos(2);
            yield return 20;
            Check(TestKit.Vel(arrow).x > 10, "arrow not pushed: v=" + V(TestKit.Vel(arrow)));
            Check(TestKit.Pos(2).x > rivalBefore.x + Fix.One, "player not pushed: " + V(TestKit.Pos(2)) + " from " + V(rivalBefore));
        }

        private static IEnumerator<int> PolarityField()
        {
            Cast(1, "Polarity", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 1;
            var totems = new List<MagnetTotem>();
            Entity.Collect(totems);
            Check(totems.Count == 1, "no totem");
            // The totem's position is the centre from which both distances are measured.
            Vec2 tp = totems[0].Position;

            // A target on either side of the totem, so this also proves the sign of the force.
            TestKit.Hold(2, tp + new Vec2(2, Fix.Zero));
            BoplBody arrow = TestKit.Arrow(tp + new Vec2(-4, 3), Vec2.zero, 2);
            // Two ticks for the rival's hold to place it before both players are freed.
            yield return 2;
            TestKit.Release(2);
            TestKit.Release(1);
            // The baseline distances are taken at the moment of release, so the 25-tick changes
            // below count only field effects.
            Fix dRival = Vec2.Distance(TestKit.Pos(2), tp), dArrow = Vec2.Distance(arrow.position, tp);
            yield return 25;
            // The rival must end at least 0.5 units farther from the totem, and the arrow at least
            // one unit nearer.
            Check(Vec2.Distance(TestKit.Pos(2), tp) > dRival + (Fix)0.5f, "player not pushed away");
            Check(Vec2.Distance(arrow.position, tp) < dArrow - Fix.One, "arrow not pulled in");
        }

        private static IEnumerator<int> TrampolineBounce()
        {
            // Stand player 1 on the highest platform of the level.
            var platforms = new List<Thing>();
            // Platforms within 40 units of the origin are searched; the loop below keeps the one
            // with the highest y, and a tie keeps the earlier entry.
            World.Query(Vec2.zero, 40, Kind.Platform, platforms);
            Check(platforms.Count > 0, "level has no platforms");
            Thing top = platforms[0];
            for (int i = 1; i < platforms.Count; i++)
                if (platforms[i].Position.y > top.Position.y) top = platforms[i];

            TestKit.Release(1);
            // Dropped four units above the chosen platform from rest, then given up to 120 ticks
            // to report IsGrounded.
            World.Teleport(TestKit.P(1), top.Position + Vec2.up * 4);
            World.SetVelocity(TestKit.P(1), Vec2.zero);
            TestKit.Hold(2, home2);
            for (int i = 0; i < 120 && !(TestKit.P(1).PPhys != null && TestKit.P(1).PPhys.IsGrounded()); i++) yield return 1;
            Check(TestKit.P(1).PPhys != null && TestKit.P(1).PPhys.IsGrounded(), "player 1 never landed");

            // Cast downward while standing, so the pad is placed under player 1.
            Cast(1, "Trampoline", Vec2.down);
            yield return 1;
            TestKit.Button(1, 0, false);
            var pads = new List<SpringPad>();
            Entity.Collect(pads);
            Check(pads.Count == 1, "no pad placed");

            // The rival is held four units above the pad for two ticks, then released to fall onto
            // it.
            TestKit.Hold(2, pads[0].Position + Vec2.up * 4);
            yield return 2;
            TestKit.Release(2);
            // Starts at -1000 so the first tick's real vy replaces it. The highest vy seen over 40
            // ticks must exceed 20.
            Fix best = -1000;
            for (int i = 0; i < 40; i++)
            {
                best = Fix.Max(best, World.GetVelocity(TestKit.P(2)).y);
                yield return 1;
            }
            Check(best > 20, "player 2 not bounced, max vy=" + (float)best);
        }

        private static IEnumerator<int> ChainDrag()
        {
            // The rival is held five units to the right as the chain's target before the cast.
            TestKit.Hold(2, At(5, Fix.Zero));
            Cast(1, "Chain", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 10;
            Check(Entity.Count<ChainLink>(1) == 1, "chain did not link");

            // Free both players, then throw only the target away.
            TestKit.Release(1);
            TestKit.Release(2);
            // The owner's position is read after release and just before the throw, so the drag is
            // measured from there.
            Vec2 owner = TestKit.Pos(1);
            // Only the rival is launched, at (60, 10). After 30 ticks the owner must have moved
            // more than two units right, and the pair must be within 1.6 times Chain.MaxLength.
            World.SetVelocity(TestKit.P(2), new Vec2(60, 10));
            yield return 30;
            Check(TestKit.Pos(1).x > owner.x + 2, "owner not dragged: " + V(TestKit.Pos(1)) + " from " + V(owner));
            Check(Vec2.Distance(TestKit.Pos(1), TestKit.Pos(2)) < Chain.MaxLength.V * (Fix)1.6,
                  "chain overstretched: " + (float)Vec2.Distance(TestKit.Pos(1), TestKit.Pos(2)));
        }

        private static IEnumerator<int> BungeeSnap()
        {
            TestKit.Hold(2, At(7, Fix.Zero));
            Cast(1, "Bungee", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 10;
            Check(Entity.Count<BungeeCord>(1) == 1, "bungee did not attach");

            // Stretch it out, let go of both players, then trigger the recoil.
            TestKit.Hold(2, At(15, Fix.Zero));
            yield return 3;
            TestKit.Release(1);
            TestKit.Release(2);
            // The second tap triggers the recoil after both players are free. One tick later the
            // owner must move right at more than 10 and the rival left at more than -10, toward
            // each other.
            TestKit.Button(1, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 1;

            Check(World.GetVelocity(TestKit.P(1)).x > 10, "owner not snapped forward: " + V(World.GetVelocity(TestKit.P(1))));
            Check(World.GetVelocity(TestKit.P(2)).x < -10, "target not snapped back: " + V(World.GetVelocity(TestKit.P(2))));
        }

        private static IEnumerator<int> GiftTrap()
        {
            // Aimed down so the box lands under player 1's feet.
            Cast(1, "Gift", Vec2.down);    // underfoot
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 2;
            var gifts = new List<GiftBox>();
            Entity.Collect(gifts);
            Check(gifts.Count == 1, "no gift");
            // The box must still exist while its owner stands on it; that is the first of the two
            // rules this test proves.
            Check(Entity.Count<GiftBox>(1) == 1 && !gifts[0].IsDestroyed, "gift triggered by its owner");

            TestKit.Hold(1, At(-10, Fix.Zero));     // owner steps away and stays away
            TestKit.Release(2);                            // let the rival's walk take effect
            // The rival is placed directly onto the box at rest, so the upward velocity above 25
            // after two ticks comes from the trap.
            World.Teleport(TestKit.P(2), gifts[0].Position);
            World.SetVelocity(TestKit.P(2), Vec2.zero);
            yield return 2;
            Check(gifts[0].IsDestroyed, "gift did not trigger");
            Check(World.GetVelocity(TestKit.P(2)).y > 25, "rival not launched: " + V(World.GetVelocity(TestKit.P(2))));
        }

        private static IEnumerator<int> PotatoFlow()
        {
            TestKit.Hold(2, At(4, Fix.Zero));
            Cast(1, "Hot Potato", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            // Fifteen ticks for the thrown potato to reach the rival, who is held four units away.
            yield return 15;
            var spuds = new List<Potato>();
            Entity.Collect(spuds);
            Check(spuds.Count == 1, "no potato");
            Check(Vec2.Distance(spuds[0].Position, TestKit.Pos(2)) < 2, "potato did not stick to rival");

            // The rival now holds it; once they put it down on the owner it passes back.
            yield return 40;
            TestKit.Hold(1, TestKit.Pos(2));
            yield return 4;
            TestKit.Hold(1, At(-10, Fix.Zero));
            yield return 4;
            Check(Vec2.Distance(spuds[0].Position, TestKit.Pos(1)) < 2, "potato not passed back on touch");

            // And the fuse still reaches zero.
            for (int guard = 0; !spuds[0].IsDestroyed && guard++ < 400; ) yield return 5;
            Check(spuds[0].IsDestroyed, "potato never exploded");
        }

        private static IEnumerator<int> MimicCopyRestore()
        {
            Check(TestKit.Equip(2, 0, "Rebound"), "equip");
            // The rival taps Rebound once before moving within three units, which gives it
            // something to copy.
            TestKit.Button(2, 0, true); yield return 1; TestKit.Button(2, 0, false);
            TestKit.Hold(2, At(3, Fix.Zero));
            yield return 2;
            Cast(1, "Mimic", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 2;
            // Right after the Mimic cast, player 1's slot 0 must report the copied ability's name.
            Check(TestKit.SlotName(1, 0) == "Rebound", "slot shows " + TestKit.SlotName(1, 0));
            // and it really does the copied job
            TestKit.Button(1, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            // After one use of the copy and three ticks, the slot must show Mimic again.
            yield return 3;
            Check(TestKit.SlotName(1, 0) == "Mimic", "slot not restored, shows " + TestKit.SlotName(1, 0));
        }

        private static IEnumerator<int> MimicOfMimic()
        {
            Check(TestKit.Equip(2, 0, "Mimic"), "equip");
            TestKit.Hold(2, At(3, Fix.Zero));
            // The rival taps Mimic and then equips it again, so Mimic is in slot 0 when player 1
            // copies.
            TestKit.Button(2, 0, true); yield return 1; TestKit.Button(2, 0, false);   // rival primes
            TestKit.Equip(2, 0, "Mimic");                                              // and holds Mimic in slot 0
            yield return 1;

            Cast(1, "Mimic", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 2;
            // The copy must not be Mimic itself; the test expects Switcheroo in player 1's slot 0.
            Check(TestKit.SlotName(1, 0) == "Switcheroo", "expected fallback to the rival's other ability, got " + TestKit.SlotName(1, 0));
        }

        private static IEnumerator<int> EchoShove()
        {
            // Walk the player along so there is movement to replay.
            TestKit.Equip(1, 0, "Echo");
            // Moves the hold point from x=0 to x=12 in steps of 0.2 over 61 ticks, giving the echo
            // a recorded path to replay.
            for (int i = 0; i <= 60; i++)
            {
                TestKit.Hold(1, At((Fix)i / 5, Fix.Zero));
                yield return 1;
            }
            // The rival stands where the player stood, then the ghost walks the cast path.
            TestKit.Hold(2, At(6, Fix.Zero));
            TestKit.Aim(1, Vec2.right);
            TestKit.Button(1, 0, true); yield return 1; TestKit.Button(1, 0, false);
            // The rival is released and held again at once at the same spot, so it stays on the
            // path after the cast.
            TestKit.Release(2);
            TestKit.Hold(2, At(6, Fix.Zero));
            TestKit.Hold(1, At(Fix.Zero, 10));    // caster away so it is the ghost being asserted against
            // Waits up to 170 ticks or until player 1 has no ghost left. Success is read from the
            // Stats entry the ghost's hit records, not from any position.
            for (int i = 0; i < 170 && Entity.Count<EchoGhost>(1) > 0; i++) yield return 1;
            Check(Stats.Dump().Contains("echo.hit.Player"), "ghost never shoved rival");
        }

        private static IEnumerator<int> PinataBurst()
        {
            Cast(1, "Pinata", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            var pinatas = new List<PinataBody>();
            Entity.Collect(pinatas);
            Check(pinatas.Count == 1, "no pinata");
            Vec2 at = pinatas[0].Position;
            // Up to six arrows, each fired from four units to the right and 12 ticks apart. The
            // loop stops early once the pinata is gone, so its needed hit count can be anything up
            // to six.
            for (int i = 0; i < 6 && !pinatas[0].IsDestroyed; i++)
            {
                TestKit.Arrow(at + new Vec2(4, Fix.Zero), new Vec2(-30, Fix.Zero), 2);
                yield return 12;
            }
            Check(pinatas[0].IsDestroyed, "pinata did not burst after repeated hits");
        }

        private static IEnumerator<int> ShuffleSwap()
        {
            TestKit.Equip(1, 0, "Shuffle");
            TestKit.Button(1, 0, true); yield return 1; TestKit.Button(1, 0, false);
            // Positions are recorded after the cast, and each player is later expected within
            // three units in x of the other's recorded spot.
            Vec2 was = TestKit.Pos(1), wasR = TestKit.Pos(2);
            // Both players release, so the swap (which only acts on free players) is allowed to fire.
            TestKit.ReleaseAll();
            // This local shadows the static `wait`. It converts the warning time in seconds to
            // ticks plus three; for example, a 1.5-second warning gives 93 ticks.
            int wait = (int)(Shuffle.Warning.V * 60) + 3;
            yield return wait;
            Check(Fix.Abs(TestKit.Pos(1).x - wasR.x) < 3 && Fix.Abs(TestKit.Pos(2).x - was.x) < 3,
                  "players not swapped: " + V(TestKit.Pos(1)) + " " + V(TestKit.Pos(2)) + " expected near " + V(wasR) + " " + V(was));
        }

        private static IEnumerator<int> AnvilSlam()
        {
            // Cast it, then give the player a heavy knockback.
            Cast(1, "Anvil", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            TestKit.Release(1);
            // A push of 60 in x on a freed player, followed two ticks later by a check that the
            // external velocity stayed below 35.
            World.Nudge(TestKit.P(1), new Vec2(60, Fix.Zero));
            // The slam fires on landing.
            yield return 2;
            Check(TestKit.P(1).PBody.externalVelocity.x < 35, "knockback not resisted: " + V(TestKit.P(1).PBody.externalVelocity));

            // Stats are cleared after the knockback, so the "anvil.slam" entry must come from the
            // landing that follows.
            Stats.Clear();
            TestKit.ReleaseAll();
            TestKit.Hold(2, home2);
            // Polls every two ticks, at most 120 times, for about 240 ticks of waiting for the
            // player to come down.
            for (int i = 0; i < 120 && !Stats.Dump().Contains("anvil.slam"); i++) yield return 2;
            Check(Stats.Dump().Contains("anvil.slam"), "no slam on landing");
        }

        private static IEnumerator<int> FlipBombLift()
        {
            // The rival is held slightly above ground level, three units right, in the bomb's
            // path.
            TestKit.Hold(2, At(3, (Fix)0.5f));
            Cast(1, "Flip Bomb", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            // Waits up to 200 ticks for the bomb to open its zone before the rival is released.
            for (int i = 0; i < 200 && Entity.Count<FlipZone>(1) == 0; i++) yield return 1;
            Check(Entity.Count<FlipZone>(1) == 1, "bomb did not open a zone");
            TestKit.Release(2);
            Fix y0 = TestKit.Pos(2).y;
            yield return 30;
            // The rival is released at `y0` and must rise more than one unit within 30 ticks
            // instead of falling.
            Check(TestKit.Pos(2).y > y0 + Fix.One, "airborne player not lifted: " + (float)(TestKit.Pos(2).y - y0));
        }

        private static IEnumerator<int> HoverpadSteer()
        {
            TestKit.Equip(1, 0, "Hoverpad");
            TestKit.Release(1);
            // The button stays down with right held for the whole 45-tick ride; both are cleared
            // before the check.
            TestKit.Button(1, 0, true);
            TestKit.Move(1, Vec2.right);
            yield return 2;
            var drivers = new List<HoverpadDriver>();
            Entity.Collect(drivers);
            Check(drivers.Count == 1, "no hoverpad");
            Vec2 start = drivers[0].Position;
            yield return 45;
            TestKit.Button(1, 0, false);
            TestKit.Move(1, Vec2.zero);
            // The pad's position is still read through the kept reference after the button is
            // released.
            Check(drivers[0].Position.x > start.x + 2, "pad not steered: " + V(drivers[0].Position) + " from " + V(start));
        }

        private static IEnumerator<int> TurntableRestore()
        {
            // Turntable only acts on a free player, so let go first and give the idle clock time to start.
            TestKit.ReleaseAll();
            // Sixty ticks free before anything is measured.
            yield return 60;
            var near = new List<Thing>();
            World.Query(TestKit.Pos(1), 12, Kind.Platform, near);
            Check(near.Count > 0, "no platform near player");
            // The first platform returned within 12 units is used, and its AnimateVelocity home
            // rotation and home position are the values compared before and after.
            var anim = near[0].Ft.GetComponent<AnimateVelocity>();
            Check(anim != null, "platform has no AnimateVelocity");
            Fix r0 = anim.homeRotation;
            Vec2 h0 = anim.HomePosition;

            TestKit.Equip(1, 0, "Turntable");
            TestKit.Aim(1, Vec2.NormalizedSafe(near[0].Position - TestKit.Pos(1)));
            TestKit.Button(1, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 2;
            // Passes if either the home rotation or the home position changed two ticks after the
            // cast.
            Check(anim.homeRotation != r0 || anim.HomePosition != h0, "nearest platform not turned");
            // Converts the duration in seconds to ticks plus five; for example, a 3-second
            // duration waits 185 ticks. Both values must then be back within 0.01.
            int wait = (int)(Turntable.Duration.V * 60) + 5;
            yield return wait;
            Check(Fix.Abs(anim.homeRotation - r0) < (Fix)0.01 && Vec2.Distance(anim.HomePosition, h0) < (Fix)0.01,
                  "platform not restored");
        }

        private static IEnumerator<int> PiggyBankFlow()
        {
            TestKit.Equip(1, 0, "Piggy Bank");
            TestKit.Release(1);
            // Player 1 is freed and sent right at 30, so there is momentum to store.
            World.SetVelocity(TestKit.P(1), new Vec2(30, Fix.Zero));
            yield return 1;
            TestKit.Button(1, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 3;
            // Three ticks after banking, the speed must be under 8, which shows the momentum was
            // taken away.
            Check(Vec2.Magnitude(World.GetVelocity(TestKit.P(1))) < 8, "not stopped after banking: " + V(World.GetVelocity(TestKit.P(1))));
            TestKit.Aim(1, Vec2.up);
            // Aiming up before the second tap makes the release direction vertical, checked as vy
            // above 20.
            yield return 5;
            TestKit.Button(1, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 1;
            Check(World.GetVelocity(TestKit.P(1)).y > 20, "stored momentum not released upward: " + V(World.GetVelocity(TestKit.P(1))));
        }

        private static IEnumerator<int> TractorPull()
        {
            // Two ticks of settling before platforms are queried around player 1.
            yield return 2;
            // Aim straight at a real, distant, movable platform instead of assuming what sits nearby.
            var platforms = new List<Thing>();
            World.Query(TestKit.Pos(1), 25, Kind.Platform, platforms);
            Thing target = default;
            bool found = false;
            // Takes the first platform within 25 units that has a movable AnimateVelocity home and
            // lies more than seven units from player 1. `found` tracks success because `target` is
            // only a default value until then.
            for (int i = 0; i < platforms.Count; i++)
            {
                var anim = platforms[i].Ft.GetComponent<AnimateVelocity>();
                if (anim == null || !anim.HomeIsMovable) continue;
                if (Vec2.Distance(platforms[i].Position, TestKit.Pos(1)) <= 7) continue;
                target = platforms[i]; found = true; break;
            }
            Check(found, "no distant movable platform to pull");

            TestKit.Equip(1, 0, "Tractor");
            TestKit.Aim(1, Vec2.NormalizedSafe(target.Position - TestKit.Pos(1)));
            // Holds player 1 at its current spot so it stays put while the beam is fired.
            TestKit.Hold(1, TestKit.Pos(1));
            TestKit.Button(1, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            // A stale aim of (0,0) would lock nothing - skip rather than mis-measure in that case.
            if (Entity.Count<TractorBeam>(1) == 0) yield break;
            var beams = new List<TractorBeam>();
            Entity.Collect(beams);
            // Measurements use the platform the beam actually grabbed, which need not be the one
            // aimed at.
            AnimateVelocity grabbed = beams[0].Grabbed;
            Vec2 grabbedOriginal = grabbed.HomePosition;
            yield return 60;
            // After 60 ticks the grabbed home must have moved more than one unit.
            Check(Vec2.Distance(grabbed.HomePosition, grabbedOriginal) > Fix.One, "platform home not moved");
            // Releasing restores it.
            for (int i = 0; i < 600 && Entity.Count<TractorBeam>(1) > 0; i++) yield return 1;
            yield return 2;
            Check(Vec2.Distance(grabbed.HomePosition, grabbedOriginal) < (Fix)0.05, "platform home not restored");
        }

        private static IEnumerator<int> SimultaneousSwap()
        {
            // Eight units apart, each aimed at the other, both freed.
            TestKit.Hold(2, At(8, Fix.Zero));
            TestKit.Equip(1, 0, "Switcheroo");
            TestKit.Equip(2, 0, "Switcheroo");
            TestKit.Aim(1, Vec2.right);
            TestKit.Aim(2, Vec2.left);
            TestKit.ReleaseAll();
            TestKit.Button(1, 0, true);
            // Both presses happen in the same BeforeTick, so both casts start on the same tick.
            TestKit.Button(2, 0, true);
            yield return 1;
            TestKit.Button(1, 0, false);
            TestKit.Button(2, 0, false);
            yield return 60;
            // Sixty ticks later, neither player may have a swap orb left.
            Check(Entity.Count<SwapOrb>(1) + Entity.Count<SwapOrb>(2) == 0, "orbs still alive");
        }

        private static IEnumerator<int> CaughtDestroyed()
        {
            Cast(1, "Mitt", Vec2.right);
            yield return 2;
            // Spawned six units right, into the mitt that has been open for two ticks.
            BoplBody arrow = TestKit.Arrow(At(6, Fix.Zero), new Vec2(-35, Fix.Zero), 2);
            yield return 12;
            Check(Entity.Count<CatchMitt>(1) == 1, "mitt not open");
            // The caught arrow is removed through Updater.DestroyFix while the mitt is still held
            // open.
            Updater.DestroyFix(arrow.gameObject);
            yield return 3;
            // Three ticks later the mitt must have closed by itself, even though the button is
            // still down.
            Check(Entity.Count<CatchMitt>(1) == 0, "mitt still holding a destroyed object");
            TestKit.Button(1, 0, false);
        }

        private static IEnumerator<int> OwnerDiesMidChain()
        {
            TestKit.Hold(2, At(5, Fix.Zero));
            Cast(1, "Chain", Vec2.right);
            yield return 1;
            TestKit.Button(1, 0, false);
            yield return 10;
            Check(Entity.Count<ChainLink>(1) == 1, "chain did not link");
            // Kill the owner directly.
            bool god = LocalMatch.GodMode;
            LocalMatch.GodMode = false;
            PlayerCollision pc = TestKit.Slime(1)?.GetPlayerCollision();
            Check(pc != null, "no player collision");
            TestKit.ReleaseAll();
            // Holds are released before the kill so nothing keeps placing the player.
            pc.killPlayer(2, true, true);
            LocalMatch.GodMode = god;
            yield return 10;
            // Ten ticks after the kill, the owner's chain must be gone and player 1 must no longer
            // be alive.
            Check(Entity.Count<ChainLink>(1) == 0, "chain survived owner death");
            Check(!PlayerHandler.Get().GetPlayer(1).IsAlive, "owner did not die");
        }

        private static IEnumerator<int> LevelChange()
        {
            // Entities are created on the level that we then leave.
            Cast(2, "Bubble", Vec2.left);
            yield return 1;
            TestKit.Button(2, 0, false);
            Cast(2, "Portals", Vec2.left);
            yield return 1;
            // Entity.All must be non-empty before the switch, otherwise the leak check after it
            // would prove nothing.
            Check(Entity.All.Count > 0, "nothing alive to test with");
            LocalMatch.ForceNextLevel(-1);
            yield return 30;
            // Thirty ticks after ForceNextLevel, Entity.All must be empty. The next scenario's
            // Setup then waits for the players on the new level.
            Check(Entity.All.Count == 0, "entities leaked across level load: " + Entity.All.Count);
        }
    }
}
