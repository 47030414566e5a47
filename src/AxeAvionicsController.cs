/*
 * Decides, every second and on demand, how much steering the active vessel gets, and enforces it.
 * Unless the infinite-electricity cheat is on, Recompute asks AxeControlLockerUtils.ShouldLock for
 * a lock level and noise and announces entering or leaving the degraded regime. It then hands the
 * level to SetLevel, which sets a game input lock and turns off the stock autopilot and SAS on a
 * change to a locked level, and to UpdateMechJeb. FlightInputModifier, hooked on the vessel's
 * post-autopilot update, zeroes axes while locked; ApplyDegradation either locks a given control
 * state or passes it through the noise helpers. The autopilot add-on is reached only through
 * reflection handles resolved once per process in Awake; each use checks them for null, so without
 * the add-on those steps do nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using KSP.UI.Screens;

namespace RPAxe
{
    /// <summary>
    /// Created again on each flight scene load (the false argument); Instance points at the live
    /// copy.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class AxeAvionicsController : MonoBehaviour
    {
        public static AxeAvionicsController Instance { get; private set; }
        public AxeControlLockerUtils.LockLevel Level { get { return _level; } }
        public float ControlNoise { get { return _noise; } }

        private AxeControlLockerUtils.LockLevel _level = AxeControlLockerUtils.LockLevel.Unlocked;
        private const ControlTypes LockMask = (ControlTypes)45UL;
        /// <summary>
        /// SetControlLock applies LockMask under this ID, and every RemoveControlLock call lifts it
        /// by the same ID.
        /// </summary>
        private const string LockID = "AxeAvionicsLock";
        private const float UpdateFrequency = 1f;
        private Vessel _vessel;
        private float _noise;
        /// <summary>
        /// -1 means no capacity has been recorded yet, so AnnounceRegime cannot take the first
        /// report for a staging drop.
        /// </summary>
        private float _lastCapacity = -1f;
        private bool _wasDegraded;
        private float _nextReminder;
        private const float ReminderInterval = 30f;
        /// <summary>
        /// Reused for every lock-level change, so each new text is posted through the same 6-second
        /// message object.
        /// </summary>
        private readonly ScreenMessage _message = new ScreenMessage("", 6f, ScreenMessageStyle.UPPER_LEFT);
        /// <summary>
        /// _requested asks Update for a recompute; _started stays false until CheckLoop's first
        /// recompute, so earlier events are ignored.
        /// </summary>
        private bool _requested;
        private bool _started;

        /// <summary>
        /// Static, so the assembly scan in Awake runs once per process and the handles are shared
        /// by every controller instance; _masterMechJeb below is per instance.
        /// </summary>
        private static bool _mjResolved;
        private static MethodInfo _getMasterMechJeb;
        private static PropertyInfo _mjDeactivate;
        private object _masterMechJeb;
        private static MethodInfo _mjGetModule;
        private static PropertyInfo _mjModuleEnabled;
        /// <summary>
        /// Last client state applied to the add-on; starting at true means the first vessel without
        /// an attitude reference triggers a disable.
        /// </summary>
        private bool _mjClientsAllowed = true;
        /// <summary>
        /// Used both as names to fetch computer modules and as type names matched against the
        /// attitude controller's user pool.
        /// </summary>
        private static readonly string[] MjAttitudeClients = { "MechJebModuleSmartASS", "MechJebModuleNodeExecutor" };
        private static MemberInfo _mjUsersMember;
        private static MethodInfo _mjUsersRemove;
        private const float AttitudeNagInterval = 8f;
        private float _nextAttitudeNag;

        private void Awake()
        {
            Instance = this;
            if (_mjResolved) return;
            _mjResolved = true;
            for (int i = 0; i < AssemblyLoader.loadedAssemblies.Count; i++)
            {
                var asm = AssemblyLoader.loadedAssemblies[i];
                // Only the first assembly with this name is used; any type or member it lacks
                // stays null.
                if (asm.assembly.GetName().Name != "MechJeb2") continue;
                var coreType = asm.assembly.GetType("MuMech.MechJebCore");
                var vesselExtType = asm.assembly.GetType("MuMech.VesselExtensions");
                if (coreType != null) _mjDeactivate = coreType.GetProperty("DeactivateControl", BindingFlags.Instance | BindingFlags.Public);
                if (vesselExtType != null) _getMasterMechJeb = vesselExtType.GetMethod("GetMasterMechJeb", BindingFlags.Public | BindingFlags.Static);
                if (coreType != null) _mjGetModule = coreType.GetMethod("GetComputerModule", BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(string) }, null);
                var modType = asm.assembly.GetType("MuMech.ComputerModule");
                if (modType != null) _mjModuleEnabled = modType.GetProperty("Enabled", BindingFlags.Instance | BindingFlags.Public);
                var attType = asm.assembly.GetType("MuMech.MechJebModuleAttitudeController");
                // Users may be a field or a property, so whichever exists is kept as a MemberInfo
                // and later read through the matching reflection call.
                if (attType != null) _mjUsersMember = (MemberInfo)attType.GetField("Users", BindingFlags.Instance | BindingFlags.Public) ?? attType.GetProperty("Users", BindingFlags.Instance | BindingFlags.Public);
                var poolType = asm.assembly.GetType("MuMech.UserPool");
                // DeclaredOnly plus the single object parameter pick the pool's own
                // Remove(object), not an inherited overload.
                if (poolType != null) _mjUsersRemove = poolType.GetMethod("Remove", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public, null, new Type[] { typeof(object) }, null);
                break;
            }
        }

        private void Start()
        {
            GameEvents.onVesselWasModified.Add(OnVesselModified);
            GameEvents.onVesselCrewWasModified.Add(OnVesselModified);
            GameEvents.onVesselSwitching.Add(OnVesselSwitching);
            GameEvents.onStageActivate.Add(OnStage);
            // Input filtering is hooked onto the vessel active at start; vessels switched to later
            // are hooked in OnVesselSwitching.
            _vessel = FlightGlobals.ActiveVessel;
            if (_vessel != null && _vessel.loaded)
                _vessel.OnPostAutopilotUpdate += FlightInputModifier;
            if (_vessel != null)
                AxeControlLockerUtils.SeedMisdirect((int)_vessel.persistentId);
            StartCoroutine(CheckLoop());
        }

        /// <summary>
        /// Events only set a flag that Update consumes, so several events in one frame cause a
        /// single recompute.
        /// </summary>
        private void OnVesselModified(Vessel v) { if (_started) _requested = true; }
        private void OnStage(int s) { if (_started) _requested = true; }

        private void OnVesselSwitching(Vessel from, Vessel to)
        {
            if (from != null)
                from.OnPostAutopilotUpdate -= FlightInputModifier;
            if (to != null && to.loaded)
                to.OnPostAutopilotUpdate += FlightInputModifier;
        }

        private void FlightInputModifier(FlightCtrlState st)
        {
            // Any level other than Unlocked overwrites the steering axes after the autopilot has
            // written them, so both player and autopilot steering are cancelled.
            if (_level == AxeControlLockerUtils.LockLevel.Unlocked) return;
            ApplyLock(st);
        }

        /// <summary>
        /// Hard lock — rotation and translation input are zeroed; the throttle
        /// is zeroed too under full lock, while axial lock keeps it.
        /// </summary>
        private void ApplyLock(FlightCtrlState st)
        {
            st.yaw = st.pitch = st.roll = 0f;
            st.X = st.Y = 0f;
            if (_level == AxeControlLockerUtils.LockLevel.Locked)
                st.Z = 0f; // axial keeps the throttle channel; full lock does not
        }

        // Degrades the attitude input with noise while guidance is over capacity.
        // The noise only applies while an attitude target is armed. Under a hard
        // lock the input is locked instead.
        internal void ApplyDegradation(FlightCtrlState st)
        {
            if (st == null) return;
            // An override of 0 or more replaces _noise and bypasses the lock branch; otherwise a
            // locked level zeroes axes instead of adding noise, and zero noise leaves the input
            // alone.
            float noise = _noise;
            if (TestNoiseOverride >= 0f) noise = TestNoiseOverride; // self-test seam: degradation with no mode flip
            else if (_level != AxeControlLockerUtils.LockLevel.Unlocked) { ApplyLock(st); return; } // hard lock — real flight only
            if (noise <= 0f) return;
            // Without an armed target the helpers still run, but with magnitude 0: for example
            // noise 0.3 while unarmed passes 0 to every call.
            bool armed = AxeControlLockerUtils.ComputeArmed(st, AutopilotTargetActive());
            float magnitude = armed ? noise : 0f;
            // Two passes by default.
            int passes = TestPassesOverride > 0 ? TestPassesOverride : 2;
            for (int i = 0; i < passes; i++)
            {
                // Each pass works on the previous pass's output, so with the default of two passes
                // each helper runs twice in this order.
                AxeControlLockerUtils.ApplyAdversarial(ref st.pitch, ref st.yaw, ref st.roll, magnitude);
                AxeControlLockerUtils.ApplyChaos(ref st.pitch, ref st.yaw, ref st.roll, magnitude);
                AxeControlLockerUtils.ApplyMisdirect(ref st.pitch, ref st.yaw, ref st.roll, magnitude);
            }
        }

        /// <summary>
        /// Does a guided attitude track count as ARMED on this vessel — KSP's own autopilot in a mode
        /// other than stability assist, or a MechJeb attitude controller with a live client.
        /// </summary>
        internal bool AutopilotTargetActive()
        {
            var v = _vessel;
            // Stability assist alone does not count; any other enabled stock autopilot mode does,
            // and otherwise the add-on's attitude controller decides.
            if (v != null && v.Autopilot != null && v.Autopilot.Enabled
                && v.Autopilot.Mode != VesselAutopilot.AutopilotMode.StabilityAssist)
                return true;
            return MechJebAttitudeHeld();
        }

        private bool MechJebAttitudeHeld()
        {
            // _masterMechJeb is only filled in by UpdateMechJeb, so this returns false after a
            // vessel change until the next recompute.
            if (_masterMechJeb == null || _mjGetModule == null || _mjUsersMember == null) return false;
            var att = _mjGetModule.Invoke(_masterMechJeb, new object[] { "MechJebModuleAttitudeController" });
            if (att == null) return false;
            var field = _mjUsersMember as FieldInfo;
            var usersValue = field != null ? field.GetValue(att) : ((PropertyInfo)_mjUsersMember).GetValue(att, null);
            var users = usersValue as System.Collections.IEnumerable;
            if (users == null) return false;
            // Any non-null entry in the user pool counts as a live client.
            foreach (var u in users)
                if (u != null) return true;
            return false;
        }

        private System.Collections.IEnumerator CheckLoop()
        {
            // Waits at most 250 fixed updates for an active, unpacked vessel, then carries on even
            // if none appeared.
            for (int i = 0; i < 250 && (FlightGlobals.ActiveVessel == null || FlightGlobals.ActiveVessel.packed); i++)
                yield return new WaitForFixedUpdate();
            _started = true;
            Recompute();
            // Regular one-second recomputes until the scene is no longer flight.
            while (HighLogic.LoadedSceneIsFlight)
            {
                yield return new WaitForSeconds(UpdateFrequency);
                Recompute();
            }
        }

        // Also recomputes on demand: after a vessel change or a modify/stage event.
        private void Update()
        {
            // Outside a ready flight scene the input lock is removed every frame and nothing else
            // runs.
            if (!HighLogic.LoadedSceneIsFlight || !FlightGlobals.ready)
            {
                InputLockManager.RemoveControlLock(LockID);
                return;
            }
            if (_vessel != FlightGlobals.ActiveVessel)
            {
                _vessel = FlightGlobals.ActiveVessel;
                // A vessel change drops the cached add-on core, resets the client state and noise
                // helpers, reseeds from the new id and asks for a recompute.
                _masterMechJeb = null;
                _mjClientsAllowed = true;
                _requested = true;
                AxeControlLockerUtils.ResetAdversarial();
                if (_vessel != null) AxeControlLockerUtils.SeedMisdirect((int)_vessel.persistentId);
            }
            if (_requested)
            {
                _requested = false;
                Recompute();
            }
            // Runs every frame, not only on recompute; it returns at once while clients are
            // allowed or no add-on core is cached.
            EnforceAttitudeClients();
        }

        private void Recompute()
        {
            // With no active vessel there is nothing to limit, so noise is cleared and controls
            // are unlocked.
            if (_vessel == null)
            {
                _noise = 0f;
                SetLevel(AxeControlLockerUtils.LockLevel.Unlocked);
                return;
            }

            AxeControlLockerUtils.LockLevel level;
            float maxCapacity;
            float vesselMass;

            // Cheat override: Infinite Electricity grants full guidance authority
            // bypassing all avionics mass checks.
            if (CheatOptions.InfiniteElectricity)
            {
                // This path skips AnnounceRegime and leaves EffectiveNoiseHz as it was.
                level = AxeControlLockerUtils.LockLevel.Unlocked;
                _noise = 0f;
            }
            else
            {
                // ShouldLock writes _noise directly through its out parameter, so ApplyDegradation
                // sees the new value even when SetLevel below changes nothing.
                level = AxeControlLockerUtils.ShouldLock(_vessel.Parts, out maxCapacity, out vesselMass, out _noise);
                AnnounceRegime(maxCapacity, vesselMass, level);
                AxeControlLockerUtils.EffectiveNoiseHz = AxeControlLockerUtils.HzForMass(vesselMass);
            }

            SetLevel(level);
            // Runs after SetLevel so the add-on's DeactivateControl is set from the new level.
            UpdateMechJeb();
        }

        // Announces entering and leaving the degraded regime, with a periodic
        // reminder while it lasts. A drop in rated capacity since the last
        // recompute is reported as the primary avionics having been staged.
        private void AnnounceRegime(float maxCapacity, float vesselMass, AxeControlLockerUtils.LockLevel lvl)
        {
            // Degraded means noise while still unlocked with a positive rated capacity; a locked
            // level is never counted as degraded.
            bool nominal = lvl == AxeControlLockerUtils.LockLevel.Unlocked && maxCapacity > 0f;
            bool degraded = _noise > 0f && nominal;
            if (degraded && !_wasDegraded)
            {
                // Entering the regime with capacity down more than 0.01 from the last recompute
                // gives the staging text, as 12 t falling to 4 t does; the first report, with
                // _lastCapacity at -1, gets the over-capacity text.
                string msg = _lastCapacity >= 0f && maxCapacity < _lastCapacity - 0.01f
                    ? string.Format("Primary avionics staged — remaining unit rated {0:N1} t, vessel {1:N1} t. Guidance degraded.", maxCapacity, vesselMass)
                    : string.Format("Avionics over capacity — {0:N1} t vs {1:N1} t rated. Guidance degraded.", vesselMass, maxCapacity);
                Announce(msg);
                _nextReminder = Time.time + ReminderInterval;
            }
            else if (!degraded && _wasDegraded)
            {
                // Leaving for a locked level announces nothing here; SetLevel posts its own
                // message.
                if (nominal)
                    Announce("Vessel within avionics rating. Guidance nominal.");
            }
            else if (degraded && Time.time >= _nextReminder)
            {
                Announce(string.Format("Avionics still over capacity — {0:N1} t vs {1:N1} t rated.", vesselMass, maxCapacity));
                _nextReminder = Time.time + ReminderInterval;
            }
            _wasDegraded = degraded;
            _lastCapacity = maxCapacity;
        }

        public static void Announce(string text)
        {
            // All announcements share one 7-second message object, separate from the lock-level
            // message.
            _announce.message = text;
            ScreenMessages.PostScreenMessage(_announce);
        }

        private void SetLevel(AxeControlLockerUtils.LockLevel level)
        {
            // Only a change of level acts, so the autopilot and SAS are switched off and a message
            // posted once per transition, not on each recompute.
            if (level == _level) return;
            _level = level;
            if (level != AxeControlLockerUtils.LockLevel.Unlocked)
            {
                InputLockManager.SetControlLock(LockMask, LockID);
                _vessel.Autopilot.Disable();
                _vessel.ActionGroups.SetGroup(KSPActionGroup.SAS, false);
                _message.message = level == AxeControlLockerUtils.LockLevel.Axial
                    ? "Avionics: spin-stabilized — axial thrust only (no steering)"
                    : "Avionics: no guidance — attitude locked (throttle & staging only)";
            }
            else
            {
                InputLockManager.RemoveControlLock(LockID);
                _message.message = "Avionics: guidance online — controls unlocked";
            }
            ScreenMessages.PostScreenMessage(_message);
        }

        private void UpdateMechJeb()
        {
            if (_getMasterMechJeb == null || _mjDeactivate == null) return;
            // Fetched for the active vessel and cached until Update clears it on a vessel switch.
            if (_masterMechJeb == null) _masterMechJeb = _getMasterMechJeb.Invoke(null, new object[] { FlightGlobals.ActiveVessel });
            if (_masterMechJeb == null) return;
            // DeactivateControl is true for Axial and Locked, false for Unlocked.
            _mjDeactivate.SetValue(_masterMechJeb, _level != AxeControlLockerUtils.LockLevel.Unlocked, null);
            UpdateMechJebAttitudeClients();
        }

        private bool VesselHasAttitudeReference()
        {
            var v = _vessel;
            // With no vessel or no parts, a crewed vessel, or any avionics module reporting
            // ProvidesAttitudeReference, the reference counts as present.
            if (v == null || v.Parts == null || v.Parts.Count == 0) return true;
            if (v.GetCrewCount() > 0) return true;
            for (int i = 0; i < v.Parts.Count; i++)
            {
                var mods = v.Parts[i].Modules;
                for (int j = 0; j < mods.Count; j++)
                {
                    var av = mods[j] as ModuleAxeAvionics;
                    if (av != null && av.ProvidesAttitudeReference) return true;
                    var fx = mods[j] as ModuleAxeFixedAvionics;
                    if (fx != null && fx.ProvidesAttitudeReference) return true;
                }
            }
            return false;
        }

        // Attitude-holding clients follow the same reference rule: no reference =
        // no holding. Local-only disable.
        private void UpdateMechJebAttitudeClients()
        {
            if (_mjGetModule == null || _mjModuleEnabled == null) return;
            bool allowed = VesselHasAttitudeReference();
            // Acts only when the answer changes, so the modules are toggled and the notice
            // announced once per change.
            if (allowed == _mjClientsAllowed) return;
            _mjClientsAllowed = allowed;
            for (int i = 0; i < MjAttitudeClients.Length; i++)
            {
                var mod = _mjGetModule.Invoke(_masterMechJeb, new object[] { MjAttitudeClients[i] });
                if (mod != null) _mjModuleEnabled.SetValue(mod, allowed, null);
            }
            if (!allowed)
                Announce("No attitude reference — vector holds and node execution unavailable. Deep-Space Bus required.");
        }

        // Disabling the computer module does not remove a client that is already
        // in MJ's attitude controller user pool, so named clients are pulled back
        // out while there is no attitude reference. The announcement is
        // rate-limited and only made when something was actually removed.
        private void EnforceAttitudeClients()
        {
            if (_mjClientsAllowed || _masterMechJeb == null) return;
            if (_mjGetModule == null || _mjUsersMember == null || _mjUsersRemove == null) return;
            var att = _mjGetModule.Invoke(_masterMechJeb, new object[] { "MechJebModuleAttitudeController" });
            if (att == null) return;
            var field = _mjUsersMember as FieldInfo;
            var users = ((field != null ? field.GetValue(att) : ((PropertyInfo)_mjUsersMember).GetValue(att, null))) as System.Collections.IEnumerable;
            if (users == null) return;
            // Matches are collected first and removed after the loop, so the pool is not changed
            // while it is being enumerated.
            List<object> doomed = null;
            foreach (var u in users)
            {
                if (u == null) continue;
                string typeName = u.GetType().Name;
                for (int i = 0; i < MjAttitudeClients.Length; i++)
                    if (typeName == MjAttitudeClients[i]) { (doomed = doomed ?? new List<object>()).Add(u); break; }
            }
            if (doomed == null) return;
            for (int i = 0; i < doomed.Count; i++) _mjUsersRemove.Invoke(users, new object[] { doomed[i] });
            // Removal happens every frame, but the notice is posted at most every
            // AttitudeNagInterval seconds.
            if (Time.time < _nextAttitudeNag) return;
            _nextAttitudeNag = Time.time + AttitudeNagInterval;
            bool node = false;
            // The node-execution text is chosen if any removed client was the node executor.
            for (int i = 0; i < doomed.Count && !node; i++) node = doomed[i].GetType().Name == "MechJebModuleNodeExecutor";
            Announce(node
                ? "No attitude reference — this bus cannot execute a maneuver node. Fit a Deep-Space Bus, or burn it by hand."
                : "No attitude reference — this bus cannot hold a vector. Fit a Deep-Space Bus, or fly it by hand.");
        }

        private void OnDestroy()
        {
            // Clears the singleton only if it is this copy, lifts the input lock, unsubscribes
            // the game events added in Start and unhooks the input filter from the active vessel.
            if (Instance == this) Instance = null;
            InputLockManager.RemoveControlLock(LockID);
            GameEvents.onVesselWasModified.Remove(OnVesselModified);
            GameEvents.onVesselCrewWasModified.Remove(OnVesselModified);
            GameEvents.onVesselSwitching.Remove(OnVesselSwitching);
            GameEvents.onStageActivate.Remove(OnStage);
            if (FlightGlobals.ActiveVessel != null)
                FlightGlobals.ActiveVessel.OnPostAutopilotUpdate -= FlightInputModifier;
        }

        private static readonly ScreenMessage _announce = new ScreenMessage("", 7f, ScreenMessageStyle.UPPER_LEFT);

        /// <summary>Self-test handles: when set, ApplyDegradation runs with this magnitude
        /// instead of the controller's own noise and without the hard-lock branch.
        /// Default off.</summary>
        internal static float TestNoiseOverride = -1f;
        internal static int TestPassesOverride = -1; // <= 0 uses the default of two passes, > 0 runs that many passes
    }
}
