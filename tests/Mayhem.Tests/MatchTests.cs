/*
 * Matches and the match-side dev commands: local matches on the stand-in game booted in
 * this process, driven through the command file as a user drives them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mayhem.Abilities;
using Mayhem.Core;
using Mayhem.Testing;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Mayhem.Tests
{
    /// <summary>
    /// Each test starts the match it needs through Game.Run on the one game shared by all tests;
    /// tests that turn on god mode, hand play or bot changes switch them back at the end so later
    /// tests find the usual state.
    /// </summary>
    public class MatchTests
    {
        [Fact]
        public void ScenariosReportEveryCheckPassing()
        {
            Game.Run("god", "local 1 0 Random Switcheroo", "scenarios");
            // Frames returns only the log added since the previous read, so this log holds what
            // the scenario run printed; 20000 frames at 1/60 s is a limit of about 333 s of game
            // time, not a fixed wait.
            string log = Game.Frames(20000, () => !Scenarios.Running);
            Game.Run("god off");
            // The total of 29 is written here, so adding or removing a scenario means changing it.
            Assert.Contains("SCENARIOS DONE: 29 passed, 0 failed", log);
            Assert.Contains("PASS  trampoline bounces player", log);
        }

        [Fact]
        public void ButtonCastPlacesAPadAndASecondPressWaitsForTheCooldown()
        {
            Game.HumanMatch("Trampoline");
            Game.Press(1, true);
            Game.Frames(2);
            var pads = new List<SpringPad>();
            Entity.Collect(pads);
            Assert.Equal(1, Entity.Count<SpringPad>(1));
            // Collect fills the list with the live pads, so Single also checks that player 1 owns
            // exactly one.
            var first = pads.Single(p => p.OwnerId == 1);
            Game.Press(1, false);
            Game.Frames(2);
            // Pressed again a few frames after release, long before the cooldown ends, so no new
            // pad may appear.
            Game.Press(1, true);
            Game.Frames(2);
            Entity.Collect(pads);
            // Collect refills the list from scratch, so Same proves the first pad is still player
            // 1's only one.
            Assert.Same(first, pads.Single(p => p.OwnerId == 1));
            Game.Run("god off", "human 0");
        }

        [Fact]
        public void GodModeKeepsAKilledPlayerAliveUntilSwitchedOff()
        {
            Game.Run("god", "local 1 0 Random Random");
            var collision = TestKit.Slime(1).GetPlayerCollision();
            // With god mode on, killPlayer answers false and the player stays alive.
            Assert.False(collision.killPlayer(2, true, true));
            Assert.True(PlayerHandler.Get().GetPlayer(1).IsAlive);
            Game.Run("god off");
            Assert.True(collision.killPlayer(2, true, true));
            Assert.False(PlayerHandler.Get().GetPlayer(1).IsAlive);
        }

        [Fact]
        public void NextLevelLoadsTheFollowingArenaWrapsAndClearsEntities()
        {
            // Six arenas: level 10 is the fifth, and the one after it the first.
            Game.Run("local 1 10 Random Random");
            // The pad is spawned only so the level change has an entity to clear.
            Entity.Spawn<SpringPad>(Vec2.zero, 1, Color.white);
            Game.Run("nextlevel");
            // Level 10 stands for arena index 4, that is 10 mod 6, so one step gives 5, the last
            // arena, and the next step wraps to 0.
            Assert.Equal(5, GameSession.CurrentLevel());
            Assert.Empty(Entity.All);
            Game.Run("nextlevel");
            Assert.Equal(0, GameSession.CurrentLevel());
            Game.Run("nextlevel 3");
            Assert.Equal(3, GameSession.CurrentLevel());
            Assert.Equal(9, SceneManager.GetActiveScene().buildIndex);
        }

        [Fact]
        public void BotHumanAndChecksumCommandsTakeEffect()
        {
            // The 30 frames run before the bare checksums command are what give the named file
            // lines to write.
            Game.Run("local 1 0 Random Random", "bots off", "human 2", "checksums c.txt");
            Assert.False(Bots.Active);
            Assert.Equal(2, Bots.HumanPlayer);
            Game.Frames(30);
            Game.Run("checksums", "bots", "human 0");
            Assert.True(Bots.Active);
            Assert.NotEmpty(File.ReadAllLines(Path.Combine(Game.Root, "mayhem_dev", "c.txt")));
        }

        [Fact]
        public void TestCommandPlaysTheRoundsAndRepeatsForTheSameSeed()
        {
            // Runs the test command for a seed, waits until the match stops and keys each written
            // line by its first two words; ToDictionary throws on a repeated key, so those words
            // must differ on every line.
            Dictionary<string, string> Play(uint seed, string file)
            {
                Game.Run($"test {seed} 2 {file} Random Random");
                Game.Frames(20000, () => !LocalMatch.Running);
                Assert.False(LocalMatch.Running);
                return File.ReadAllLines(Path.Combine(Game.Root, "mayhem_dev", file))
                    .ToDictionary(l => string.Join(" ", l.Split(' ').Take(2)));
            }
            var a = Play(42, "a.txt");
            var b = Play(42, "b.txt");
            var other = Play(7, "c.txt");
            // Once the test command has finished, the game has asked to quit.
            Assert.True(Application.QuitRequested);
            var both = a.Keys.Intersect(b.Keys).ToList();
            Assert.NotEmpty(both);
            // With the same seed every line present in both files must match, while seed 7 must
            // differ from seed 42 on at least one shared line.
            Assert.All(both, k => Assert.Equal(a[k], b[k]));
            Assert.Contains(a.Keys.Intersect(other.Keys), k => a[k] != other[k]);
        }

        [Fact]
        public void UnknownAbilityIsLoggedAndTheNextCommandRuns()
        {
            // The bad ability spec is logged, and the scenes command in the same file still runs
            // after it.
            string log = Game.Run("local 1 0 Nope", "scenes");
            Assert.Contains("unknown ability Nope", log);
            Assert.Contains("scenes in build", log);
        }
    }
}
