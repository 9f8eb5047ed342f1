/*
 * The rules, branches and error paths the features rest on, on the stand-in game booted in this
 * process: refunds, recasts and cast tracking, level reset handlers, command file lines, entity
 * caps and lifetimes, World queries by Kind, local match specs and level wrapping, ability config
 * values and the icon atlas cells.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BoplFixedMath;
using Mayhem.Abilities;
using Mayhem.Core;
using Mayhem.Testing;
using UnityEngine;
using Xunit;

namespace Mayhem.Tests
{
    /// <summary>
    /// Tests that start a hand-played or god-mode match end with god off and human 0, so the shared
    /// game goes back to bot play for the tests after them.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void AMissedCastCostsOnlyTheFailedCastDelayAndIsTrackedUntilTheLevelResets()
        {
            var slime = Game.HumanMatch("Trampoline");
            // FindOpenSky puts player 1 in empty air, where the trampoline cast fails and places
            // no pad.
            World.Teleport(TestKit.P(1), TestKit.FindOpenSky(9, Vec2.zero, Fix.Zero));
            Game.Press(1, true);
            Game.Frames(1);
            Assert.Equal(0, Entity.Count<SpringPad>(1));
            Fix cd = slime.abilities[0].GetCooldown();
            // The timer counts up to the cooldown; after one frame a missed cast leaves it close
            // to ready, at least 0.3 s short and at most FailedCastDelay short.
            Assert.InRange((float)slime.abilityCooldownTimers[0], (float)(cd - Cooldowns.FailedCastDelay), (float)cd - 0.3f);
            // The missed cast is still tracked, by its index in the full list; player 16 has cast
            // nothing and gets -1.
            Assert.Equal(AbilityRegistry.FullList.IndexOf("Trampoline"), CastTracker.LastCastIndex(1));
            Assert.Equal(-1, CastTracker.LastCastIndex(16));
            Game.Press(1, false);
            Game.Run("nextlevel", "god off", "human 0");
            // The level reset that nextlevel causes clears the tracked cast.
            Assert.Equal(-1, CastTracker.LastCastIndex(1));
        }

        [Fact]
        public void AFailingLevelResetHandlerIsLoggedAndTheOthersStillRun()
        {
            int ran = 0;
            // The failing handler is added first, so a later count shows the handlers after an
            // exception still run.
            System.Action fail = () => throw new IOException("reset broke"), count = () => ran++;
            Lifecycle.LevelReset += fail;
            Lifecycle.LevelReset += count;
            string log = Game.Run("local 1 0 Random Random");
            // Both handlers come off the shared event before the asserts, so a failing assert
            // cannot leave them attached for later tests.
            Lifecycle.LevelReset -= fail;
            Lifecycle.LevelReset -= count;
            Assert.Contains("Level reset handler failed: System.IO.IOException: reset broke", log);
            Assert.True(ran > 0);
        }

        [Fact]
        public void CommentsAndBlankLinesAreSkippedAndSwitchesDefaultToOn()
        {
            // The line after god off is a comment and the next one blank, so god mode stays off
            // until god maybe, whose unknown argument counts as on; human with no number picks
            // player 1.
            string log = Game.Run("god off", "# god off", "", "god maybe", "human");
            Assert.DoesNotContain("dev> #", log);
            Assert.DoesNotContain("failed", log);
            Assert.True(LocalMatch.GodMode);
            Assert.Equal(1, Bots.HumanPlayer);
            Game.Run("god off", "human 0");
        }

        [Fact]
        public void ASecondPressInsideTheRecastWindowEndsTheSpellAndRestartsTheCooldown()
        {
            var slime = Game.HumanMatch("Bubble");
            Game.Press(1, true);
            // The first press casts the bubble; the 30 frames after release stay inside the recast
            // window, where the slot is castable again.
            Game.Frames(2);
            Game.Press(1, false);
            Game.Frames(30);
            Assert.Equal(1, Entity.Count<TrapBubble>(1));
            Assert.True(slime.isAbilityCastable(0));
            Game.Press(1, true);
            // The second press ends the bubble and restarts the cooldown from zero, so one frame
            // later the timer is under 0.1.
            Game.Frames(1);
            Assert.Equal(0, Entity.Count<TrapBubble>(1));
            Assert.InRange((float)slime.abilityCooldownTimers[0], 0f, 0.1f);
            Assert.False(slime.isAbilityCastable(0));
            Game.Press(1, false);
            Game.Run("god off", "human 0");
        }

        [Fact]
        public void RefillsFollowTheDelayAndAreHeldDuringACast()
        {
            var slime = Game.HumanMatch("Trampoline");
            Fix cd = slime.abilities[0].GetCooldown();
            // Refill sets the timer to the cooldown minus the delay, floored at 0: a delay of cd +
            // 1 would give -1 and so gives 0.
            Cooldowns.Refill(slime, 0, cd + Fix.One);
            Assert.Equal(Fix.Zero, slime.abilityCooldownTimers[0]);
            // A zero delay gives cd + 0.01, just past the cooldown, so the slot is ready at once.
            Cooldowns.Refill(slime, 0, Fix.Zero);
            Assert.Equal(cd + (Fix)0.01, slime.abilityCooldownTimers[0]);
            // No assert follows: slot 7 lies past the slime's single ability, and the call passes
            // as long as it does not throw.
            Cooldowns.Refill(slime, 7);
            Cooldowns.Restart(slime, slime.abilities[0]);
            Assert.Equal(Fix.Zero, slime.abilityCooldownTimers[0]);
            // SlotOf answers -1 for an ability the slime does not hold, here null.
            Assert.Equal(-1, Cooldowns.SlotOf(slime, null));

            // A refill asked for while the game's cast runs wins over the cast's own timer reset.
            System.Action<SlimeController, int> refill = (s, slot) => Cooldowns.Refill(s, slot, Fix.Zero);
            CastTracker.AbilityActivated += refill;
            // With the timer at the cooldown the slot is ready, so EnterAbility runs the cast that
            // the handler reacts to; the handler is removed before the assert.
            slime.abilityCooldownTimers[0] = cd;
            slime.EnterAbility(0);
            CastTracker.AbilityActivated -= refill;
            Assert.True(slime.isAbilityCastable(0));
            Game.Run("god off", "human 0");
        }

        [Fact]
        public void EntitiesExpireAfterTheirLifetimeAndCapRemovesTheOldestFirst()
        {
            Game.Run("local 1 0 Random Random");
            var lasting = Entity.Spawn<SpringPad>(new Vec2(40, 40), 1, Color.white);
            var brief = Entity.Spawn<SpringPad>(new Vec2(40, 40), 1, Color.white);
            brief.Lifetime = (Fix)0.5;
            // The lifetime is 0.5 s: 20 frames at 1/60 s is about 0.33 s, so the pad is still
            // there, while 40 frames, about 0.67 s, is past it.
            Game.Frames(20);
            Assert.False(brief.IsDestroyed);
            Game.Frames(20);
            Assert.True(brief.IsDestroyed);
            Assert.False(lasting.IsDestroyed);

            // Player 1 now owns five pads, lasting and these four, and the rival belongs to player
            // 2.
            var pads = Enumerable.Range(0, 4).Select(_ => Entity.Spawn<SpringPad>(Vec2.zero, 1, Color.white)).ToList();
            var rival = Entity.Spawn<SpringPad>(Vec2.zero, 2, Color.white);
            // Capping player 1 at 3 removes the two oldest, lasting and pads[0], and leaves the
            // rival alone.
            Entity.Cap<SpringPad>(1, 3);
            Assert.True(lasting.IsDestroyed);
            Assert.True(pads[0].IsDestroyed);
            Assert.Equal(3, Entity.Count<SpringPad>(1));
            // With no limit given, every pad of player 1 goes.
            Entity.Cap<SpringPad>(1);
            Assert.Equal(0, Entity.Count<SpringPad>(1));
            var found = new List<SpringPad> { lasting };
            // Collect replaces the list's contents, so lasting is dropped and only the rival is
            // left.
            Entity.Collect(found);
            Assert.Same(rival, found.Single());
            rival.Despawn();
            // A second Despawn of the same entity is allowed and changes nothing.
            rival.Despawn();
            Assert.Empty(Entity.All);
        }

        [Fact]
        public void WorldQueriesReturnOnlyTheKindsAskedFor()
        {
            Game.Run("god", "local 1 0 Random Random");
            Game.Frames(120);
            Vec2 at = TestKit.Pos(1);
            // Entities count by reach, the query radius plus their own, and only when interactable.
            var near = Entity.Spawn<SwapOrb>(at + new Vec2((Fix)3.5, Fix.Zero), 2, Color.white);
            // With radius 3 the orb at 3.5 is in reach and the one at 3.6 is not, so at this query
            // the orb's own radius lies between 0.5 and 0.6; the pad at distance 0 is left out, as
            // Single below checks.
            Entity.Spawn<SwapOrb>(at + new Vec2((Fix)3.6, Fix.Zero), 2, Color.white);
            Entity.Spawn<SpringPad>(at, 2, Color.white);
            var found = new List<Thing>();

            // Query refills found on each call, so each assert sees only that call's results.
            World.Query(at, 3, Kind.Player, found);
            Assert.Contains(found, t => t.Kind == Kind.Player && t.PlayerId == 1);
            Assert.All(found, t => Assert.Equal(Kind.Player, t.Kind));
            World.Query(at, 3, Kind.ModEntity, found);
            Assert.Same(near, found.Single().Mod);
            TestKit.ClearEntities();
            World.Query(at, 3, Kind.Platform, found);
            Assert.NotEmpty(found);
            Assert.All(found, t => Assert.Equal(Kind.Platform, t.Kind));
            World.Query(at, 3, Kind.Boulder, found);
            Assert.Empty(found);

            World.Players(found);
            Assert.Equal(new[] { 1, 2 }, found.Select(t => t.PlayerId).OrderBy(i => i));
            Game.Run("god off");
            // With god mode off the kill goes through, and two frames later player 1 is no longer
            // found.
            TestKit.Slime(1).GetPlayerCollision().killPlayer(2, true, true);
            Game.Frames(2);
            Assert.False(World.FindPlayer(1, Vec2.zero, out _));
        }

        [Fact]
        public void LocalMatchSpecsBecomeTwoToFourPlayersWithEqualAbilityListsAndLevelsWrap()
        {
            string log = Game.Run("local 1 0 Jet_Stream,Echo,Chain,Anvil");
            // A spec with four abilities is refused and logged, since three is the most.
            Assert.Contains("at most 3 abilities per player", log);

            // A single spec still gives two players; the underscore stands for the space in Jet
            // Stream, and level -1 wraps to 5.
            Game.Run("local 1 -1 Jet_Stream,Echo");
            var players = PlayerHandler.Get().PlayerList();
            Assert.Equal(2, players.Count);
            Assert.Equal(new[] { "Jet Stream", "Echo" }, players[0].AbilityIcons.Select(s => s.name));
            var full = AbilityRegistry.FullList;
            var random = full.sprites[full.IndexOf("Random")].sprite;
            // The player with no spec gets Random in each slot, as many as the first player has.
            Assert.Equal(new[] { random, random }, players[1].AbilityIcons);
            Assert.Equal(2, Settings.Get().NumberOfAbilities);
            Assert.Equal(5, GameSession.CurrentLevel());

            // A later player with more abilities than the first keeps them all.
            Game.Run("local 1 0 Echo Jet_Stream,Chain");
            // Player 1's list, shorter than player 2's, has Random in its second slot, and the
            // setting stays at 2.
            Assert.Same(random, players[0].AbilityIcons[1]);
            Assert.Equal(2, Settings.Get().NumberOfAbilities);
            Game.Frames(2);
            Assert.Equal(2, TestKit.Slime(2).abilities.Count);

            // Five specs give four players, the most allowed, and level 13 wraps to 1, that is 13
            // mod 6.
            Game.Run("local 1 13 Random Random Random Random Random");
            Assert.Equal(4, PlayerHandler.Get().PlayerList().Count);
            Assert.Equal(1, GameSession.CurrentLevel());
        }

        [Fact]
        public void AbilityConfigValuesAreRoundedToMillisecondsAndMissingOnesKeepTheirDefaults()
        {
            Game.Frames(1); // boots the game on first use
            var trampoline = AbilityCatalog.ById("trampoline");
            // The keys come in this order, and Duration and Reach are taken by their positions in
            // it.
            Assert.Equal(new[] { "BounceSpeed", "Duration", "HalfWidth", "Reach" }, trampoline.Params.Select(p => p.Key));
            Param duration = trampoline.Params[1], reach = trampoline.Params[3];
            Assert.Same(trampoline, AbilityCatalog.ByName("Trampoline"));
            // ByName matches the display name exactly, case included; only IsMayhemNameIgnoreCase
            // ignores case.
            Assert.Null(AbilityCatalog.ByName("trampoline"));
            Assert.True(AbilityCatalog.IsMayhemNameIgnoreCase("TRAMPOLINE"));

            string file = Path.Combine(Example.NewRoot(), "edited.cfg");
            // Cooldown 2.3456 rounds to 2.346 and Reach 0.12345 to 0.123; Duration is absent from
            // the file and keeps 8.
            File.WriteAllText(file, "[Ability: Trampoline]\nEnabled = false\nCooldown = 2.3456\nReach = 0.12345\n");
            AbilityCatalog.BindConfig(new ConfigFile(file));
            Assert.False(trampoline.Enabled);
            Assert.Equal((Fix)2346 / 1000, trampoline.Cooldown);
            Assert.Equal((Fix)123 / 1000, reach.V);
            Assert.Equal(8f, duration.F);
            // Only the edited section changes: Turntable, absent from the file, stays enabled.
            Assert.True(AbilityCatalog.ById("turntable").Enabled);

            // A missing cooldown keeps the current one, so putting the default back needs the key.
            File.WriteAllText(file, "[Ability: Trampoline]\nCooldown = 8\n");
            // Enabled and Reach are now absent and go back to true and 8, while Cooldown is given
            // as 8.
            AbilityCatalog.BindConfig(new ConfigFile(file));
            Assert.True(trampoline.Enabled);
            Assert.Equal((Fix)8, trampoline.Cooldown);
            Assert.Equal(8f, reach.F);
        }

        [Fact]
        public void IconsAreCutFromTheirOwnCellsOfOneSheet()
        {
            Game.Frames(1);
            var defs = AbilityCatalog.All;
            // Each ability's icon cell is its index in the catalog.
            Assert.Equal(Enumerable.Range(0, defs.Count), defs.Select(d => d.IconCell));
            var eighth = defs[7].Icon;
            // Index 7 is cut at x 340, y 1464, from a cell 340 wide and 292 high.
            Assert.Equal(new Rect(340, 1464, 340, 292), eighth.rect);
            Assert.All(defs, d => Assert.Same(eighth.texture, d.Icon.texture));
            // Distinct cell origins show that no two icons come from the same cell.
            Assert.Equal(defs.Count, defs.Select(d => (d.Icon.rect.x, d.Icon.rect.y)).Distinct().Count());
            // The cell's middle is painted and its corner left transparent.
            Color At(int x, int y) => eighth.texture.GetPixelBilinear((x + 0.5f) / IconAtlas.SheetSize, (y + 0.5f) / IconAtlas.SheetSize);
            // The cell's middle is 170 and 146 pixels in, half of 340 by 292; the corner check
            // uses the pixel one step in from the cell's corner.
            Assert.Equal(1f, At(340 + 170, 1464 + 146).a);
            Assert.Equal(0f, At(341, 1465).a);
        }
    }
}
