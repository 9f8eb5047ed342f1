/*
 * Dev-only command interpreter that runs text commands on Unity's main thread. Bind registers the
 * config switch and must run before CreateIfEnabled, which reads it. When the switch is on,
 * CreateIfEnabled prepares the output folder and keeps one persistent DevConsole object alive,
 * rebuilding it after a scene load if it was destroyed. Each Update pumps LocalMatch, then four
 * times a second takes the command file and dispatches each line through Run. Commands drive
 * LocalMatch, Bots, ChecksumLog and Scenarios, take screenshots, and change the scene or the time
 * scale.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Mayhem.Core;

namespace Mayhem.Testing
{
    /// <summary>
    /// External control surface for the test harness: if a file named
    /// &lt;game&gt;/BepInEx/mayhem_cmd.txt appears, its lines are executed (one per
    /// line, consumed) on the main thread.  Only active with
    /// [Dev]EnableDevTools = true.
    /// </summary>
    public sealed class DevConsole : MonoBehaviour
    {
        /// <summary>
        /// Null until Bind runs; CreateIfEnabled dereferences it, so Bind must come first.
        /// </summary>
        public static ConfigEntry<bool> Enabled;

        static string CommandFile => System.IO.Path.Combine(Paths.BepInExRootPath, "mayhem_cmd.txt");
        public static string OutDir => System.IO.Path.Combine(Paths.BepInExRootPath, "mayhem_dev");

        public static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Dev", "EnableDevTools", false,
                "Developer tools (command file, bots, checksum logs). Leave off for normal play.");
        }

        public static void CreateIfEnabled()
        {
            if (!Enabled.Value)
                return;
            // Screenshots and checksum logs are written under OutDir, so it is created up front;
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(OutDir);
            // Keep ticking and rendering when alt-tabbed so that external
            // harnesses can capture a live game.
            Application.runInBackground = true;
            Stats.Enabled = true;
            Plugin.Log.LogWarning("Mayhem dev tools are enabled.");
            // Re-check after every scene change in case the console was destroyed.
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, __) => { Ensure(); };
            Ensure();
        }

        static void Ensure()
        {
            // OnDestroy clears Instance, so a destroyed console is rebuilt on the next scene load;
            // otherwise this does nothing.
            if (Instance != null)
                return;
            // Keep it alive across scene loads.
            var go = new GameObject("Mayhem.DevConsole");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<DevConsole>();
        }

        public static DevConsole Instance;

        void Start()
        {
            Plugin.Log.LogInfo("DevConsole started");
        }

        void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// Seconds until the next poll of the command file. It starts at zero, so the first Update
        /// polls at once.
        /// </summary>
        float pollTimer;

        void Update()
        {
            // LocalMatch is pumped every frame, ahead of the poll throttle. Unscaled time keeps
            // both round timing and polling on real time even after the timescale command changes
            // Time.timeScale.
            LocalMatch.Pump(Time.unscaledDeltaTime);
            pollTimer -= Time.unscaledDeltaTime;
            if (pollTimer > 0)
                return;
            pollTimer = 0.25f;
            if (!File.Exists(CommandFile))
                return;
            string[] lines;
            try
            {
                // The file is deleted right after it is read, so each batch runs once. If the read
                // or the delete throws an IOException, nothing runs and the whole file is tried
                // again on the next poll.
                lines = File.ReadAllLines(CommandFile);
                File.Delete(CommandFile);
            }
            catch (IOException)
            {
                return; // caller is still writing; retry next poll
            }
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                // A failing command is logged and the remaining lines still run.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                try { Run(line); }
                catch (Exception e) { Plugin.Log.LogError($"dev command '{line}' failed: {e}"); }
            }
        }

        void Run(string line)
        {
            Plugin.Log.LogInfo($"dev> {line}");
            // Blank lines never reach Run, so tok[0] always exists. A missing required argument
            // throws, and Update logs the exception.
            var tok = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (tok[0].ToLowerInvariant())
            {
                case "shot":
                    // The default name is the local time of day, so 14:03:09 gives 140309.png.
                    var name = tok.Length > 1 ? tok[1] : DateTime.Now.ToString("HHmmss");
                    ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(OutDir, name + ".png"));
                    break;
                // The checksum log is opened before the match starts so that the first round's
                // ticks are recorded. The match starts at level 0 and quits the game after the
                // given number of rounds, e.g. "test 42 3 a.txt Random Random".
                case "test":
                {
                    // test <seed> <rounds> <file> <abilities...>
                    ChecksumLog.Open(System.IO.Path.Combine(OutDir, tok[3]));
                    SelfTest.Muted = true;
                    LocalMatch.RoundsLeft = int.Parse(tok[2]);
                    LocalMatch.QuitWhenDone = true;
                    LocalMatch.Start(uint.Parse(tok[1]), 0, Slice(tok, 4));
                    break;
                }
                case "local":
                    // local <seed> <level> <p1-abilities> [p2-abilities ...]
                    LocalMatch.Start(uint.Parse(tok[1]), int.Parse(tok[2]), tok.Length > 3 ? Slice(tok, 3) : new string[0]);
                    break;
                case "bots":
                    // No argument or any argument other than "off" switches bots on; the god
                    // command follows the same rule.
                    Bots.Active = tok.Length < 2 || tok[1] != "off";
                    break;
                case "human":
                    // LocalMatch numbers its players from 1, so 0 leaves every player to the bots.
                    Bots.HumanPlayer = tok.Length > 1 ? int.Parse(tok[1]) : 1;
                    break;
                case "checksums":
                    // Without a file name, Open only closes the current log.
                    ChecksumLog.Open(tok.Length > 1 ? System.IO.Path.Combine(OutDir, tok[1]) : null);
                    break;
                case "scenarios":
                    // The remaining tokens are joined back with single spaces, or null is passed
                    // when there are none.
                    Scenarios.Start(tok.Length > 1 ? String.Join(" ", Slice(tok, 1)) : null);
                    break;
                case "scene":
                    UnityEngine.SceneManagement.SceneManager.LoadScene(tok[1]);
                    break;
                case "grid":
                    // FindObjectsOfTypeAll also returns inactive objects and assets. The
                    // valid-scene check skips assets, and the break opens only the first grid
                    // found in a scene.
                    foreach (var grid in Resources.FindObjectsOfTypeAll<AbilityGrid>())
                        if (grid.gameObject.scene.IsValid())
                        {
                            grid.gameObject.SetActive(true);
                            grid.Init(true, null, tok.Length > 1 ? int.Parse(tok[1]) : 1);
                            Plugin.Log.LogInfo($"grid opened: {grid.abilityIcons.sprites.Count - 1} entries, {grid.columns} columns");
                            break;
                        }
                    break;
                case "god":
                    LocalMatch.GodMode = tok.Length < 2 || tok[1] != "off";
                    break;
                case "timescale":
                    // Invariant culture lets "0.5" parse the same way whatever the system locale.
                    Time.timeScale = float.Parse(tok[1], System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "nextlevel":
                    // -1 asks for the level after the current one.
                    LocalMatch.ForceNextLevel(tok.Length > 1 ? int.Parse(tok[1]) : -1);
                    break;
                case "list":
                    var list = AbilityRegistry.FullList;
                    var sb = new System.Text.StringBuilder();
                    for (int i = 0; i < list.sprites.Count; i++)
                        sb.Append(i).Append(':').Append(list.sprites[i].name).Append("  ");
                    Plugin.Log.LogInfo(sb.ToString());
                    break;
                case "scenes":
                    Plugin.Log.LogInfo($"scenes in build: {UnityEngine.SceneManagement.SceneManager.sceneCountInBuildSettings}, active: {UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}");
                    break;
                case "quit":
                    // Settings are restored and the log is flushed before the application quits.
                    LocalMatch.RestoreSettings();
                    ChecksumLog.Close();
                    Application.Quit();
                    break;
                default:
                    Plugin.Log.LogWarning("unknown dev command: " + tok[0]);
                    break;
            }
        }

        static string[] Slice(string[] a, int from)
        {
            // When from equals the array length the result is empty; when from is larger, the
            // array allocation throws.
            var r = new string[a.Length - from];
            Array.Copy(a, from, r, 0, r.Length);
            return r;
        }
    }
}
