/*
 * Adds career-mode helpers that hook into the game at startup, main menu, editor and Space Center
 * scenes. AxeTipState, a per-save scenario module, stores the keys of tips already shown. The two
 * tip behaviours poll each frame until that module and the game state they need exist, decide
 * once, and store their key before opening the popup. Difficulty values come from the
 * GAMEPARAMETERS config node: once into the preset table on each main menu load, and again through
 * a Harmony postfix on stock default parameters, which only takes effect after AxeHarmony has
 * applied the patch classes at startup. The remaining behaviours clear control locks on F7, reset
 * a tooltip cache when parts finish loading, and switch on TestFlight's max-data setting by
 * reflection.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Strategies;
using Strategies.Effects;

namespace RPAxe
{
	// Per-save record of which one-time notices (tech-unlock popups, start-of-campaign warnings) the
	// player has already seen, so each fires once per save and a returning save never gets re-nagged.
	// Purely a ScenarioModule dictionary of flags; it doesn't change game state.
	[KSPScenario(ScenarioCreationOptions.AddToAllGames,
		GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
	public class AxeTipState : ScenarioModule
	{
		/// <summary>
		/// A set, so marking a key twice does nothing; OnLoad replaces its contents with the saved
		/// "shown" values.
		/// </summary>
		private readonly HashSet<string> _shown = new HashSet<string>();

		/// <summary>
		/// Null until the scenario module wakes; the tip behaviours treat null as "not ready" and
		/// retry on the next frame.
		/// </summary>
		public static AxeTipState Instance { get; private set; }

		public override void OnAwake()
		{
			base.OnAwake();
			Instance = this;
		}

		private void OnDestroy()
		{
			// Only clears the handle if it still points here, so an older module destroyed after a
			// newer one woke doesn't null the newer one.
			if (Instance == this)
				Instance = null;
		}

		public bool WasShown(string key) => _shown.Contains(key);

		/// <summary>
		/// True only the first time a key is added, false for a duplicate; callers ignore the
		/// result.
		/// </summary>
		public bool MarkShown(string key) => _shown.Add(key);

		public override void OnSave(ConfigNode node)
		{
			base.OnSave(node);
			// One "shown" value per key; OnLoad reads them back in any order.
			foreach (string key in _shown)
				node.AddValue("shown", key);
		}

		public override void OnLoad(ConfigNode node)
		{
			base.OnLoad(node);
			// Cleared first so flags from a previously loaded save don't leak into this one.
			_shown.Clear();
			foreach (string key in node.GetValues("shown"))
				_shown.Add(key);
		}
	}

	// One-time popup when the player first unlocks airlaunch: explains that pressing Launch in the SPH
	// now releases from a carrier at altitude/speed instead of taking off from the runway.
	[KSPAddon(KSPAddon.Startup.EditorAny, once: false)]
	public class AxeAirlaunchTip : MonoBehaviour
	{
		private const string TipKey = "airlaunchUnlocked";
		/// <summary>
		/// Recreated with each editor scene (once: false), so each editor visit gets one fresh
		/// check.
		/// </summary>
		private bool _evaluated;

		private void Update()
		{
			if (_evaluated)
				return;
			AxeTipState state = AxeTipState.Instance;
			if (state == null)
				return; // ScenarioModule not ready yet this awake; retry.
			// Set before the facility and unlock checks, so a VAB visit or a still-locked tech
			// ends checking for the rest of this editor visit.
			_evaluated = true;

			if (EditorDriver.editorFacility != EditorFacility.SPH)
				return; // SPH only.
			if (state.WasShown(TipKey))
				return; // already seen (this save).

			bool unlocked;
			// Any exception from the lookup skips the tip without marking the key, so a later
			// editor visit tries again.
			try
			{
				unlocked = Airlaunch.AxeAirlaunchTechLevel.AnyUnlocked();
			}
			catch
			{
				// Airlaunch tech lookup unavailable — leave everything alone.
				return;
			}
			if (!unlocked)
				return; // Not unlocked yet — stay silent, re-evaluate next time the editor is entered.

			state.MarkShown(TipKey); // Before the popup, so a script error can never re-nag.
			ShowTip();
		}

		private static void ShowTip()
		{
			// Both anchor vectors are 0.5, centring the dialog on screen; the seen flag was
			// already stored before this call.
			PopupDialog.SpawnPopupDialog(
				new Vector2(0.5f, 0.5f),
				new Vector2(0.5f, 0.5f),
				"AxeAirlaunchUnlockedTip",
				"Airlaunch unlocked",
				"You've unlocked airlaunch capability. Press Launch in the SPH to release from a "
					+ "carrier at altitude and speed, instead of taking off from the runway — useful for "
					+ "high-and-fast first stages you'd otherwise have to fly up yourself.",
				"OK",
				false,
				HighLogic.UISkin,
				true);
		}
	}

	[KSPAddon(KSPAddon.Startup.Instantly, once: true)]
	public class AxeBootstrap : MonoBehaviour
	{
		// Short-form AVC metadata shipped with the archive.
		private const string AvcPath = "GameData/RP-AXE/RP-AXE.version";

		private void Awake()
		{
			// Runs once at game start and logs the release tag from Version().
			Debug.Log("[AXE] plugin loaded — RP-AXE " + Version() + " online.");
		}

		// "v1.2.1" — reads the AVC file's VERSION block so the log shows the release tag, with the
		// assembly version as a fallback.
		internal static string Version()
		{
			try
			{
				// Relative to the game's root folder, not the current working directory.
				string avcFile = Path.Combine(KSPUtil.ApplicationRootPath, AvcPath);
				if (File.Exists(avcFile))
				{
					string content = File.ReadAllText(avcFile);
					// Needs MAJOR, MINOR and PATCH in that order inside one VERSION object with no
					// '}' between them; "VERSION": {"MAJOR": 1, "MINOR": 2, "PATCH": 1} gives
					// "v1.2.1", while any other order or a missing field falls through to the
					// assembly version.
					var mv = Regex.Match(content, "\"VERSION\"\\s*:\\s*\\{[^}]*\"MAJOR\"\\s*:\\s*(\\d+)[^}]*\"MINOR\"\\s*:\\s*(\\d+)[^}]*\"PATCH\"\\s*:\\s*(\\d+)");
					if (mv.Success)
						return "v" + mv.Groups[1].Value + "." + mv.Groups[2].Value + "." + mv.Groups[3].Value;
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("[AXE] could not read " + AvcPath + ": " + e.Message);
			}
			// Reached when the file is missing, unreadable or unmatched; if the assembly has no
			// version the null concatenates as empty, giving "v (assembly)".
			return "v" + typeof(AxeBootstrap).Assembly.GetName().Version?.ToString() + " (assembly)";
		}
	}

	[HarmonyPatch(typeof(GameParameters), nameof(GameParameters.GetDefaultParameters))]
	static class AxeDifficultyPresetsPatch
	{
		/// <summary>
		/// Cached GAMEPARAMETERS node, or null if the config has none.
		/// </summary>
		private static ConfigNode _root;
		/// <summary>
		/// Becomes true only once GameDatabase exists, so an earlier call returns null without
		/// caching that answer.
		/// </summary>
		private static bool _loaded;

		internal static ConfigNode Root
		{
			get
			{
				if (!_loaded && GameDatabase.Instance != null)
				{
					// Every matching node is visited, so the last one returned wins.
					foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("GAMEPARAMETERS"))
						_root = node;
					_loaded = true;
					if (_root == null)
						Debug.LogWarning("[AXE] No GAMEPARAMETERS node found; difficulty left at stock defaults.");
				}
				return _root;
			}
		}

		/// <summary>
		/// Runs after stock GetDefaultParameters; only career results change, and the preset's enum
		/// name picks the child node, e.g. Preset.Normal loads the section named "Normal" over the
		/// stock values.
		/// </summary>
		static void Postfix(Game.Modes mode, GameParameters.Preset p, GameParameters __result)
		{
			if (__result == null || mode != Game.Modes.CAREER)
				return;
			try
			{
				ConfigNode node = Root?.GetNode(p.ToString());
				// No config or no section for this preset leaves the stock result untouched.
				if (node == null)
					return;
				__result.Load(node);
			}
			catch (Exception e)
			{
				// Logged rather than rethrown so the caller still receives the stock parameters.
				Debug.LogError("[AXE] Failed to apply GAMEPARAMETERS to " + p + " parameters: " + e);
			}
		}
	}

	[KSPAddon(KSPAddon.Startup.MainMenu, once: false)]
	public class AxeDifficultyPresets : MonoBehaviour
	{
		/// <summary>
		/// Runs on every main menu load and reads GameDatabase directly rather than through the
		/// patch's cached Root.
		/// </summary>
		private void Start()
		{
			try
			{
				ConfigNode root = null;
				foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("GAMEPARAMETERS"))
					root = node;

				if (root == null)
				{
					Debug.LogWarning("[AXE] No GAMEPARAMETERS node found; difficulty presets left at stock defaults.");
					return;
				}

				// Called before the loop so the preset table is in place; each entry is then
				// overlaid in place through Load.
				GameParameters.SetDifficultyPresets();
				int applied = 0;
				foreach (KeyValuePair<GameParameters.Preset, GameParameters> kvp in GameParameters.DifficultyPresets)
				{
					ConfigNode preset = root.GetNode(kvp.Key.ToString());
					if (preset == null)
					{
						// Custom needs no section — only the named presets are overridden.
						if (kvp.Key != GameParameters.Preset.Custom)
							Debug.LogWarning("[AXE] GAMEPARAMETERS has no section for preset " + kvp.Key + "; it keeps stock values.");
						continue;
					}
					kvp.Value.Load(preset);
					// Counts only presets that had a section, e.g. four sections in config give "4
					// presets applied".
					applied++;
				}
				Debug.Log("[AXE] Difficulty presets reset from GAMEPARAMETERS (" + applied + " presets applied).");
			}
			catch (Exception e)
			{
				Debug.LogError("[AXE] Failed to apply GAMEPARAMETERS difficulty presets: " + e);
			}
		}
	}

	[KSPAddon(KSPAddon.Startup.Instantly, once: true)]
	internal class AxeEngineUpgradeTooltipCacheReset : MonoBehaviour
	{
		private void Start()
		{
			// Subscribed once at startup; each PartLoader-loaded event calls ResetCache on the
			// tooltip class.
			GameEvents.OnPartLoaderLoaded.Add(OnPartLoaderLoaded);
		}

		private void OnDestroy()
		{
			GameEvents.OnPartLoaderLoaded.Remove(OnPartLoaderLoaded);
		}

		private void OnPartLoaderLoaded()
		{
			AxeEngineUpgradeTooltip.ResetCache();
		}
	}

	[KSPAddon(KSPAddon.Startup.EveryScene, once: false)]
	public class AxeClearInputLocks : MonoBehaviour
	{
		private void Update()
		{
			// GetKeyDown is true only on the frame the key goes down, so holding F7 clears once;
			// EveryScene makes it work in all scenes.
			if (Input.GetKeyDown(KeyCode.F7))
			{
				InputLockManager.ClearControlLocks();
			}
		}
	}

	[KSPAddon(KSPAddon.Startup.Instantly, once: true)]
	public class AxeHarmony : MonoBehaviour
	{
		internal const string HarmonyId = "RPAxe.AXE";

		private void Start()
		{
			// The ID these patches are registered under in Harmony.
			Harmony harmony = new Harmony(HarmonyId);
			int classesPatched = 0;
			int classesFailed = 0;
			// Every type in this assembly is visited, not just patch classes.
			foreach (Type type in AccessTools.GetTypesFromAssembly(Assembly.GetExecutingAssembly()))
			{
				try
				{
					// A type without patch attributes yields null or an empty list, which the
					// property pattern counts as neither patched nor failed.
					if (harmony.CreateClassProcessor(type).Patch() is { Count: > 0 })
						classesPatched++;
				}
				catch (Exception e)
				{
					// One bad patch class must not disable every other patch.
					classesFailed++;
					Debug.LogError("[AXE] Harmony patch " + type.FullName + " NOT applied: " + e);
				}
			}
			Debug.Log("[AXE] Harmony patches applied: " + classesPatched + " class(es), " + classesFailed + " failed.");
		}
	}

	/// <summary>
	/// One-time start-of-campaign notice explaining the Fundraising conversion mechanic: most contract
	/// pay is Reputation, and only the Fundraising Campaign turns that into Funds. Without this, the
	/// most consequential system in early career is the least visible — stock KSP shows the same payout
	/// as +$1000 / +10 Rep with no link between them.
	///
	/// Gated on Reputation, not on the campaign strategy: a brand-new save has reputation but hasn't
	/// researched Fundraising yet, which is exactly when the player most needs to know this. Watches
	/// until Reputation has actually loaded — the singleton, and then its value — then evaluates once.
	///
	/// If the campaign is already running (save reloaded, or installed mid-career) the tip stays
	/// silent: that player already knows, and an install shouldn't retroactively nag.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.SpaceCentre, once: false)]
	public class AxeFundraisingTip : MonoBehaviour
	{
		private const string TipKey = "fundraisingUnconverted";

		// Reputation the player must have before the tip is evaluated.
		private const float RepThreshold = 10f;
		/// <summary>
		/// Once true, this scene's instance stops watching; a new Space Center visit creates a
		/// fresh instance.
		/// </summary>
		private bool _evaluated;

		private void Update()
		{
			if (_evaluated)
				return;
			// No game loaded yet; keep polling.
			if (HighLogic.CurrentGame == null)
				return;
			if (HighLogic.CurrentGame.Mode != Game.Modes.CAREER)
			{
				// Science/sandbox carry no reputation, so this would never fire there — stop watching.
				_evaluated = true;
				return;
			}

			AxeTipState state = AxeTipState.Instance;
			if (state == null)
				return; // ScenarioModule not ready yet this awake; retry next frame.
			if (Reputation.Instance == null)
				return; // ReputationScenario hasn't started yet — wait for it rather than read false zeros.
			// Strict below: a save at 9.5 reputation keeps waiting, one at 10 goes on to evaluate.
			if (Reputation.CurrentRep < RepThreshold)
				return;
			// StrategySystem is itself a ScenarioModule; checking both keeps this independent of module
			// ordering inside ProtoScenarioModule.Load.
			if (!StrategiesLoaded())
				return;

			_evaluated = true; // Final verdict from here on; the gate above holds us until rep is real.
			// Checked only after the gates, so a seen tip still ends watching for this scene.
			if (state.WasShown(TipKey))
				return; // already seen.

			if (ConversionIsLive())
			{
				return; // The player (or a save loaded later in career) already found it.
			}

			state.MarkShown(TipKey); // Before the popup, so a script error can never re-nag.
			ShowTip();
		}

		private static bool StrategiesLoaded()
		{
			StrategySystem system = StrategySystem.Instance;
			// An empty list is treated as not yet loaded, not as "no strategies".
			return system != null && system.Strategies != null && system.Strategies.Count > 0;
		}

		private static bool ConversionIsLive()
		{
			StrategySystem system = StrategySystem.Instance;
			if (system == null || system.Strategies == null)
				return true; // Unknown — stay quiet rather than risk a nag that's already answered.

			try
			{
				foreach (Strategy strategy in system.Strategies)
				{
					// Only active strategies count; an inactive Fundraising strategy doesn't stop
					// the tip.
					if (strategy == null || !strategy.IsActive || strategy.Effects == null)
						continue;
					foreach (StrategyEffect effect in strategy.Effects)
					{
						if (!(effect is CurrencyConverter))
							continue;
						// Traverse reads the converter's input and output fields by name,
						// including non-public ones.
						Traverse t = Traverse.Create(effect);
						// Must convert Reputation INTO Funds; any other converter doesn't count.
						if (t.Field("input").GetValue<Currency>() == Currency.Reputation &&
							t.Field("output").GetValue<Currency>() == Currency.Funds)
						{
							return true;
						}
					}
				}
			}
			catch (Exception e)
			{
				// A field rename in a future KSP must not wedge the tip on a NullReferenceException.
				Debug.LogWarning("[AXE] Fundraising tip could not inspect the strategy system: " + e);
				return true; // Unknown — stay quiet rather than nag a player who may already know.
			}

			// No active Reputation-to-Funds converter, so the tip is due.
			return false;
		}

		private static void ShowTip()
		{
			PopupDialog.SpawnPopupDialog(
				new Vector2(0.5f, 0.5f),
				new Vector2(0.5f, 0.5f),
				"AxeFundraisingTip",
				"Turning reputation into funds",
				"Most of what your contracts pay is reputation, and reputation only becomes money"
					+ " through the Fundraising Campaign in the Administration building.\n\n"
					+ "It converts reputation as it arrives — whatever you have already banked stays"
					+ " reputation for good. Activating early therefore matters far more than waiting"
					+ " for a good rate.\n\n"
					+ "Start at whatever commitment your reputation allows. You can end the campaign"
					+ " and start it again at a higher one later, as your reputation grows and the"
					+ " Administration building is upgraded.",
				"OK",
				false,
				HighLogic.UISkin,
				true);
		}
	}

	/// <summary>
	/// Optional QoL: when TestFlight is installed, switch on its built-in
	/// <c>SettingsAlwaysMaxData</c> setting — "all data is fully collected", i.e. the part reliability
	/// data grind is disabled. Only the data *grind* changes: the failure model and the rated burn time
	/// are untouched. Runs on each Space Center load outside sandbox. No-op if TestFlight isn't installed.
	/// </summary>
	[KSPAddon(KSPAddon.Startup.SpaceCentre, once: false)]
	public class AxeAlwaysMaxData : MonoBehaviour
	{
		private void Start()
		{
			if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX)
				return; // No TestFlight part testing in sandbox.
			// Coroutine so the wait for TestFlight's scenario spreads over frames instead of
			// blocking Start.
			StartCoroutine(ApplyWhenReady());
		}

		// Poll for TestFlight's scenario instance instead of assuming it has already Awake()d, and
		// reflect over the assembly so AXE keeps loading cleanly without TestFlight installed.
		private IEnumerator ApplyWhenReady()
		{
			// The type is looked up by full name in each loaded assembly; the first match is used.
			Type scenarioType = AppDomain.CurrentDomain.GetAssemblies()
				.Select(a => a.GetType("TestFlightCore.TestFlightManagerScenario"))
				.FirstOrDefault(t => t != null);
			if (scenarioType == null)
			{
				Debug.Log("[AXE] TestFlight not present; always-max-data no-op.");
				yield break;
			}

			// Both properties must be public: Instance static, SettingsAlwaysMaxData per instance.
			PropertyInfo instanceProp = scenarioType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
			PropertyInfo maxDataProp = scenarioType.GetProperty("SettingsAlwaysMaxData", BindingFlags.Instance | BindingFlags.Public);
			if (instanceProp == null || maxDataProp == null)
			{
				Debug.LogWarning("[AXE] TestFlight internals changed (Instance/SettingsAlwaysMaxData not found); reliability data grind left as-is.");
				yield break;
			}

			// Up to 300 frames; Awake normally lands within the first couple.
			object scenario = null;
			// If Instance appears on the third frame, i=0 and i=1 read null and yield, i=2 reads
			// it and the loop ends; 300 frames is about five seconds at 60 fps.
			for (int i = 0; i < 300 && scenario == null; i++)
			{
				scenario = instanceProp.GetValue(null, null);
				if (scenario == null)
					yield return null;
			}
			if (scenario == null)
			{
				Debug.LogWarning("[AXE] TestFlightManagerScenario.Instance never appeared; could not force always-max-data this scene.");
				yield break;
			}

			if ((bool)maxDataProp.GetValue(scenario, null))
				yield break; // Already the behaviour we want; leave the value alone.

			// Set each time a Space Center scene loads and the value is found off.
			maxDataProp.SetValue(scenario, true, null);
			Debug.Log("[AXE] TestFlight always-max-data forced ON — reliability data grind bypassed (failure model / rated burn time unchanged).");
		}
	}
}
