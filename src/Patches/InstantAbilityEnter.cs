/*
 * Connects Mayhem behaviour to game events. After the game's InstantAbility.EnterAbility, the
 * prefab's MayhemAbility component handles the cast, and any exception is logged instead of passed
 * on. Two Updater hooks each raise the level-reset event. Two more patches add a Mayhem tag to the
 * lobby version text and let Mayhem ability names skip localization.
 */
using HarmonyLib;
using Mayhem.Core;
using Mayhem.Testing;
using UnityEngine;
using UnityEngine.SceneManagement;
using System;

namespace Mayhem.Patches
{
    // Single cast hook. Every Mayhem spell sits beside an InstantAbility on
    // its prefab, so they all share this one entry point.
    [HarmonyPatch(typeof(InstantAbility), nameof(InstantAbility.EnterAbility))]
    internal static class InstantAbilityEnter
    {
        static void Postfix(InstantAbility __instance, PlayerInfo playerInfo)
        {
            var ability = __instance.GetComponent<MayhemAbility>();
            // An InstantAbility with no MayhemAbility beside it, such as a built-in spell, is left
            // to the game.
            if (ability == null) return;
            // The exception is logged and not rethrown, so the game's EnterAbility finishes
            // normally.
            try { ability.HandleCast(playerInfo); }
            catch (Exception e) { Plugin.Log.LogError($"{ability.GetType().Name} cast failed: {e}"); }
        }
    }

    // PreLevelLoad fires before a new level is set up: raise the level reset.
    [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
    internal static class LevelReset
    {
        /// <summary>
        /// Both this hook and ReInit raise the same event, so level-reset handlers can be called
        /// from both.
        /// </summary>
        static void Postfix() => Lifecycle.RaiseLevelReset();
    }

    // ReInit fires at the end of a level too: raise the level reset here as well.
    [HarmonyPatch(typeof(Updater), "ReInit")]
    internal static class UpdaterReInit
    {
        static void Postfix() => Lifecycle.RaiseLevelReset();
    }

    // ---- Make the lobby's version text show we loaded. -------------------
    // Append our tag to the game's version string once.
    [HarmonyPatch(typeof(printText), "Awake")]
    internal static class VersionTag
    {
        static void Postfix(printText __instance)
        {
            // Does nothing until the registry is built, or when lobby tagging is turned off in the
            // config.
            if (!AbilityRegistry.Ready || !MayhemConfig.TagLobbies.Value) return;
            if (Constants.version == null || Constants.version.Contains("+Mayhem")) return;
            Constants.version += MayhemConfig.VersionTag;
            if (!MayhemConfig.ShowVersionTagInMenu.Value) return;
            // Optional secondary line: printText's text component (TMP).
            var tmp = __instance.GetComponent<TMPro.TextMeshProUGUI>();
            // The TMP size tag shrinks the added second line to 60%.
            if (tmp != null) tmp.text += "\n<size=60%>+ Mayhem 1.0.0</size>";
        }
    }

    // ---- Let our icon names bypass localization. -------------------------
    // Our ability names have no translations (English only); pass the name
    // through untouched.
    [HarmonyPatch(typeof(LocalizationTable), "getText")]
    internal static class LocalizationPassthrough
    {
        static bool Prefix(string enText, ref string __result)
        {
            // Returning true lets the original getText run. For a Mayhem name the original is
            // skipped and the input text is returned unchanged. The name match ignores case.
            if (enText == null || !AbilityCatalog.IsMayhemNameIgnoreCase(enText)) return true;
            __result = enText;
            return false;
        }
    }
}
