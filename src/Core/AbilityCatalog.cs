/*
 * Builds the catalog of Mayhem abilities by reflection. Discover finds classes marked with
 * AbilityAttribute, turns each concrete MayhemAbility into an AbilityDef with its static Param
 * fields, sorts them by Id and indexes them by id and name. BindConfig must come after Discover:
 * it reads each ability's enabled flag, cooldown and params from the config file and feeds the
 * values of enabled abilities into MayhemConfig. The lookups then answer by id, by exact name, or
 * by name ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BoplFixedMath;

namespace Mayhem.Core
{
    public static class AbilityCatalog
    {
        /// <summary>
        /// After Discover, this list is sorted by Id.
        /// </summary>
        public static readonly List<AbilityDef> All = new List<AbilityDef>();
        private static readonly Dictionary<string, AbilityDef> byId = new Dictionary<string, AbilityDef>();
        private static readonly Dictionary<string, AbilityDef> byName = new Dictionary<string, AbilityDef>();

        /// <summary>Scan an assembly for [Ability] classes; register each one found.</summary>
        public static void Discover(Assembly asm)
        {
            // Discover rebuilds everything from scratch, so calling it again replaces the earlier
            // results.
            All.Clear();
            byId.Clear();
            byName.Clear();

            Type[] types;
            // If some types fail to load, the ones that did load are still scanned.
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

            foreach (var t in types)
            {
                var attr = t.GetCustomAttribute<AbilityAttribute>();
                if (attr == null) continue;
                // Abstract classes and classes that are not MayhemAbility are skipped with a
                // warning.
                if (!typeof(MayhemAbility).IsAssignableFrom(t) || t.IsAbstract)
                {
                    Plugin.Log.LogWarning($"[Ability] on {t.Name} ignored: it must be a concrete MayhemAbility.");
                    continue;
                }

                // The cooldown is rounded to milliseconds before it becomes Fix. For example,
                // 2.3456 becomes round(2345.6) = 2346, divided by 1000 to give 2.346.
                var def = new AbilityDef
                {
                    Id = attr.Id,
                    Name = attr.Name,
                    Description = attr.Description,
                    Offensive = attr.Offensive,
                    Behaviour = t,
                    Cooldown = (Fix)(long)Math.Round(attr.Cooldown * 1000d) / 1000,
                };

                // Sorted by key, so the config keys below have one canonical order.
                foreach (var f in t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    // Only static fields declared as Param are read. A field that is null at scan
                    // time is skipped.
                    if (f.FieldType != typeof(Param)) continue;
                    var p = f.GetValue(null) as Param;
                    if (p != null) def.Params.Add(p);
                }
                def.Params.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));

                All.Add(def);
            }

            // Deterministic, order-independent catalog: same list -> stable
            // slug table -> no custom-ability drift across clients.
            All.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            foreach (var a in All)
            {
                // A repeated id or name throws, leaving byId and byName only partly filled.
                if (byId.ContainsKey(a.Id) || byName.ContainsKey(a.Name))
                    throw new InvalidOperationException($"Duplicate ability id or name: {a}");
                byId[a.Id] = a;
                byName[a.Name] = a;
            }
        }

        /// <summary>Read enable flags and overrides, then reseed the shared tables.</summary>
        public static void BindConfig(ConfigFile cfg)
        {
            // Each ability gets a config section named after its display name. The config values
            // replace the cooldown taken from the attribute.
            foreach (var a in All)
            {
                string section = "Ability: " + a.Name;
                a.Enabled = cfg.Bind(section, "Enabled", true, a.Description).Value;
                float cd = cfg.Bind(section, "Cooldown", (float)a.Cooldown, "Seconds between uses.").Value;
                a.Cooldown = (Fix)(long)Math.Round(cd * 1000d) / 1000; // rounded to milliseconds
                foreach (var p in a.Params) p.Bind(cfg, section);

                // Disabled abilities still have their config entries bound, but nothing of theirs
                // is fed. Enabled ones feed keys such as "<id>.cd" and "<id>.<paramKey>" with raw
                // fixed-point values.
                if (!a.Enabled) continue;
                MayhemConfig.Feed(a.Id + ".cd", a.Cooldown.m_rawValue);
                foreach (var p in a.Params)
                    MayhemConfig.Feed(a.Id + "." + p.Key, p.V.m_rawValue);
            }
        }

        /// <summary>Look up an ability by its id, or null.</summary>
        public static AbilityDef ById(string id) => id != null && byId.TryGetValue(id, out var a) ? a : null;
        /// <summary>
        /// Exact, case-sensitive match. IsMayhemNameIgnoreCase below is the case-insensitive one.
        /// </summary>
        public static AbilityDef ByName(string name) => name != null && byName.TryGetValue(name, out var a) ? a : null;
        public static bool IsMayhemName(string name) => name != null && byName.ContainsKey(name);

        /// <summary>
        /// Case-insensitive match of a text against our ability names.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> namesIgnoreCase;
        /// <summary>
        /// The set is built on the first call from whatever All holds at that moment, and it is
        /// kept afterwards.
        /// </summary>
        public static bool IsMayhemNameIgnoreCase(string text)
        {
            if (namesIgnoreCase == null)
            {
                namesIgnoreCase = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                foreach (var a in All) namesIgnoreCase.Add(a.Name);
            }
            return namesIgnoreCase.Contains(text);
        }
    }
}
