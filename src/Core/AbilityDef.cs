using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BoplFixedMath;
using UnityEngine;

namespace Mayhem.Core
{
    /// <summary>A tunable knob. Simulation reads V (Fix); the card reads F (float).</summary>
    public sealed class Param
    {
        public readonly string Key;
        public readonly float Default;
        public readonly string Description;
        public Fix V { get; private set; }
        public float F { get; private set; }
        public int I => (int)Fix.Round(V);

        public Param(string key, float defaultValue, string description)
        {
            Key = key;
            Default = defaultValue;
            Description = description;
            // Values are set from the default right away, so a Param is usable before Bind runs.
            Set(defaultValue);
        }

        internal void Bind(ConfigFile cfg, string section)
        {
            // The config entry defaults to Default, and whatever value the file holds replaces F
            // and V.
            var entry = cfg.Bind(section, Key, Default, Description);
            Set(entry.Value);
        }

        private void Set(float value)
        {
            F = value;
            // The same millisecond rounding as cooldowns: 0.12345 becomes 0.123.
            V = (Fix)(long)Math.Round(value * 1000d) / 1000;
        }
    }

    public sealed class AbilityDef
    {
        public string Id;
        public string Name;
        public string Description;
        public bool Offensive;
        public Type Behaviour;

        public bool Enabled = true; // bound by AbilityCatalog.BindConfig
        public Fix Cooldown;
        public readonly List<Param> Params = new List<Param>();

        public int IconCell;            // index of the icon's cell in the atlas
        public Sprite Icon;
        public GameObject Prefab;       // InstantAbility + MayhemAbility behaviour

        public override string ToString() => Name + " (" + Id + ")";
    }
}
