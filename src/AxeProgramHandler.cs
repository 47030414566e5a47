/*
 * Keeps two sets of program keys, active and concluded, in the save's scenario node, and keeps the
 * Mission Control contract groups in step with them. Instance exposes the live module to static
 * code such as AxeProgramGroupVisibility. Activate and Conclude change the sets and then call
 * Sync, while OnSave and OnLoad write and read the sets as repeated values. After each load,
 * Update runs a one-time reconciliation that concludes programs whose completed contracts carry
 * the completion prefix. It also lets the visibility class rebuild a stale list.
 */
using System;
using System.Collections.Generic;
using KSP.UI.Screens;
using Contracts;
using ContractConfigurator;
using UnityEngine;

namespace RPAxe
{
    // AXE's "program state". Programs become ACTIVE through Activate and CONCLUDED through
    // Conclude. Membership is a set of program keys, persisted in this scenario; every change
    // re-syncs the Mission Control group visibility.
    [KSPScenario(ScenarioCreationOptions.AddToExistingScienceSandboxGames | ScenarioCreationOptions.AddToNewScienceSandboxGames
                 | ScenarioCreationOptions.AddToExistingCareerGames | ScenarioCreationOptions.AddToNewCareerGames,
                 GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION, GameScenes.EDITOR)]
    public class AxeProgramHandler : ScenarioModule
    {
        /// <summary>
        /// A contract subtype or type name starting with this prefix marks a conclusion, and the
        /// remainder is the program key: AXE_Complete_Orbit concludes Orbit.
        /// </summary>
        internal const string CompletePrefix = "AXE_Complete_";

        /// <summary>
        /// Keys are compared case-sensitively, and adding a duplicate has no effect.
        /// </summary>
        private readonly HashSet<string> _active = new HashSet<string>();
        private readonly HashSet<string> _concluded = new HashSet<string>();

        /// <summary>Live instance, or null in scenes where the scenario doesn't exist.</summary>
        public static AxeProgramHandler Instance { get; private set; }

        public override void OnAwake()
        {
            base.OnAwake();
            // Set on awake so static callers find the module as soon as it exists; OnDestroy
            // clears it only if it still points here, so an instance created meanwhile is not
            // wiped.
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// A null or empty key is never active.
        /// </summary>
        public bool IsActive(string program) => !string.IsNullOrEmpty(program) && _active.Contains(program);

        /// <summary>True when ALL of the programs are active. A null/empty list always passes.</summary>
        public bool AllActive(List<string> programs)
        {
            if (programs == null || programs.Count == 0)
                return true;
            // A list [A, B] passes only when both A and B are in the active set; unlike IsActive,
            // entries are not screened for empty strings.
            foreach (var p in programs) if (!_active.Contains(p)) return false;
            return true;
        }

        public bool IsConcluded(string program) => !string.IsNullOrEmpty(program) && _concluded.Contains(program);

        public void Activate(string program)
        {
            // HashSet.Add returns false for a program that is already active, so repeat calls
            // neither log nor trigger Sync.
            if (!string.IsNullOrEmpty(program) && _active.Add(program))
            {
                Debug.Log($"[AXE] Program activated: {program}");
                AxeProgramGroupVisibility.Sync();
            }
        }

        public void Conclude(string program)
        {
            if (string.IsNullOrEmpty(program))
                return;
            // Sync runs even when the program was already concluded, because removing it from the
            // active set may still have changed visibility.
            _active.Remove(program);
            if (_concluded.Add(program))
                Debug.Log($"[AXE] Program concluded: {program}");
            AxeProgramGroupVisibility.Sync();
        }

        // --- contract plumbing -------------------------------------------------------------------

        private void Update()
        {
            // Both calls run every frame; each returns at once when it has nothing pending.
            Reconcile();
            AxeProgramGroupVisibility.RefreshIfPending();
        }

        // Reconciliation of AXE_Complete_* -> concluded, deferred to the first Update after OnLoad
        // at which the contract system is loaded and its finished list exists.
        private bool _reconcilePending;

        private void Reconcile()
        {
            // Only OnLoad sets the pending flag.
            if (!_reconcilePending)
                return;
            if (!global::Contracts.ContractSystem.loaded || global::Contracts.ContractSystem.Instance == null)
                return; // list not built yet — retry next Update

            var finished = global::Contracts.ContractSystem.Instance.ContractsFinished;
            if (finished == null)
                return;

            // The flag is cleared only once the finished list exists, so the scan runs once per
            // load and keeps retrying until then.
            _reconcilePending = false;
            foreach (var c in finished)
            {
                if (c == null || c.ContractState != Contract.State.Completed)
                    continue;
                var cfg = c as ConfiguredContract;
                // The key is the ConfiguredContract's subType, falling back to its contract type's
                // name; contracts of other classes give null and are skipped.
                string st = cfg != null ? (!string.IsNullOrEmpty(cfg.subType) ? cfg.subType : cfg.contractType?.name) : null;
                if (string.IsNullOrEmpty(st) || !st.StartsWith(CompletePrefix))
                    continue;
                string program = st.Substring(CompletePrefix.Length);
                if (!_concluded.Contains(program))
                {
                    Debug.LogWarning($"[AXE] Program {program} has a completed conclusion contract but was not "
                        + "recorded as concluded — repairing. (Save predates the ConcludeProgram behaviour.)");
                    // Every repair syncs through Conclude, and the Sync after the loop runs even
                    // when nothing was repaired, so groups match the loaded state.
                    Conclude(program); // removes from active + syncs
                }
            }

            AxeProgramGroupVisibility.Sync();
        }

        public override void OnSave(ConfigNode node)
        {
            // Each key is stored as one repeated value; the order follows set enumeration and
            // carries no meaning.
            foreach (string p in _active)
                node.AddValue("activeProgram", p);
            foreach (string p in _concluded)
                node.AddValue("concludedProgram", p);
        }

        public override void OnLoad(ConfigNode node)
        {
            // Clearing first stops a reload from merging with state from the previous game.
            _active.Clear();
            _concluded.Clear();

            foreach (string p in node.GetValues("activeProgram"))
                _active.Add(p);
            foreach (string p in node.GetValues("concludedProgram"))
            {
                _concluded.Add(p);
                _active.Remove(p); // a program cannot be both; trust the conclusion
            }

            // Reconciliation of AXE_Complete_* -> concluded is deferred to the first Update (see Reconcile).
            _reconcilePending = true;
        }
    }
}
