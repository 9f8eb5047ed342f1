/*
 * The start and the dev switch, through the example host as a user starts it: the load
 * line, the per-ability config written and read back on the next start, and the command file left
 * alone until EnableDevTools is on.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Mayhem.Tests
{
    public class StartTests
    {
        /// <summary>The load line; group 1 is the count of enabled abilities, group 2 the fingerprint.</summary>
        static Match Loaded(string output) =>
            Regex.Match(output, @"Bopl Mayhem 1\.0\.0 loaded: (\d+) abilities enabled, lobby tag '\+Mayhem1\.0\.0-([0-9a-f]{6})'");

        /// <summary>Changes the first "from" after the section's header to "to".</summary>
        static void Edit(string cfg, string section, string from, string to)
        {
            string text = File.ReadAllText(cfg);
            int at = text.IndexOf(from, text.IndexOf("[" + section + "]"));
            File.WriteAllText(cfg, text.Substring(0, at) + to + text.Substring(at + from.Length));
        }

        [Fact]
        public void ConfigEditsAreReadBackOnTheNextStart()
        {
            string root = Example.NewRoot(), cfg = Path.Combine(root, "config", "com.boplmayhem.mayhem.cfg");
            string commands = Path.Combine(root, "mayhem_cmd.txt");
            File.WriteAllText(commands, "list\nquit\n");
            var first = Loaded(Example.Run(root, 20));
            Assert.Equal("24", first.Groups[1].Value);
            // Dev tools are off by default: the command file is not read.
            Assert.True(File.Exists(commands));
            string text = File.ReadAllText(cfg);
            Assert.Equal(24, Regex.Matches(text, @"\[Ability: ").Count);
            Assert.Equal(24, Regex.Matches(text, @"\nCooldown = ").Count);
            Assert.Contains("Duration = 3", text.Substring(text.IndexOf("[Ability: Turntable]")));

            Edit(cfg, "Dev", "EnableDevTools = false", "EnableDevTools = true");
            Edit(cfg, "Ability: Trampoline", "Enabled = true", "Enabled = false");
            string output = Example.Run(root, 6000);
            var second = Loaded(output);
            Assert.Equal("23", second.Groups[1].Value);
            Assert.NotEqual(first.Groups[2].Value, second.Groups[2].Value);
            Assert.Contains(":Turntable", output);
            Assert.DoesNotContain(":Trampoline", output);
            Assert.Contains("dev> quit", output);

            Edit(cfg, "Ability: Turntable", "Duration = 3", "Duration = 5");
            File.WriteAllText(commands, "quit\n");
            var third = Loaded(Example.Run(root, 6000));
            Assert.Equal("23", third.Groups[1].Value);
            Assert.NotEqual(second.Groups[2].Value, third.Groups[2].Value);
        }
    }
}
