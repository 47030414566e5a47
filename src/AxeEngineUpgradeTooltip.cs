/*
 * Tooltip text for engine upgrades, cached per part name. The cache is built from the loaded part
 * list, so it is dropped whenever the part loader finishes (AxeEngineUpgradeTooltipCacheReset).
 */
using System.Collections.Generic;
using UnityEngine;

namespace RPAxe
{
    internal static class AxeEngineUpgradeTooltip
    {
        /// <summary>
        /// Tooltip text by part name; stale once parts are reloaded.
        /// </summary>
        private static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();

        internal static void ResetCache()
        {
            _cache.Clear();
            Debug.Log("[AXE] Engine upgrade tooltip cache reset.");
        }
    }
}
