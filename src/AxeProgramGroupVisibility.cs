/*
 * Sets each contract type's enabled flag from the program state held by AxeProgramHandler. When
 * any flag flips, it marks the Mission Control list for one rebuild. The handler calls Sync after
 * each activation, conclusion and post-load reconciliation, and polls RefreshIfPending from its
 * Update, which consumes the mark. Program requirements are gathered recursively from each type's
 * requirement tree. The set of types that may be toggled is fixed on the first Sync that finds
 * contract types.
 */
using ContractConfigurator;
using ContractConfigurator.Util;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;

namespace RPAxe
{
    // Maps program state onto the Mission Control contract groups: a contract type is enabled
    // only when its program requirements are met (see ProgramActiveRequirement) and it has not
    // reached its completion limit.
    internal static class AxeProgramGroupVisibility
    {
        // Contract type names that were enabled when first seen — types that were disabled
        // from the start must never be toggled.
        private static System.Collections.Generic.HashSet<string> _loadable;

        // An enabled-flag flip does not reach an already-rendered Mission Control list, so a flip
        // marks the list stale; RefreshIfPending — driven from AxeProgramHandler.Update — rebuilds
        // it once (OnClickAll) if the panel is online and no button filter is selected.
        private static bool _refreshPending;

        public static void Sync()
        {
            var h = AxeProgramHandler.Instance;
            if (h == null)
                return;

            var types = ContractType.AllContractTypes;
            if (types == null)
                return;

            // The snapshot is taken before the loop below flips any flag, so types this class
            // later disables stay eligible to be enabled again.
            if (_loadable == null || _loadable.Count == 0)
            {
                _loadable = new System.Collections.Generic.HashSet<string>();
                foreach (var t in types)
                    if (t != null && t.name != null && t.enabled)
                        _loadable.Add(t.name); // captured before any toggling
            }

            var progs = new System.Collections.Generic.List<string>();
            int visible = 0;
            int hidden = 0;
            bool changed = false;

            foreach (var type in types)
            {
                if (type == null || type.name == null || !_loadable.Contains(type.name))
                    continue; // disabled from the start — hands off

                // A maxCompletions of 0 means no limit. With a max of 1 and one completion,
                // atLimit is true and the type is hidden whatever its programs.
                bool atLimit = type.maxCompletions != 0 && type.ActualCompletions() >= type.maxCompletions;

                progs.Clear();
                try
                {
                    Collect(type.Requirements, progs);
                }
                catch
                {
                    // A type whose requirements throw keeps its current flag and is left out of
                    // the visible and hidden counts.
                    continue; // unreadable requirements — leave it as-is
                }

                // no program requirement = unrestricted; any one active program shows the group
                bool show = progs.Count == 0;
                for (int i = 0; !show && i < progs.Count; i++)
                    if (h.IsActive(progs[i]))
                        show = true;

                // A type at its completion limit is hidden too.
                bool wantEnabled = show && !atLimit;

                if (type.enabled != wantEnabled)
                {
                    // The flag is written by reflection through Traverse; changed records that at
                    // least one flip happened in this pass.
                    Traverse.Create(type).Property("enabled").SetValue(wantEnabled);
                    changed = true;
                }

                if (wantEnabled) visible++; else hidden++;
            }

            Debug.Log($"[AXE] Mission Control groups synced to program state: {visible} contract type(s) visible, {hidden} hidden.");

            if (changed)
                _refreshPending = true;
        }

        // Driven every Update by AxeProgramHandler. A stale list is handled once: it is repainted
        // only when the panel is online, has run for a few frames and shows the unfiltered list.
        public static void RefreshIfPending()
        {
            if (!_refreshPending)
                return;
            // The mark is cleared before the checks below, so a panel that is closed, too new or
            // filtered drops the rebuild instead of retrying it.
            _refreshPending = false;

            var ui = MissionControlUI.Instance;
            if (ui == null || MissionControl.Instance == null)
                return;

            // A panel that has run fewer than two ticks is left alone.
            if (ui.ticks < 2)
                return;

            if (HighLogic.CurrentGame == null)
                return;

            // Only the unfiltered All view is rebuilt; a selected button filter leaves the list
            // untouched.
            if (HighLogic.CurrentGame.Parameters.CustomParams<ContractConfiguratorParameters>().lastMCButton != ContractConfiguratorParameters.MissionControlButton.All)
                return;

            // The info panel, detail view, selected mission and selected button are cleared before
            // OnClickAll, so the rebuilt list starts with nothing selected.
            MissionControl.Instance.ClearInfoPanel();
            MissionControl.Instance.panelView.gameObject.SetActive(false);
            MissionControl.Instance.selectedMission = null;
            Traverse.Create(ui).Field("selectedButton").SetValue(null);

            ui.OnClickAll(true);

            Debug.Log("[AXE] Mission Control list rebuilt for a program state change.");
        }

        /// <summary>
        /// Walks the tree depth-first and appends each non-empty program name once; for example, a
        /// parent naming A with a child naming A and B yields [A, B].
        /// </summary>
        private static void Collect(System.Collections.Generic.IEnumerable<ContractRequirement> reqs, System.Collections.Generic.List<string> into)
        {
            if (reqs == null)
                return;

            foreach (var r in reqs)
            {
                if (r == null)
                    continue;

                // Other requirement kinds add no names themselves, but their children are still
                // searched.
                var pr = r as RPAxe.Contracts.ProgramActiveRequirement;
                if (pr?.Programs != null)
                {
                    foreach (var p in pr.Programs)
                        if (!string.IsNullOrEmpty(p) && !into.Contains(p))
                            into.Add(p);
                }

                // Program requirements nested below other requirements count too.
                Collect(r.ChildRequirements, into);
            }
        }
    }
}
