// Stand-in for the game's core: scenes, the current game and its parameters, addon and scenario
// attributes, scenario modules, events, input locks, popups and screen messages. Called members only;
// popups and screen messages are printed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM, MISSIONBUILDER }

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, Settings = 3, Credits = 4, SpaceCentre = 5, EditorAny = 6, Flight = 7, TrackingStation = 8, PSystemSpawn = 9 }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

[Flags]
public enum ScenarioCreationOptions
{
    None = 0,
    AddToNewSandboxGames = 2,
    AddToNewScienceSandboxGames = 4,
    AddToNewCareerGames = 8,
    AddToExistingSandboxGames = 16,
    AddToExistingScienceSandboxGames = 32,
    AddToExistingCareerGames = 64,
    AddToNewGames = AddToNewSandboxGames | AddToNewScienceSandboxGames | AddToNewCareerGames,
    AddToExistingGames = AddToExistingSandboxGames | AddToExistingScienceSandboxGames | AddToExistingCareerGames,
    AddToAllGames = AddToNewGames | AddToExistingGames,
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;

    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes)
    {
        this.createOptions = createOptions;
        this.tgtScenes = tgtScenes;
    }
}

public class ScenarioModule : MonoBehaviour
{
    private void Awake() => OnAwake();

    public virtual void OnAwake() { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }

    public void Load(ConfigNode node) => OnLoad(node);
    public void Save(ConfigNode node) => OnSave(node);
}

public class Game
{
    public enum Modes { SANDBOX, CAREER, SCIENCE_SANDBOX, SCENARIO, SCENARIO_NON_RESUMABLE, MISSION, MISSION_BUILDER }

    public Modes Mode;
    public GameParameters Parameters;
    /// <summary>The GAME node the game was loaded from.</summary>
    public ConfigNode config;
    public KerbalRoster CrewRoster = new KerbalRoster();

    /// <summary>Saved state of each scenario module, by module name.</summary>
    public readonly List<ConfigNode> scenarios = new List<ConfigNode>();
    /// <summary>The vessel in flight when the game was last saved (a VESSEL node: its state and its parts as a craft), or null.</summary>
    public ConfigNode flightState;
    /// <summary>The scene the game starts in.</summary>
    public GameScenes startScene = GameScenes.SPACECENTER;

    /// <summary>Makes this the current game and loads its start scene, where its scenario modules are created from it.</summary>
    public void Start()
    {
        HighLogic.CurrentGame = this;
        HighLogic.LoadScene(startScene);
    }
}

public static class HighLogic
{
    public static Game CurrentGame;
    public static GameScenes LoadedScene = GameScenes.LOADING;
    public static GUISkin UISkin = new GUISkin();
    public static GUISkin Skin = new GUISkin();
    /// <summary>The save's folder name under saves/.</summary>
    public static string SaveFolder = "default";

    /// <summary>The scene the game is asked to load next; the host loads it after the frame.</summary>
    public static GameScenes? PendingScene;

    public static void LoadScene(GameScenes scene) => PendingScene = scene;

    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
}

public static class KSPUtil
{
    /// <summary>The game's root folder, holding GameData/; set by the stand-in host.</summary>
    public static string ApplicationRootPath = AppContext.BaseDirectory;

    /// <summary>The part name of a craft file's part value ("name_id"); dots stand for underscores in names.</summary>
    public static string GetPartName(string partValue)
    {
        int cut = partValue.LastIndexOf('_');
        return (cut > 0 ? partValue.Substring(0, cut) : partValue).Replace('.', '_');
    }

    /// <summary>
    /// longPrefix is ignored, so prefixes stay single letters. In the game, setting it writes the
    /// full prefix names.
    /// </summary>
    public static string PrintSI(double amount, string unitName, int sigFigs = 3, bool longPrefix = false)
    {
        string[] prefixes = { "", "k", "M", "G", "T" };
        int i = 0;
        while (Math.Abs(amount) >= 1000 && i < prefixes.Length - 1) { amount /= 1000; i++; }
        return amount.ToString("G" + sigFigs, System.Globalization.CultureInfo.InvariantCulture) + " " + prefixes[i] + unitName;
    }
}

public class GameParameters
{
    public enum Preset { Easy, Normal, Moderate, Hard, Custom }

    public class CareerParams
    {
        public float StartingFunds = 25000f;
        public float StartingScience;
        public float StartingReputation;
        public float FundsGainMultiplier = 1f;
        public float RepGainMultiplier = 1f;
        public float ScienceGainMultiplier = 1f;
    }

    public class FlightParams
    {
        public bool CanQuickSave = true;
        public bool CanQuickLoad = true;
        public bool CanRestart = true;
        public bool CanLeaveToEditor = true;
        public bool CanAutoSave = true;
    }

    public abstract class CustomParameterNode { }

    private readonly Dictionary<Type, CustomParameterNode> custom = new Dictionary<Type, CustomParameterNode>();
    private ConfigNode saved = new ConfigNode();

    /// <summary>A plug-in's settings, read from the saved node of its class name the first time they are asked for.</summary>
    public T CustomParams<T>() where T : CustomParameterNode, new()
    {
        if (!custom.TryGetValue(typeof(T), out CustomParameterNode node))
        {
            custom[typeof(T)] = node = new T();
            Read(saved.GetNode(typeof(T).Name), node);
        }
        return (T)node;
    }

    public CareerParams Career = new CareerParams();
    public FlightParams Flight = new FlightParams();

    public static Dictionary<Preset, GameParameters> DifficultyPresets = new Dictionary<Preset, GameParameters>();

    public static void SetDifficultyPresets()
    {
        DifficultyPresets = new Dictionary<Preset, GameParameters>();
        // Every preset gets the same default values here, while the game's presets differ from one
        // another.
        foreach (Preset p in new[] { Preset.Easy, Preset.Normal, Preset.Moderate, Preset.Hard })
            DifficultyPresets[p] = new GameParameters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameParameters GetDefaultParameters(Game.Modes mode, Preset p)
    {
        var result = new GameParameters();
        if (mode != Game.Modes.CAREER)
            result.Career.StartingFunds = 0f;
        return result;
    }

    /// <summary>Each section reads its public fields from the child node of its own name (CAREER, FLIGHT).</summary>
    public void Load(ConfigNode node)
    {
        saved = node;
        foreach ((string section, object values) in Sections())
            Read(node.GetNode(section), values);
    }

    private static void Read(ConfigNode sub, object values)
    {
        if (sub == null)
            return;
        foreach (FieldInfo f in values.GetType().GetFields())
            if (sub.HasValue(f.Name))
                f.SetValue(values, f.FieldType.IsEnum ? Enum.Parse(f.FieldType, sub.GetValue(f.Name))
                    : Convert.ChangeType(sub.GetValue(f.Name), f.FieldType, System.Globalization.CultureInfo.InvariantCulture));
    }

    public void Save(ConfigNode node)
    {
        foreach ((string section, object values) in Sections())
        {
            ConfigNode sub = node.AddNode(section);
            foreach (FieldInfo f in values.GetType().GetFields())
                sub.AddValue(f.Name, Convert.ToString(f.GetValue(values), System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    private IEnumerable<(string, object)> Sections()
    {
        yield return ("CAREER", Career);
        yield return ("FLIGHT", Flight);
        foreach (CustomParameterNode c in custom.Values)
            yield return (c.GetType().Name, c);
    }
}

public class EventVoid
{
    private readonly List<Action> handlers = new List<Action>();
    public void Add(Action handler) => handlers.Add(handler);
    public void Remove(Action handler) => handlers.Remove(handler);
    public void Fire() { foreach (Action h in handlers.ToList()) h(); }
}

public class EventData<T>
{
    private readonly List<Action<T>> handlers = new List<Action<T>>();
    public void Add(Action<T> handler) => handlers.Add(handler);
    public void Remove(Action<T> handler) => handlers.Remove(handler);
    public void Fire(T data) { foreach (Action<T> h in handlers.ToList()) h(data); }
}

public class EventData<T, U>
{
    private readonly List<Action<T, U>> handlers = new List<Action<T, U>>();
    public void Add(Action<T, U> handler) => handlers.Add(handler);
    public void Remove(Action<T, U> handler) => handlers.Remove(handler);
    public void Fire(T a, U b) { foreach (Action<T, U> h in handlers.ToList()) h(a, b); }
}

public static class GameEvents
{
    public struct HostTargetAction<A, B>
    {
        public A host;
        public B target;
        public HostTargetAction(A host, B target) { this.host = host; this.target = target; }
    }

    public struct FromToAction<A, B>
    {
        public A from;
        public B to;
        public FromToAction(A from, B to) { this.from = from; this.to = to; }
    }

    public struct HostedFromToAction<A, B>
    {
        public A host;
        public B from;
        public B to;
        public HostedFromToAction(A host, B from, B to) { this.host = host; this.from = from; this.to = to; }
    }

    public static EventVoid OnPartLoaderLoaded = new EventVoid();
    public static EventData<AvailablePart> OnPartPurchased = new EventData<AvailablePart>();
    public static EventData<FlightState> OnRevertToLaunchFlightState = new EventData<FlightState>();
    public static EventData<HostTargetAction<RDTech, RDTech.OperationResult>> OnTechnologyResearched = new EventData<HostTargetAction<RDTech, RDTech.OperationResult>>();
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>();
    public static EventData<VesselCrewManifest> onEditorShipCrewModified = new EventData<VesselCrewManifest>();
    public static EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static EventVoid onGUIRnDComplexSpawn = new EventVoid();
    public static EventData<ConfigNode> onGameStatePostLoad = new EventData<ConfigNode>();
    public static EventData<GameScenes> onLevelWasLoaded = new EventData<GameScenes>();
    public static EventData<Part> onPartActionUICreate = new EventData<Part>();
    public static EventData<FromToAction<Part, Part>> onPartCouple = new EventData<FromToAction<Part, Part>>();
    public static EventData<int> onStageActivate = new EventData<int>();
    public static EventData<Vessel> onVesselCrewWasModified = new EventData<Vessel>();
    public static EventData<Vessel> onVesselGoOffRails = new EventData<Vessel>();
    public static EventData<Vessel> onVesselGoOnRails = new EventData<Vessel>();
    public static EventData<HostedFromToAction<Vessel, Vessel.Situations>> onVesselSituationChange = new EventData<HostedFromToAction<Vessel, Vessel.Situations>>();
    public static EventData<Vessel, Vessel> onVesselSwitching = new EventData<Vessel, Vessel>();
    public static EventData<Vessel> onVesselWasModified = new EventData<Vessel>();
}

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) => lockStack[lockID] = locks;
    public static void RemoveControlLock(string lockID) => lockStack.Remove(lockID);

    public static void ClearControlLocks()
    {
        lockStack.Clear();
        Debug.Log("InputLockManager: control locks cleared");
    }
}

[Flags]
public enum ControlTypes : ulong
{
    None = 0,
    PITCH = 1, ROLL = 2, YAW = 4, THROTTLE = 8, STAGING = 16, QUICKSAVE = 1UL << 20, QUICKLOAD = 1UL << 21,
    All = ulong.MaxValue,
}

public class DialogGUIBase
{
    public DialogGUIBase[] children = new DialogGUIBase[0];
}

public class DialogGUIButton : DialogGUIBase
{
    public string text;
    public Callback onClick;
    /// <summary>
    /// dismissOnSelect is ignored here. In the game a button with it set closes its dialog when
    /// clicked.
    /// </summary>
    public DialogGUIButton(string text, Callback onSelected, bool dismissOnSelect = true) { this.text = text; onClick = onSelected; }
}

public class DialogGUIFlexibleSpace : DialogGUIBase { }

public class DialogGUIVerticalLayout : DialogGUIBase
{
    public DialogGUIVerticalLayout(params DialogGUIBase[] list) { children = list; }
}

public class MultiOptionDialog
{
    public string name, message, title;
    public DialogGUIBase[] Options;

    /// <summary>
    /// skin and rct are not used by this stub, whereas the game lays out and styles the window with
    /// them.
    /// </summary>
    public MultiOptionDialog(string name, string msg, string windowTitle, GUISkin skin, Rect rct, params DialogGUIBase[] options)
    {
        this.name = name;
        message = msg;
        title = windowTitle;
        Options = options;
    }
}

public class PopupDialog : MonoBehaviour
{
    /// <summary>The buttons of the dialogs open now, for the host to click.</summary>
    public static readonly List<DialogGUIButton> OpenButtons = new List<DialogGUIButton>();

    /// <summary>Closes every open dialog.</summary>
    public static void ClearPopUps()
    {
        OpenButtons.Clear();
        foreach (PopupDialog d in UnityEngine.Object.FindObjectsOfType<PopupDialog>())
            UnityEngine.Object.Destroy(d.gameObject);
    }

    /// <summary>
    /// persistAcrossScenes, isModal and titleExtra are ignored. The dialog is only printed and its
    /// buttons listed for the host.
    /// </summary>
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, MultiOptionDialog dialog, bool persistAcrossScenes, GUISkin skin, bool isModal = true, string titleExtra = "")
    {
        Console.WriteLine("[POPUP] " + dialog.title + ": " + dialog.message);
        OpenButtons.Clear();
        var stack = new Stack<DialogGUIBase>(dialog.Options);
        while (stack.Count > 0)
        {
            DialogGUIBase d = stack.Pop();
            if (d is DialogGUIButton b)
            {
                OpenButtons.Add(b);
                Console.WriteLine("[POPUP]   button: " + b.text);
            }
            foreach (DialogGUIBase c in d.children)
                stack.Push(c);
        }
        return new GameObject(dialog.name).AddComponent<PopupDialog>();
    }

    /// <summary>
    /// This overload records no button in OpenButtons and leaves the list unchanged. In the game it
    /// shows a dialog with one button, labelled buttonMessage, that closes it.
    /// </summary>
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, string dialogName, string title, string message, string buttonMessage, bool persistAcrossScenes, GUISkin skin, bool isModal = true, string titleExtra = "")
    {
        Console.WriteLine("[POPUP] " + title + ": " + message + " [" + buttonMessage + "]");
        var go = new GameObject(dialogName);
        return go.AddComponent<PopupDialog>();
    }
}

public enum EditorFacility { None, VAB, SPH }

public static class EditorDriver
{
    public static EditorFacility editorFacility;
    public static void StartEditor(EditorFacility facility) { editorFacility = facility; HighLogic.LoadScene(GameScenes.EDITOR); }
}

public enum Currency { Funds, Science, Reputation }

public enum TransactionReasons { None, VesselRollout, RnDPartPurchase, ContractReward, StrategyInput, StructureConstruction, Cheating }

/// <summary>A career's funds, saved with the game.</summary>
[KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames,
    GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
public class Funding : ScenarioModule
{
    public static Funding Instance { get; private set; }
    private double funds;
    public double Funds => funds;

    public override void OnAwake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>
    /// No funds-changed event is fired here, unlike the game, which fires GameEvents.OnFundsChanged
    /// when funds are added.
    /// </summary>
    public void AddFunds(double value, TransactionReasons reason)
    {
        funds += value;
        Debug.Log("Funding: " + value.ToString("N0") + " (" + reason + "), now " + funds.ToString("N0"));
    }

    public override void OnLoad(ConfigNode node)
    {
        funds = node.HasValue("funds") ? double.Parse(node.GetValue("funds"), System.Globalization.CultureInfo.InvariantCulture)
            : HighLogic.CurrentGame.Parameters.Career.StartingFunds;
    }

    public override void OnSave(ConfigNode node) => node.AddValue("funds", funds.ToString(System.Globalization.CultureInfo.InvariantCulture));
}

public static class CheatOptions
{
    public static bool InfiniteElectricity;
}

public static class XKCDColors
{
    public static Color Orange = new Color(0.98f, 0.45f, 0.02f);
    public static Color Red = new Color(0.9f, 0f, 0f);
    public static Color LightGreen = new Color(0.59f, 0.98f, 0.59f);
}

[KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames,
    GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
public class Reputation : ScenarioModule
{
    public static Reputation Instance { get; private set; }
    public static float CurrentRep => Instance != null ? Instance.rep : 0f;

    private float rep;

    public override void OnAwake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    public override void OnLoad(ConfigNode node)
    {
        rep = node.HasValue("rep") ? float.Parse(node.GetValue("rep"), System.Globalization.CultureInfo.InvariantCulture)
            : HighLogic.CurrentGame.Parameters.Career.StartingReputation;
    }

    public override void OnSave(ConfigNode node) => node.AddValue("rep", rep.ToString(System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>A gain goes through the game's reputationAddition curve, a loss through reputationSubtraction, each
    /// evaluated at the reputation's share of its 1000 maximum.</summary>
    public float AddReputation(float r, TransactionReasons reason)
    {
        // Unlike the game, no reputation-changed event is fired after the change is applied.
        AnimationCurve curve = r >= 0f ? GameVariables.Instance.reputationAddition : GameVariables.Instance.reputationSubtraction;
        float change = r * curve.Evaluate(rep / 1000f);
        rep += change;
        Debug.Log("Reputation: " + change.ToString("+0.##;-0.##", System.Globalization.CultureInfo.InvariantCulture) + " (" + reason + "), now " + rep.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        return change;
    }
}

public class RDTech
{
    public enum State { Unavailable, Available }
    public enum OperationResult { Failure, Successful }
    public string techID;
    public string title;
    public List<AvailablePart> partsAssigned = new List<AvailablePart>();
}

public class ProtoTechNode
{
    public string techID;
    public RDTech.State state;
    public List<AvailablePart> partsPurchased = new List<AvailablePart>();
}

/// <summary>Research state of a career: the tech nodes researched, saved as Tech { id state part... } nodes with the parts bought.</summary>
[KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames
    | ScenarioCreationOptions.AddToNewScienceSandboxGames | ScenarioCreationOptions.AddToExistingScienceSandboxGames,
    GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
public class ResearchAndDevelopment : ScenarioModule
{
    public static ResearchAndDevelopment Instance { get; private set; }

    private readonly Dictionary<string, ProtoTechNode> techs = new Dictionary<string, ProtoTechNode>();

    public override void OnAwake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }

    private readonly HashSet<string> experimentalParts = new HashSet<string>();

    /// <summary>The RDNode configs of the loaded TechTree.</summary>
    internal static IEnumerable<ConfigNode> TreeNodes() => GameDatabase.Instance.GetConfigNodes("TechTree").SelectMany(t => t.GetNodes("RDNode"));

    /// <summary>The node's title in the loaded TechTree, else its id.</summary>
    public static string GetTechnologyTitle(string techID) => TreeNodes().FirstOrDefault(n => n.GetValue("id") == techID)?.GetValue("title") ?? techID;
    public static bool IsExperimentalPart(AvailablePart ap) => Instance != null && ap != null && Instance.experimentalParts.Contains(ap.name);
    public static void AddExperimentalPart(AvailablePart ap) => Instance?.experimentalParts.Add(ap.name);
    public static void RemoveExperimentalPart(AvailablePart ap) => Instance?.experimentalParts.Remove(ap.name);

    public static RDTech.State GetTechnologyState(string techID) =>
        Instance?.GetTechState(techID)?.state ?? RDTech.State.Unavailable;

    public ProtoTechNode GetTechState(string techID) => techID != null && techs.TryGetValue(techID, out ProtoTechNode n) ? n : null;

    /// <summary>Stand-in host: the R&D building researches a node (one researched again keeps the parts bought in it).</summary>
    public void Research(string techID)
    {
        (GetTechState(techID) ?? (techs[techID] = new ProtoTechNode { techID = techID })).state = RDTech.State.Available;
        Debug.Log("R&D: researched " + techID);
        GameEvents.OnTechnologyResearched.Fire(new GameEvents.HostTargetAction<RDTech, RDTech.OperationResult>(new RDTech { techID = techID, title = GetTechnologyTitle(techID) }, RDTech.OperationResult.Successful));
    }

    /// <summary>A new game begins with its tree's start node (the one without parents) researched, its free parts bought.</summary>
    public override void OnLoad(ConfigNode node)
    {
        techs.Clear();
        if (!node.HasNode("Tech") && TreeNodes().FirstOrDefault(n => !n.HasNode("Parent"))?.GetValue("id") is string start)
            techs[start] = new ProtoTechNode { techID = start, state = RDTech.State.Available,
                partsPurchased = PartLoader.LoadedPartsList.Where(p => p.TechRequired == start && p.entryCost <= 0).ToList() };
        foreach (ConfigNode t in node.GetNodes("Tech"))
            techs[t.GetValue("id")] = new ProtoTechNode { techID = t.GetValue("id"), state = (RDTech.State)Enum.Parse(typeof(RDTech.State), t.GetValue("state")),
                partsPurchased = t.GetValues("part").Select(PartLoader.getPartInfoByName).Where(p => p != null).ToList() };
    }

    public override void OnSave(ConfigNode node)
    {
        foreach (ProtoTechNode n in techs.Values)
        {
            ConfigNode t = node.AddNode("Tech");
            t.AddValue("id", n.techID);
            t.AddValue("state", n.state);
            foreach (AvailablePart p in n.partsPurchased)
                t.AddValue("part", p.name);
        }
    }
}
