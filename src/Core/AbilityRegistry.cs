/*
 * Turns the catalog into live game content. Build keeps the enabled abilities in catalog order,
 * makes their icons, and from then on builds any missing prefabs and injects into loaded icon
 * lists after every scene load. Inject appends each enabled ability to an "AbilityIcons" list, or
 * replaces an entry that has its name but an outdated icon or prefab. Repeated calls therefore
 * never add duplicates. DefOf and FullList let other code go from a spell object or from nothing
 * back to the catalog and the icon list.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mayhem.Core
{
    public static class AbilityRegistry
    {
        public static readonly List<AbilityDef> Enabled = new List<AbilityDef>();
        public static bool Ready { get; private set; }
        /// <summary>
        /// Stays at -1 until the first append. It then holds the list's size just before the first
        /// Mayhem entry was added.
        /// </summary>
        public static int VanillaCount { get; private set; } = -1;

        /// <summary>Call once, after AbilityCatalog.BindConfig.</summary>
        public static void Build()
        {
            Enabled.Clear();
            foreach (var a in AbilityCatalog.All)
                if (a.Enabled) Enabled.Add(a);

            IconAtlas.Build(Enabled);
            Ready = true;

            // Prefab components live on DontDestroyOnLoad objects, so once
            // created they survive scene loads: build at scene load and
            // inject into whatever lists are loaded.
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                EnsurePrefabs();
                TryInjectIntoLoadedLists();
            };
        }

        /// <summary>Build the pooled ability GameObjects. Safe to call any time; cheap no-op once built.</summary>
        public static void EnsurePrefabs()
        {
            // Nothing is built until Build has run. Prefabs that already exist are kept.
            if (!Ready) return;
            foreach (var a in Enabled)
                if (a.Prefab == null) a.Prefab = BuildPrefab(a);
        }

        /// <summary>
        /// The object is inactive and marked to survive scene loads and unused-asset unloads, so
        /// the game can copy it as a prefab.
        /// </summary>
        private static GameObject BuildPrefab(AbilityDef def)
        {
            var go = new GameObject(def.Name);
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.DontUnloadUnusedAsset;
            go.layer = World.PlayerLayer;
            go.AddComponent<FixTransform>(); // identity: InstantiateFixed copies its own transform; must exist before Awake.

            var inst = go.AddComponent<InstantAbility>();
            // The game's InstantAbility carries the cooldown from the catalog. The MayhemAbility
            // records the ability id so that DefOf can find the definition again.
            inst.SetCoolDown(def.Cooldown);
            inst.HierarchyNumber = 1;
            inst.AudioOnCast = "";

            // Attach the spell's own behaviour.
            var behaviour = (MayhemAbility)go.AddComponent(def.Behaviour);
            behaviour.abilityId = def.Id;
            behaviour.HierarchyNumber = 2;
            return go;
        }

        /// <summary>Append our abilities to the full icon list, or repoint stale entries.</summary>
        public static void Inject(NamedSpriteList list)
        {
            if (!Ready || list == null || list.sprites == null) return;
            // Only lists named "AbilityIcons" are changed, and only when at least one ability is
            // enabled.
            if (list.name != "AbilityIcons" || Enabled.Count == 0) return;
            EnsurePrefabs();

            bool added = false;
            foreach (var def in Enabled)
            {
                // An ability whose name is missing from the list is appended. One already present
                // is rebuilt only if its prefab or icon differs.
                int i = list.IndexOf(def.Name);
                if (i < 0)
                {
                    if (VanillaCount < 0) VanillaCount = list.sprites.Count;
                    list.sprites.Add(new NamedSprite(def.Name, def.Icon, def.Prefab, def.Offensive));
                    added = true;
                }
                else if (list.sprites[i].associatedGameObject != def.Prefab
                      || list.sprites[i].sprite != def.Icon)
                {
                    // Our name but stale content (cached asset): repoint it.
                    list.sprites[i] = new NamedSprite(def.Name, def.Icon, def.Prefab, def.Offensive);
                }
            }
            // Logged only when something was appended, not when entries were only replaced.
            if (added)
                Plugin.Log.LogInfo($"Added {Enabled.Count} Mayhem abilities after {VanillaCount} built-in ones.");
        }

        public static void TryInjectIntoLoadedLists()
        {
            if (!Ready) return;
            foreach (var list in Resources.FindObjectsOfTypeAll<NamedSpriteList>())
                Inject(list);
        }

        /// <summary>The catalog entry a spell was cast from, or null. Find, never cache: pooled state resets.</summary>
        public static AbilityDef DefOf(GameObject abilityObject)
        {
            // Null is returned for a null object, for an object without a MayhemAbility, and for
            // an id the catalog does not know.
            if (abilityObject == null) return null;
            var mono = abilityObject.GetComponent<MayhemAbility>();
            return mono != null ? AbilityCatalog.ById(mono.abilityId) : null;
        }

        public static NamedSpriteList FullList
        {
            get
            {
                // The SteamManager's full list is preferred. Otherwise every loaded
                // NamedSpriteList, assets included, is searched by name. Null is returned if none
                // is found.
                var steam = SteamManager.instance;
                if (steam != null && steam.abilityIconsFull != null) return steam.abilityIconsFull;
                foreach (var list in Resources.FindObjectsOfTypeAll<NamedSpriteList>())
                    if (list.name == "AbilityIcons") return list;
                return null;
            }
        }
    }
}
