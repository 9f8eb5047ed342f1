/*
 * Static state for a local match started without the game's menus. Start checks that assets are
 * loaded, rebuilds the player list from ability specs, raises the ability-count setting, starts an
 * offline session and loads the first level. DevConsole calls Pump every frame. Once a round has
 * been won or timed out for a full second, Pump counts it down and either loads another level or
 * stops the match, restores settings, closes the checksum log and can quit. The bots and the seed
 * patch also read Seed.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Mayhem.Core;

namespace Mayhem.Testing
{
    /// <summary>
    /// Starts a local match without any UI: builds the player list with the
    /// requested abilities, initialises a game session and loads a level.
    /// This drives the game content (ability behaviours, levels...) so that
    /// content issues surface in the log.
    /// </summary>
    public static class LocalMatch
    {
        public static bool Running;
        public static int Round;
        /// <summary>
        /// While this is negative Pump does nothing, so rounds only advance once the test command
        /// sets a count.
        /// </summary>
        public static int RoundsLeft = -1;
        public static bool QuitWhenDone;
        public static bool GodMode;
        public static uint Seed = 1234;

        /// <summary>
        /// -1 means nothing is saved. Otherwise it holds the user's value while a match overrides
        /// it.
        /// </summary>
        private static int savedAbilityCount = -1;

        /// <summary>When a round can't end (e.g. nobody survives), end it anyway.</summary>
        public static int MaxRoundSeconds = 45;
        /// <summary>
        /// Unscaled seconds for which the current round has been over; it is reset whenever the
        /// round is still live.
        /// </summary>
        private static float endedFor;

        /// <summary>Put the user's configured ability count back (we raise it to fit a test).</summary>
        public static void RestoreSettings()
        {
            if (savedAbilityCount >= 0)
                Settings.Get().NumberOfAbilities = savedAbilityCount;
            savedAbilityCount = -1;
        }

        internal static void Pump(float dt)
        {
            if (!Running || RoundsLeft < 0)
                return;
            bool ended = GameSessionHandler.selfRef != null
                         && GameSessionHandler.HasGameEnded();
            // Simulation time is fixed-point, so the limit is converted before the comparison.
            bool timeout = Updater.SimTimeSinceLevelLoaded > (BoplFixedMath.Fix)MaxRoundSeconds;
            if (!ended && !timeout)
            {
                endedFor = 0;
                return;
            }
            endedFor += dt;
            if (endedFor < 1.0f)   // let the winner screen settle and the checksum advance
                return;
            endedFor = 0;
            RoundsLeft--;
            Plugin.Log.LogInfo($"round {Round} finished ({(ended ? "winner" : "timeout")}), {RoundsLeft} left");
            Plugin.Log.LogInfo("stats: " + Stats.Dump());
            // With RoundsLeft 3, rounds 0, 1 and 2 are played, and the end of the third one stops
            // the match.
            if (RoundsLeft <= 0)
            {
                Running = false;
                RestoreSettings();
                ChecksumLog.Close();
                if (QuitWhenDone)
                    Application.Quit();
                return;
            }
            Round++;
            // Each round asks for Round*7 and LoadLevel wraps it; with 10 arenas, round 2 asks for
            // 14 and gets level 4.
            LoadLevel(Round * 7);
        }

        /// <summary>
        /// playerAbilities: one entry per player; each entry is a comma separated
        /// list of up to three ability names, or "Random".
        /// </summary>
        public static void Start(uint seed, int level, string[] playerAbilities)
        {
            Seed = seed;
            var full = AbilityRegistry.FullList;
            // Colours come from the first PlayerColors found, with slot i taking colour i.
            var colourSources = Resources.FindObjectsOfTypeAll<PlayerColors>();
            if (full == null || colourSources.Length == 0)
                throw new System.InvalidOperationException("game assets not loaded yet - open the main menu first");

            var players = PlayerHandler.Get().PlayerList();
            players.Clear();
            // Two to four players: specs past the fourth are ignored, and missing specs up to two
            // become Random.
            int count = Mathf.Clamp(playerAbilities.Length, 2, 4);
            for (int i = 0; i < count; i++)
            {
                var p = new Player(i + 1, i)
                {
                    Color = colourSources[0].playerColors[i].playerMaterial,
                    UsesKeyboardAndMouse = true,
                    CanUseAbilities = true,
                    Abilities = new List<GameObject>(3),
                    AbilityIcons = new List<Sprite>(3),
                };
                var spec = i < playerAbilities.Length ? playerAbilities[i] : "Random";
                // Names are looked up exactly after underscores become spaces. An unknown name, or
                // more than three names, throws.
                var names = spec.Split(',');
                if (names.Length > 3)
                    throw new System.ArgumentException("at most 3 abilities per player: " + spec);
                foreach (var raw in names)
                {
                    var name = raw.Replace('_', ' ');
                    int idx = full.IndexOf(name);
                    if (idx < 0)
                        throw new System.ArgumentException("unknown ability " + name);
                    p.Abilities.Add(full.sprites[idx].associatedGameObject);
                    p.AbilityIcons.Add(full.sprites[idx].sprite);
                }
                players.Add(p);
            }

            // The game reads every player's abilities up to Settings.NumberOfAbilities,
            // so the match uses the longest list and shorter ones are filled up with Random.
            int most = 0;
            foreach (var pl in players) most = Mathf.Max(most, pl.Abilities.Count);
            int randomIndex = full.IndexOf("Random");
            foreach (var pl in players)
                while (pl.Abilities.Count < most)
                {
                    pl.Abilities.Add(full.sprites[randomIndex].associatedGameObject);
                    pl.AbilityIcons.Add(full.sprites[randomIndex].sprite);
                }
            if (savedAbilityCount < 0)
                savedAbilityCount = Settings.Get().TrueNumberOfAbilities;
            Settings.Get().NumberOfAbilities = most;

            GameLobby.isOnlineGame = false;
            GameLobby.isPlayingAReplay = false;
            GameSession.Init();
            // Bots are switched on for every local match; HumanPlayer can still exclude one
            // player.
            Bots.Active = true;
            Running = true;
            Round = 0;
            LoadLevel(level);

            // Open the additive winner overlay if it hasn't been spawned yet.
            if (!WinnerTriangleCanvas.HasBeenSpawned)
                SceneManager.LoadScene("winnerTriangle", LoadSceneMode.Additive);
        }

        /// <summary>
        /// Loads one of the arena levels.  Arena scenes start at build index 6;
        /// the level number wraps over them, and GameSession.SetCurrentLevel and
        /// LoadScene take the same number.
        /// </summary>
        public static void LoadLevel(int level)
        {
            // Arena scenes are those past build index 6. The double modulo maps any level into
            // range: with 10 arenas, -1 becomes 9 and 23 becomes 3.
            int arenaCount = SceneManager.sceneCountInBuildSettings - 6;
            byte arena = (byte)(((level % arenaCount) + arenaCount) % arenaCount);
            GameSession.SetCurrentLevel(arena);
            Updater.PreLevelLoad();
            // Reset player state between rounds.
            foreach (var pl in PlayerHandler.Get().PlayerList())
            {
                pl.Position = Vec2.zero;
                pl.stillAliveThisRound = true;
                pl.Scale = BoplFixedMath.Fix.One;
                pl.RespawnPositions.Clear();
            }
            SceneManager.LoadScene(6 + arena, LoadSceneMode.Single);
            Updater.PostLevelLoad();
        }

        /// <summary>
        /// LoadLevel wraps the result, so from the last arena this moves to the first.
        /// </summary>
        public static void ForceNextLevel(int level) => LoadLevel(level >= 0 ? level : GameSession.CurrentLevel() + 1);
    }
}
