/*
 * The menu and its dev commands, on the stand-in game booted in this process
 * with the plug-in loaded as the example loads it.
 */
using System.IO;
using System.Linq;
using Mayhem.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace Mayhem.Tests
{
    public class MenuTests
    {
        [Fact]
        public void AbilitiesAreInjectedOnceAlsoAfterMenuReloads()
        {
            // Loading the menu twice checks that the second load does not inject the Mayhem
            // abilities again.
            Game.Run("scene MainMenu", "scene MainMenu");
            var names = AbilityRegistry.FullList.sprites.Select(s => s.name).ToList();
            Assert.Equal("Random", names[0]);
            Assert.Equal(13, AbilityRegistry.VanillaCount);
            // 13 vanilla entries, Random first, plus 24 Mayhem ones gives 37; a repeated injection
            // would raise the count and fail the Distinct check below.
            Assert.Equal(13 + 24, names.Count);
            Assert.Equal(names.Count, names.Distinct().Count());
            // Each enabled ability's icon must be the sprite at its name's index in the full list.
            Assert.All(AbilityRegistry.Enabled, def => Assert.Equal(def.Icon, AbilityRegistry.FullList.sprites[names.IndexOf(def.Name)].sprite));
        }

        [Fact]
        public void GridPastThirtyTwoEntriesIsLaidOutAgainInsideItsPanel()
        {
            string log = Game.Run("scene MainMenu", "grid");
            // 36 entries in a 1000x800 panel: 6 columns give the largest cell.
            Assert.Contains("grid opened: 36 entries, 6 columns", log);
            var grid = Object.FindObjectsOfType<AbilityGrid>().Single();
            // The bounds are half the panel's width and height, so the positions are measured from
            // the panel's centre.
            Assert.All(grid.grid, e => Assert.InRange(e.rectTrans.anchoredPosition.x, -500f, 500f));
            Assert.All(grid.grid, e => Assert.InRange(e.rectTrans.anchoredPosition.y, -400f, 400f));
        }

        [Fact]
        public void MenuVersionTextCarriesTheLobbyTag()
        {
            // The version is set to a known value first, since loading the menu appends the tag to
            // whatever it holds.
            Constants.version = "2.4.3";
            Game.Run("scene MainMenu");
            Assert.Equal("2.4.3" + MayhemConfig.VersionTag, Constants.version);
            var text = Object.FindObjectsOfType<printText>().Single().GetComponent<TMPro.TextMeshProUGUI>();
            Assert.Equal("2.4.3\n<size=60%>+ Mayhem 1.0.0</size>", text.text);
            // A second load of the menu must not append the tag again.
            Game.Run("scene MainMenu");
            Assert.Equal("2.4.3" + MayhemConfig.VersionTag, Constants.version);

            // Without ShowVersionTagInMenu only the version is tagged; without TagLobbies nothing is.
            MayhemConfig.ShowVersionTagInMenu.Value = false;
            Constants.version = "2.4.3";
            Game.Run("scene MainMenu");
            Assert.Equal("2.4.3" + MayhemConfig.VersionTag, Constants.version);
            Assert.DoesNotContain(Object.FindObjectsOfType<printText>(), p => p.GetComponent<TMPro.TextMeshProUGUI>().text.Contains("<size"));
            MayhemConfig.TagLobbies.Value = false;
            Constants.version = "2.4.3";
            Game.Run("scene MainMenu");
            // Both switches are turned back on before the assert, so a failure cannot leave them
            // off for later tests.
            MayhemConfig.TagLobbies.Value = MayhemConfig.ShowVersionTagInMenu.Value = true;
            Assert.Equal("2.4.3", Constants.version);
        }

        [Fact]
        public void MayhemNamesPassLocalizationUnchanged()
        {
            // Mayhem names come back exactly as given, in either case.
            Assert.Equal("Jet Stream", LocalizationTable.getText("Jet Stream"));
            Assert.Equal("jet stream", LocalizationTable.getText("jet stream"));
        }

        [Fact]
        public void DevCommandsRunAndAFailingOrUnknownOneIsLogged()
        {
            // All seven lines go in one file: the unknown command and the scene command with no
            // name are logged, and the commands after them still run.
            string log = Game.Run("scene Level2", "scenes", "shot menu", "timescale 0.5", "frobnicate", "scene", "list");
            Assert.Contains("scenes in build: 12, active: Level2", log);
            Assert.Equal("Level2", SceneManager.GetActiveScene().name);
            Assert.True(File.Exists(Path.Combine(Game.Root, "mayhem_dev", "menu.png")));
            Assert.Equal(0.5f, Time.timeScale);
            Assert.Contains("unknown dev command: frobnicate", log);
            Assert.Contains("dev command 'scene' failed", log);
            // Turntable is the last of the 37 entries, at index 36.
            Assert.Contains("36:Turntable", log);
            // Time.timeScale is shared by all tests, so it goes back to 1.
            Game.Run("timescale 1");
        }
    }
}
