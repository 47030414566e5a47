/*
 * In the spaceplane hangar, a Harmony prefix on the stock launch call replaces the launch with a
 * window whenever an airlaunch level is unlocked and the ship has parts. The window measures the
 * ship once when it opens and parses the typed fields on every GUI pass. On confirmation it
 * stores the parameters in AxeAirlaunchState and the fee to charge once the launch passes every
 * other gate (a prefix on FlightDriver.StartWithNewLaunch that runs last). Both the Airlaunch and Runway
 * buttons only raise _launchQueued, and the next Update calls Resume. Resume sets the static
 * _resume bypass and invokes goForLaunch by reflection, so the prefix lets exactly that one call
 * through. Cancel, and scene teardown while the window is open, instead remove the stock launch
 * input lock.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RPAxe.Airlaunch
{
    /// <summary>
    /// Airlaunch "launch point": a Harmony prefix on EditorLogic.goForLaunch opens the airlaunch window
    /// for hangar craft. Airlaunch arms the fee, stores the pending parameters and queues one
    /// re-invocation of goForLaunch, which the prefix lets through so the vessel spawns normally; the
    /// flight addon then moves it into the air. The re-invocation is deferred to the next Update because
    /// goForLaunch is itself the caller of the window's button handler.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class AxeAirlaunchEditor : MonoBehaviour
    {
        /// <summary>
        /// Live editor addon; the static prefix reaches the per-scene window state through it, and
        /// OnDestroy clears it only if it still points at this object.
        /// </summary>
        internal static AxeAirlaunchEditor Instance;
        /// <summary>
        /// Static, so the Harmony patch is applied once per process even though a new addon
        /// instance is created for every editor scene.
        /// </summary>
        static bool _patched;
        /// <summary>
        /// Used both as the patch target and by Resume for the reflective re-invocation; it stays
        /// null if the lookup fails.
        /// </summary>
        static MethodInfo _goForLaunch;
        static bool _resume; // set only for the deferred re-invoke, so the prefix doesn't re-open the dialog
        static double _feeDue; // the armed airlaunch's fee, charged when the launch really starts

        /// <summary>
        /// True while the window is shown: OnGUI draws only then, and the prefix swallows launch
        /// calls while it is set.
        /// </summary>
        bool _open;
        /// <summary>
        /// Raised by the Runway button or by a successful airlaunch, and consumed by the next
        /// Update.
        /// </summary>
        bool _launchQueued;
        AxeAirlaunchTechLevel _lvl;
        AxeAirlaunchParams _p;
        /// <summary>
        /// Text buffers for the fields; ParseValidate turns them into _p, and the downrange
        /// distance is typed in km.
        /// </summary>
        string _sAlt, _sVel, _sHead, _sDist, _sBear;
        static GUIStyle _warn;
        string _err;
        double _shipMassT;
        Vector3 _shipSize;
        /// <summary>
        /// Set once in OpenWindow; while it is false the Airlaunch button stays disabled and
        /// _fitReason is shown as a warning.
        /// </summary>
        bool _fits;
        string _fitReason;
        /// <summary>
        /// Centred 350 px wide; for example, on a 1920 px screen x is 785. The height of 10 is only
        /// a start value, because GUILayout.Window grows the rect to fit its content.
        /// </summary>
        Rect _win = new Rect(Screen.width / 2 - 175, Screen.height / 2 - 170, 350, 10);

        void Awake()
        {
            Instance = this;
            // Runs on every editor entry, ahead of the once-only patch guard, so the clear happens
            // even when the hook already exists.
            AxeAirlaunchState.Clear();
            _feeDue = 0;
            if (_patched) return;
            _patched = true;

            _goForLaunch = AccessTools.Method(typeof(EditorLogic), "goForLaunch");
            // If the lookup fails, _patched stays true, so later scenes never retry, and launches
            // stay fully stock.
            if (_goForLaunch == null) { Debug.LogError("[AXE] airlaunch: EditorLogic.goForLaunch not found; editor hook disabled."); return; }
            // BindingFlags.NonPublic and Static are needed because the prefix is a private static
            // method.
            var prefix = new HarmonyMethod(typeof(AxeAirlaunchEditor).GetMethod(nameof(GoForLaunchPrefix), BindingFlags.Static | BindingFlags.NonPublic));
            var harmony = new Harmony("rpaxe.airlaunch");
            harmony.Patch(_goForLaunch, prefix: prefix);
            harmony.Patch(AccessTools.Method(typeof(FlightDriver), nameof(FlightDriver.StartWithNewLaunch)),
                prefix: new HarmonyMethod(typeof(AxeAirlaunchEditor).GetMethod(nameof(ChargeFeePrefix), BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.Last });
            Debug.Log("[AXE] airlaunch editor hook applied (EditorLogic.goForLaunch).");
        }

        void OnDestroy()
        {
            if (_open)
                ReleaseStockLaunchLock(); // the prefix blocked this scene's launch; drop its input lock
            if (Instance == this) Instance = null;
        }

        void Update()
        {
            // The flag is cleared before Resume so that an exception from the launch cannot cause
            // a repeat on the next frame.
            if (!_launchQueued) return;
            _launchQueued = false;
            Resume();
        }

        // ---------------------------------------------------------------- hook

        static bool GoForLaunchPrefix()
        {
            // Harmony runs the original method only when this returns true; consuming the flag
            // here lets exactly one re-invocation pass.
            if (_resume) { _resume = false; return true; } // the deferred re-invoke: let it run
            if (Instance == null) return true;
            if (Instance._open) return false;              // dialog is up: eat re-entrant calls/clicks

            // Open only for hangar craft with an unlocked airlaunch level; everything else launches conventionally.
            if (EditorDriver.editorFacility != EditorFacility.SPH) return true;
            if (!AxeAirlaunchTechLevel.AnyUnlocked()) return true;
            // OpenWindow returns false when there is no level or the ship has no parts, and the
            // negation then lets the stock launch proceed.
            return !Instance.OpenWindow();
        }

        // After the other prefixes (the unpaid-parts gate may send the player back): the fee is paid
        // only by a launch that goes ahead.
        static void ChargeFeePrefix(bool __runOriginal)
        {
            if (!__runOriginal || _feeDue <= 0) return;
            Funding.Instance?.AddFunds(-_feeDue, TransactionReasons.VesselRollout);
            _feeDue = 0;
        }

        /// <summary>Drops the armed airlaunch: no fee and no pending parameters for any later launch.</summary>
        internal static void Disarm()
        {
            AxeAirlaunchState.SetPending(null);
            _feeDue = 0;
        }

        static void ReleaseStockLaunchLock()
        {
            // The lock is removed by name; this happens on Cancel and on teardown, but not on
            // Runway or Airlaunch, because there the re-invoked launch continues.
            InputLockManager.RemoveControlLock("EditorLogic_launchSequence");
        }

        // ---------------------------------------------------------------- window

        bool OpenWindow()
        {
            _lvl = AxeAirlaunchTechLevel.GetCurrentLevel();
            if (_lvl == null) return false; // no unlocked level
            ShipConstruct ship = EditorLogic.fetch != null ? EditorLogic.fetch.ship : null;
            if (ship == null || ship.parts == null || ship.parts.Count == 0) return false;

            // Dry mass plus resource mass summed over all parts; for example, parts of 1.5 + 2.0
            // and 0.5 + 0 give 4.0.
            double m = 0;
            foreach (Part pp in ship.parts)
                m += pp.mass + pp.GetResourceMass();
            _shipMassT = m;
            _shipSize = ShipConstruction.CalculateCraftSize(ship);
            // Fit is judged only here; DrawWindow reuses the stored result and reason.
            _fits = _lvl.CanLaunch(_shipMassT, _shipSize, out _fitReason);

            _p = new AxeAirlaunchParams
            {
                // Default to the level's maximum altitude and velocity.
                Altitude = _lvl.MaxAltitude,
                Velocity = _lvl.MaxVelocity,
                Heading  = 270,
                Distance = 0,   // over the launch site: no re-positioning
                Bearing  = 90
            };
            // The fields are seeded from the defaults, so the first ParseValidate reproduces them;
            // the "0" format rounds to whole numbers, for example 12345.6 becomes "12346".
            _sAlt = _p.Altitude.ToString("0");
            _sVel = _p.Velocity.ToString("0");
            _sHead = _p.Heading.ToString("0");
            // The distance field is in km while _p.Distance is in metres; ParseValidate multiplies
            // by 1000.
            _sDist = "0";
            _sBear = _p.Bearing.ToString("0");
            _err = null;
            _open = true;
            return true;
        }

        /// <summary>
        /// Width of the label column in pixels, used by Row.
        /// </summary>
        const float _indent = 130;
        void OnGUI()
        {
            if (!_open) return;
            GUI.skin = HighLogic.Skin;
            // The instance ID serves as the window ID; the returned rect keeps both the dragged
            // position and the size from layout.
            _win = GUILayout.Window(GetInstanceID(), _win, DrawWindow, "Airlaunch");
        }

        void DrawWindow(int id)
        {
            GUILayout.BeginVertical();
            // MaxMass is divided by 1000 for display; for example, 25000 is shown as "25".
            GUILayout.Label($"Envelope: ≤ {_lvl.MaxMass / 1000.0:0.#} t,  ≤ {_lvl.MaxAltitude:0} m,  ≤ {_lvl.MaxVelocity:0} m/s");
            GUILayout.Label($"Ship: {_shipMassT:0.#} t,  {_shipSize.x:0.#} x {_shipSize.y:0.#} x {_shipSize.z:0.#} m");
            if (!_fits) Warn(_fitReason);

            GUILayout.Space(4);
            Row("Altitude (m)", ref _sAlt);
            Row("Velocity (m/s)", ref _sVel);
            Row("Heading (°)", ref _sHead);
            Row("Downrange (km)", ref _sDist);
            Row("Bearing from site (°)", ref _sBear);
            // Runs on every GUI event, so _err follows the text fields live and gates the
            // Airlaunch button below.
            ParseValidate();

            double fee = _lvl.LaunchCost;
            GUILayout.Label(fee > 0 ? $"Airlaunch fee: {fee:N0} funds" : "Airlaunch fee: none");

            if (_err != null) Warn(_err);
            GUILayout.Space(4);
            GUILayout.BeginHorizontal();
            // Only the Airlaunch button is affected, because GUI.enabled is reset to true
            // immediately after it.
            GUI.enabled = _fits && _err == null;
            if (GUILayout.Button("Airlaunch"))
                DoAirlaunch(fee);
            GUI.enabled = true;
            // Resets only the altitude and velocity text; the next pass parses them.
            if (GUILayout.Button("Max"))
            {
                _sAlt = _lvl.MaxAltitude.ToString("0");
                _sVel = _lvl.MaxVelocity.ToString("0");
            }
            if (GUILayout.Button("Runway"))
            {
                // Closes the window without a fee or pending parameters, so the stock launch runs
                // on the next Update.
                _open = false;
                Disarm();
                _launchQueued = true; // launch conventionally on the next Update
            }
            if (GUILayout.Button("Cancel"))
            {
                _open = false;
                ReleaseStockLaunchLock(); // drop the launch input lock the prefix blocked
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUI.DragWindow();
        }

        void DoAirlaunch(double fee)
        {
            // Re-validates at the moment of the click rather than trusting the earlier pass.
            ParseValidate();
            if (!_fits || _err != null) return;
            // When Funding.Instance is null, the fee is neither checked nor charged.
            if (Funding.Instance != null)
            {
                // For example, with funds of 4,000 and a fee of 5,000 the error is shown and the
                // window stays open; a zero fee also blocks when funds are negative.
                if (Funding.Instance.Funds < fee)
                {
                    _err = $"Insufficient funds ({Funding.Instance.Funds:N0} < {fee:N0})";
                    return;
                }
            }
            // Charged as a negative AddFunds tagged VesselRollout when the launch starts.
            _feeDue = fee;
            // Stored before the queued launch so that the flight addon finds the parameters when
            // its scene starts.
            AxeAirlaunchState.SetPending(_p);
            _open = false;
            _launchQueued = true; // goForLaunch is our caller, so don't re-enter it from here
            Debug.Log($"[AXE] airlaunch armed: alt {_p.Altitude:0} m, vel {_p.Velocity:0} m/s, hdg {_p.Heading:0}°, fee {fee:N0}");
        }

        /// <summary>Re-invokes the stock launch with the prefix bypassed, so the vessel spawns normally;
        /// the AxeAirlaunchFlight addon then moves it into the air.</summary>
        void Resume()
        {
            // Set before Invoke because the prefix reads and clears it on entry.
            _resume = true;
            try
            {
                // Runs on EditorLogic.fetch; an exception thrown inside the launch reaches the
                // catch wrapped by reflection.
                _goForLaunch.Invoke(EditorLogic.fetch, null);
            }
            catch (Exception e)
            {
                // Cleared here as well, in case the prefix never ran, so that the next launch
                // click opens the window again.
                _resume = false;
                Debug.LogError("[AXE] airlaunch: re-invoking goForLaunch failed: " + e);
            }
        }

        void ParseValidate()
        {
            try
            {
                // Any empty or malformed field throws, and the catch replaces _err with a generic
                // message; otherwise Validate decides _err against the level.
                _p.Altitude = double.Parse(_sAlt, NumberStyles.Float);
                _p.Velocity = double.Parse(_sVel, NumberStyles.Float);
                _p.Heading = double.Parse(_sHead, NumberStyles.Float);
                // For example, "12.5" km becomes 12500 m.
                _p.Distance = double.Parse(_sDist, NumberStyles.Float) * 1000.0;
                _p.Bearing = double.Parse(_sBear, NumberStyles.Float);
                _p.Validate(_lvl, out _err);
            }
            catch { _err = "Enter valid numbers"; }
        }

        static void Row(string label, ref string val)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(_indent));
            // A null buffer is drawn as empty; the edited text is written back through the ref.
            val = GUILayout.TextField(val ?? "", GUILayout.Width(90));
            GUILayout.EndHorizontal();
        }

        static void Warn(string s)
        {
            // Built lazily because GUI.skin is only usable inside OnGUI; the static cache copies
            // whichever skin is active at first use, which here is HighLogic.Skin.
            if (_warn == null)
            {
                _warn = new GUIStyle(GUI.skin.label);
                _warn.normal.textColor = XKCDColors.Orange;
                _warn.wordWrap = true;
            }
            GUILayout.Label(s, _warn);
        }
    }
}
