/*
 * Provides the editor's toolbar button and the window for setting up and starting a simulation.
 * The first time the window opens it builds one AxeSimulationParams from the remembered
 * preferences. The text fields keep periapsis, apoapsis, inclination, delay and warp as raw
 * strings until Simulate parses them into that object. Closing, simulating and destruction all
 * copy the current fields back into AxeSimulationPrefs and save them. Simulate only queues the
 * start, and the next Update calls AxeSimulation.StartSim. A second window lists every body, and
 * only the bodies the gate allows have clickable buttons.
 */
using System;
using System.Globalization;
using UnityEngine;
using KSP.UI.Screens;

namespace RPAxe.Simulation
{
    /// <summary>
    /// Editor surface for the sim: an application-launcher button that opens a small window to
    /// choose a target world and configure an orbit, then kicks off the simulation.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class AxeSimulationEditor : MonoBehaviour
    {
        private ApplicationLauncherButton _button;
        private bool _open;
        /// <summary>
        /// When true, OnGUI draws the body chooser in place of the config window.
        /// </summary>
        private bool _chooser;
        /// <summary>
        /// Set by TrySimulate and consumed once by Update, so StartSim runs outside the GUI window
        /// callback.
        /// </summary>
        private bool _startQueued;
        private Vector2 _scroll;
        /// <summary>
        /// Built lazily and then kept for the life of this component, so edits survive closing and
        /// reopening the window.
        /// </summary>
        private AxeSimulationParams _p;
        private string _err;

        void Start()
        {
            // With the feature off, no button is ever added, so the window can't open.
            if (!AxeSimulation.FeatureEnabled) return;
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            // Covers the case where the launcher became ready before this component started and
            // the event already fired.
            if (ApplicationLauncher.Ready) AddButton();
        }

        void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            RemoveButton();
            Remember();
            _open = false;
        }

        void Update()
        {
            if (!_startQueued) return;
            // The flag is cleared before the call, so a failed start posts its error once and is
            // not retried every frame.
            _startQueued = false;
            string err;
            if (!AxeSimulation.StartSim(_p, out err))
                ScreenMessages.PostScreenMessage("Simulation: " + err, 6f, ScreenMessageStyle.UPPER_CENTER);
        }

        #region launcher button
        private static Texture2D _icon;

        private void AddButton()
        {
            // The null check on _button stops the event and the direct call in Start from adding
            // two buttons.
            if (_button != null || ApplicationLauncher.Instance == null) return;
            _button = ApplicationLauncher.Instance.AddModApplication(Open, Close, null, null, null, null,
                ApplicationLauncher.AppScenes.SPH | ApplicationLauncher.AppScenes.VAB, Icon());
        }

        private void RemoveButton()
        {
            if (_button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(_button);
            _button = null;
        }
        #endregion

        #region window
        private void Open()
        {
            EnsureParams();
            _chooser = false;
            _err = null;
            _open = true;
        }

        private void Close()
        {
            Remember();
            _open = false;
        }

        private void CloseFromCode()
        {
            Remember();
            _open = false;
            // SetFalse(false) untoggles the toolbar button without invoking the Close callback, so
            // Remember is called here directly.
            if (_button != null) _button.SetFalse(false);
        }

        private void EnsureParams()
        {
            // Preferences are read only on first use, so later opens show the fields as the player
            // left them.
            if (_p != null) return;
            AxeSimulationPrefs.Load();
            var body = AxeSimulationPrefs.ResolveBody();
            bool home = Planetarium.fetch != null && body == Planetarium.fetch.Home;
            _p = new AxeSimulationParams
            {
                Body = body,
                InOrbit = !home || AxeSimulationPrefs.InOrbit,
                Periapsis = 200000d, Apoapsis = 200000d,
                Inclination = 0d, DelaySeconds = 0,
            };
            _sPe = AxeSimulationPrefs.Pe; _sAp = AxeSimulationPrefs.Ap; _sInc = AxeSimulationPrefs.Inc;
            _sDelay = AxeSimulationPrefs.Delay; _sWarp = AxeSimulationPrefs.Warp;
        }

        // Fold the current inputs back into the remembered copy. Called on close and on destroy, so
        // anything typed but not yet simulated survives too.
        private void Remember()
        {
            if (_p == null) return;
            // The strings are stored as typed, even when they don't parse, so the same text
            // reappears next time.
            AxeSimulationPrefs.Capture(_p.Body, _p.InOrbit, _sPe, _sAp, _sInc, _sDelay, _sWarp);
            AxeSimulationPrefs.Save();
        }

        /// <summary>
        /// The height of 10 is only a start, because GUILayout.Window grows the rect to fit its
        /// content.
        /// </summary>
        private Rect _win = new Rect(Screen.width / 2 - 160, Screen.height / 2 - 150, 320, 10);
        private Rect _chooserWin = new Rect(Screen.width / 2 - 120, Screen.height / 2 - 180, 240, 10);
        private string _sPe = "200", _sAp = "200", _sInc = "0", _sDelay = "0", _sWarp = "0";

        private void OnGUI()
        {
            if (!_open) return;
            GUI.skin = HighLogic.Skin;
            if (_chooser)
                _chooserWin = GUILayout.Window(GetInstanceID() + 1, _chooserWin, DrawChooser, "Simulate — target");
            else
                _win = GUILayout.Window(GetInstanceID(), _win, DrawConfig, "Simulate");
        }

        private void DrawConfig(int id)
        {
            EnsureParams();
            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Target:", GUILayout.Width(70));
            GUILayout.Label(_p.Body != null ? _p.Body.bodyName : "—");
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Select", GUILayout.Width(80))) _chooser = true;
            GUILayout.EndHorizontal();

            bool home = Planetarium.fetch != null && _p.Body == Planetarium.fetch.Home;
            // The pad option exists only for the home world; for other worlds the flag is forced
            // on every frame.
            if (home) _p.InOrbit = GUILayout.Toggle(_p.InOrbit, " Start in orbit (otherwise on the launch pad)");
            else { _p.InOrbit = true; Dim("Other worlds start in orbit — fly down to test descent/ascent."); }

            if (_p.InOrbit)
            {
                Row("Periapsis (km)", ref _sPe);
                Row("Apoapsis (km)", ref _sAp);
                Row("Inclination (deg)", ref _sInc);
                Row("Pad delay (s)", ref _sDelay);
                if (_p.Body != null)
                {
                    // For a body with a 70000 m atmosphere, lo is 70 km; airless bodies start at
                    // 0.
                    double lo = (_p.Body.atmosphere ? _p.Body.atmosphereDepth / 1000d : 0d);
                    // The upper bound is sphere-of-influence radius minus body radius, in km; the
                    // text only shows this range and TrySimulate does not enforce it.
                    double hi = (_p.Body.sphereOfInfluence - _p.Body.Radius) / 1000d;
                    Dim(string.Format("Orbit band ≈ {0:0}–{1:0} km  (Pe = Ap for circular)", lo, hi));
                }
                // The warp field appears only once the gating node is researched, matching the
                // check in TrySimulate.
                if (AxeSimulationGate.NodeResearched(AxeSimulationGate.GateNode))
                    Row("Warp forward (days)", ref _sWarp);
            }

            GUILayout.Space(4);
            if (_err != null) Warn(_err);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Simulate")) TrySimulate();
            if (GUILayout.Button("Close")) CloseFromCode();
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUI.DragWindow();
        }

        private void DrawChooser(int id)
        {
            GUILayout.BeginVertical();
            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(320));
            foreach (var b in FlightGlobals.Bodies)
            {
                bool ok = AxeSimulationGate.CanSimulate(b);
                // Locked bodies still appear but can't be clicked; GUI.enabled is reset after each
                // button so later controls stay active.
                GUI.enabled = ok;
                if (GUILayout.Button(b.bodyName))
                {
                    _p.Body = b;
                    if (Planetarium.fetch != null && b != Planetarium.fetch.Home) _p.InOrbit = true;
                    _chooser = false;
                }
                GUI.enabled = true;
            }
            GUILayout.EndScrollView();
            if (!AxeSimulationGate.NodeResearched(AxeSimulationGate.GateNode))
                Dim("Locked worlds need: " + AxeSimulationGate.GateNodeTitle());
            if (GUILayout.Button("Back")) _chooser = false;
            GUILayout.EndVertical();
            GUI.DragWindow();
        }

        private void TrySimulate()
        {
            _err = null;
            if (_p.Body == null) { _err = "Pick a target world."; return; }
            // This repeats the gate check because the remembered body or the tech state may have
            // changed since it was chosen.
            if (!AxeSimulationGate.CanSimulate(_p.Body))
            { _err = "Requires " + AxeSimulationGate.GateNodeTitle() + "."; return; }

            if (_p.InOrbit)
            {
                double pe, ap, inc;
                if (!double.TryParse(_sPe, NumberStyles.Float, null, out pe)) { _err = "Enter a valid periapsis."; return; }
                if (!double.TryParse(_sAp, NumberStyles.Float, null, out ap)) { _err = "Enter a valid apoapsis."; return; }
                // The fields are in km and the params in metres: "200" becomes 200000.
                _p.Periapsis = pe * 1000d;
                _p.Apoapsis = ap * 1000d;
                // A failed parse leaves inc at 0, so bad inclination text silently means an
                // equatorial orbit.
                double.TryParse(_sInc, NumberStyles.Float, null, out inc); _p.Inclination = inc;
                int delay;
                // Unparseable or negative delays both become 0; "-5" gives DelaySeconds 0.
                int.TryParse(_sDelay, out delay); _p.DelaySeconds = Math.Max(0, delay);
                // Reset first so a locked warp field or bad warp text never carries over a value
                // from an earlier run.
                _p.WarpDays = 0d;
                double warp;
                if (AxeSimulationGate.NodeResearched(AxeSimulationGate.GateNode) && double.TryParse(_sWarp, NumberStyles.Float, null, out warp))
                    _p.WarpDays = Math.Max(0d, warp);
            }
            _startQueued = true;
            CloseFromCode();
        }

        private static void Row(string label, ref string val)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(150));
            // TextField needs a non-null string, so a null value is shown as empty.
            val = GUILayout.TextField(val ?? "", GUILayout.Width(90));
            GUILayout.EndHorizontal();
        }

        private static GUIStyle _warn, _dim;
        private static void Warn(string s)
        {
            if (_warn == null) { _warn = new GUIStyle(GUI.skin.label); _warn.normal.textColor = XKCDColors.Orange; _warn.wordWrap = true; }
            GUILayout.Label(s, _warn);
        }
        private static void Dim(string s)
        {
            // The font is two points smaller but never below 10: 14 becomes 12, 11 becomes 10.
            if (_dim == null) { _dim = new GUIStyle(GUI.skin.label); _dim.normal.textColor = new Color(0.7f, 0.7f, 0.7f); _dim.wordWrap = true; _dim.fontSize = Mathf.Max(10, _dim.fontSize - 2); }
            GUILayout.Label(s, _dim);
        }

        // A blue disc inside a pale ring on transparency — crude but legible at toolbar size.
        private static Texture2D Icon()
        {
            // The centre is at 18.5,18.5; pixels closer than 10 fill the inner disc, and pixels
            // between 13.5 and 15.5 form the outer band.
            const int n = 38;
            // The texture is built once and shared by every instance through the static field.
            if (_icon != null) return _icon;
            _icon = new Texture2D(n, n, TextureFormat.ARGB32, false);
            var clear = new Color(0, 0, 0, 0);
            var ring = new Color(0.25f, 0.55f, 0.95f);
            var glyph = new Color(0.9f, 0.9f, 0.98f);
            var px = new Color[n * n];
            var c = new Vector2(n / 2f - 0.5f, n / 2f - 0.5f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float d = Vector2.Distance(new Vector2(x, y), c);
                    Color col = clear;
                    if (d < n / 2f - 9f) col = ring;
                    else if (d > n / 2f - 5.5f && d < n / 2f - 3.5f) col = glyph;
                    px[y * n + x] = col;
                }
            _icon.SetPixels(px);
            _icon.Apply();
            return _icon;
        }
        #endregion
    }
}
