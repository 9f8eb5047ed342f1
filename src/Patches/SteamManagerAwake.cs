/*
 * Adds Mayhem abilities to the game's icon lists when SteamManager and AbilityGrid wake, and then
 * lays out the ability grid again to fit a longer list. The grid prefix adds entries before the
 * grid's own Awake reads them, and the postfix overrides the positions and scales that Awake set.
 * Relayout only acts on grids with more than BaseCount entries. It picks between 4 and 8 columns,
 * choosing whichever count gives the largest square cell inside the panel's margins.
 */
using BoplFixedMath;
using HarmonyLib;
using Mayhem.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Rect = UnityEngine.Rect;

namespace Mayhem.Patches
{
    // Add our abilities to the full icon list as soon as the Steam manager wakes.
    [HarmonyPatch(typeof(SteamManager), "Awake")]
    internal static class SteamManagerAwake
    {
        /// <summary>
        /// Inject ignores any list not named "AbilityIcons", so this only touches the full list.
        /// </summary>
        static void Postfix(SteamManager __instance) => AbilityRegistry.Inject(__instance.abilityIconsFull);
    }

    // The ability grid reads its icon list on Awake; a longer list needs
    // its own layout so the entries fit the frame.
    [HarmonyPatch(typeof(AbilityGrid), "Awake")]
    internal static class AbilityGridAwake
    {
        // Prefix: abilities are in place before layout.
        static void Prefix(AbilityGrid __instance) => AbilityRegistry.Inject(__instance.abilityIcons);

        // Postfix: after Awake's own layout edits; the base layout is kept
        // for short lists, the generic layout is used otherwise.
        static void Postfix(AbilityGrid __instance) => GridLayout.Relayout(__instance);
    }

    internal static class GridLayout
    {
        /// <summary>
        /// Grids of this size or smaller keep the game's own layout. The same count also sets the
        /// target cell size below.
        /// </summary>
        private const int BaseCount = 32;

        /// <summary>
        /// Lay out the ability grid to fit its panel: compact round cells with
        /// a uniform margin on every side, whatever the list size.
        /// </summary>
        public static void Relayout(AbilityGrid grid)
        {
            // Nothing is changed when the grid or its rect is missing, or when the panel has not
            // been sized yet (1 pixel or less).
            if (grid.grid == null || grid.recTrans == null) return;
            int count = grid.grid.Length;
            if (count <= BaseCount) return;
            Rect panel = grid.recTrans.rect;
            if (panel.height <= 1f || panel.width <= 1f) return;

            // Cell target: 90% of the panel area split over the base entry count.
            float target = Mathf.Sqrt(panel.width * panel.height * 0.9f / BaseCount);
            // Example: a 1000×800 panel gives target = sqrt(1000·800·0.9/32) = 150. That makes
            // margin 126 − 75 = 51 and topMargin 122 − 75 = 47.
            float margin = 126f - target * 0.5f;     // outer side; top/bottom get 122
            float topMargin = 122f - target * 0.5f;  // top/bottom a touch tighter

            // Columns computed from the panel the entries actually get: list
            // container minus its own side padding. Search column counts 4..8
            // and keep whichever yields the largest round cell.
            float innerW = panel.width - 2f * margin;
            // Only 95% of the panel height is used below the top margin.
            float innerH = panel.height * 0.95f - topMargin;
            int columns = grid.columns;
            float entry = 0f;
            // Continuing the example with 40 entries: innerW = 898 and innerH = 713. Column counts
            // 4 to 8 give cells of 71.3, 89.1, 101.9, 118.8 and 112.3, so 7 columns win with entry
            // ≈ 118.8. Only a strictly larger cell replaces the current choice.
            for (int c = 4; c <= 8; c++)
            {
                int rows = Mathf.CeilToInt((float)count / c);
                float e = Mathf.Min(innerW / c, innerH / rows);
                if (e > entry) { entry = e; columns = c; }
            }
            grid.columns = columns;
            // Rows are worked out again from the chosen column count.
            grid.rows = Mathf.CeilToInt((float)count / columns);
            grid.entrySize = entry;

            for (int i = 0; i < count; i++)
            {
                AbilityGridEntry e = grid.grid[i];
                int row = i / columns;
                int col = i % columns;
                // Positions are measured from the panel centre. The first cell's centre sits at
                // the left edge plus the margin plus half a cell, and rows go downward from the
                // top margin.
                e.rectTrans.anchoredPosition = new Vector2(
                    -panel.width / 2f + margin + entry * (col + 0.5f),
                     panel.height / 2f - topMargin - entry * (row + 0.5f));
                // Square cell layout: scale each axis to be exact.
                e.rectTrans.localScale = grid.nonSelectedScale * new Vector3(
                    entry / e.rectTrans.rect.width,
                    entry / e.rectTrans.rect.height, 1f);
            }
        }
    }
}
