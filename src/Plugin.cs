/*
 * Plugin entry point that keeps itself and its logger in static fields, then runs startup in a
 * fixed order: main config, dev switch, ability discovery and per-ability config, fingerprint,
 * registry build, Harmony patches, injection into loaded lists and finally the dev console. If any
 * step throws, every later step is skipped and the error is logged.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Mayhem.Core;
using Mayhem.Testing;

namespace Mayhem
{
    [BepInPlugin(Guid, DisplayName, Version)]
    [BepInProcess("BoplBattle.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.boplmayhem.mayhem";
        public const string DisplayName = "Bopl Mayhem";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private void Awake()
        {
            // Log is assigned before the try block because the catch handler reports failures
            // through it.
            Instance = this;
            Log = Logger;
            try
            {
                MayhemConfig.Load(Config);
                DevConsole.Bind(Config);
                AbilityCatalog.Discover(typeof(Plugin).Assembly);
                AbilityCatalog.BindConfig(Config);
                MayhemConfig.ComputeFingerprint();
                AbilityRegistry.Build();
                new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
                AbilityRegistry.TryInjectIntoLoadedLists();
                DevConsole.CreateIfEnabled();
                Log.LogInfo($"{DisplayName} {Version} loaded: {AbilityRegistry.Enabled.Count} abilities enabled, " +
                            $"lobby tag '{MayhemConfig.VersionTag}'.");
            }
            catch (Exception e)
            {
                Log.LogError($"{DisplayName} failed to initialise; the game will run unmodded. {e}");
            }
        }
    }
}
