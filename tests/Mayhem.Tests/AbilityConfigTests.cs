/*
 * Job 2: every ability's Enabled, Cooldown and Params are written to the config file, and a value
 * edited in the file is read back on the next start.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Mayhem.Core;
using Xunit;

namespace Mayhem.Tests
{
    public class AbilityConfigTests
    {
        [Fact]
        public void EditedConfigIsReadBackPerAbility()
        {
            string path = Path.Combine(Path.GetTempPath(), "mayhem-test-" + Path.GetRandomFileName() + ".cfg");
            AbilityCatalog.Discover(typeof(Plugin).Assembly);
            Assert.Equal(24, AbilityCatalog.All.Count);
            AbilityCatalog.BindConfig(new ConfigFile(path));
            string text = File.ReadAllText(path);
            Assert.Contains("[Ability: Turntable]", text);
            Assert.Contains("Duration = 3", text);

            // Each edit changes the first matching line after its section header.
            foreach (var (section, from, to) in new[] { ("Trampoline", "Enabled = true", "Enabled = false"), ("Turntable", "Duration = 3", "Duration = 5") })
            {
                int at = text.IndexOf(from, text.IndexOf("[Ability: " + section + "]"));
                text = text.Substring(0, at) + to + text.Substring(at + from.Length);
            }
            File.WriteAllText(path, text);
            AbilityCatalog.Discover(typeof(Plugin).Assembly);
            AbilityCatalog.BindConfig(new ConfigFile(path));
            Assert.False(AbilityCatalog.ById("trampoline").Enabled);
            Assert.Equal(5f, AbilityCatalog.ById("turntable").Params.Single(p => p.Key == "Duration").F);
            File.Delete(path);
        }
    }
}
