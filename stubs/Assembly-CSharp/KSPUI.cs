// Stand-in for the game's screens and UI (KSP.UI, KSP.UI.Screens and the global UI classes):
// called members only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour { }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton : MonoBehaviour
    {
        internal Callback onTrue, onFalse;
        public bool IsOn { get; private set; }
        public void SetTrue(bool makeCall = true) { IsOn = true; if (makeCall) onTrue?.Invoke(); }
        public void SetFalse(bool makeCall = true) { IsOn = false; if (makeCall) onFalse?.Invoke(); }
    }

    /// <summary>The toolbar of the scene's mod buttons.</summary>
    public class ApplicationLauncher : MonoBehaviour
    {
        [Flags]
        public enum AppScenes { NEVER = 0, SPACECENTER = 1, FLIGHT = 2, MAPVIEW = 4, VAB = 8, SPH = 16, TRACKSTATION = 32, ALWAYS = 63 }

        public static ApplicationLauncher Instance;
        public static bool Ready => Instance != null;
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        private void Awake() => Instance = this;
        private void Start() => GameEvents.onGUIApplicationLauncherReady.Fire();
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton b = gameObject.AddComponent<ApplicationLauncherButton>();
            b.onTrue = onTrue;
            b.onFalse = onFalse;
            buttons.Add(b);
            Console.WriteLine("[TOOLBAR] button " + buttons.Count + ": " + onTrue?.Method.DeclaringType?.Name);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            buttons.Remove(button);
            Destroy(button);
        }
    }

    public class EditorPartList : MonoBehaviour
    {
        public class FilterList
        {
            public readonly List<EditorPartListFilter<AvailablePart>> filters = new List<EditorPartListFilter<AvailablePart>>();
            public void AddFilter(EditorPartListFilter<AvailablePart> filter) => filters.Add(filter);
            public void RemoveFilter(EditorPartListFilter<AvailablePart> filter) => filters.Remove(filter);
        }

        public static EditorPartList Instance;
        public FilterList ExcludeFilters = new FilterList();
        private void Awake() => Instance = this;
        private void OnDestroy() { if (Instance == this) Instance = null; }
        /// <summary>Redraws the list: the researched and the experimental parts that every exclude filter lets through,
        /// each marked as bought, unpaid (its entry cost due) or experimental (placed as it is).</summary>
        public void Refresh()
        {
            var shown = PartLoader.LoadedPartsList
                .Where(p => ResearchAndDevelopment.GetTechnologyState(p.TechRequired) == RDTech.State.Available || ResearchAndDevelopment.IsExperimentalPart(p))
                .Where(p => ExcludeFilters.filters.All(f => f.criteria(p)))
                .Select(p => p.name + (ResearchAndDevelopment.IsExperimentalPart(p) ? " (experimental)"
                    : ResearchAndDevelopment.Instance.GetTechState(p.TechRequired).partsPurchased.Contains(p) ? "" : " (unpaid)"));
            Console.WriteLine("[PARTS] " + string.Join(", ", shown));
        }
    }

    /// <summary>The Mission Control building's screen.</summary>
    public class MissionControl : MonoBehaviour
    {
        public static MissionControl Instance;
        public MonoBehaviour panelView;
        public object selectedMission;
        private void Awake() { Instance = this; panelView = gameObject.AddComponent<MonoBehaviour>(); }
        private void OnDestroy() { if (Instance == this) Instance = null; }
        public void ClearInfoPanel() { }
        private void BtnExit() => Destroy(gameObject);
    }

    /// <summary>The Administration building's screen.</summary>
    public class Administration : MonoBehaviour { private void BtnExit() => Destroy(gameObject); }

    /// <summary>The Astronaut Complex's screen.</summary>
    public class AstronautComplex : MonoBehaviour { private void BtnExit() => Destroy(gameObject); }

    /// <summary>The flight screen's altimeter; its recovery button recovers the active vessel (back to the Space Center).</summary>
    public class AltimeterSliderButtons : MonoBehaviour
    {
        public UnityEngine.UI.Button vesselRecoveryButton;

        private void Awake()
        {
            vesselRecoveryButton = gameObject.AddComponent<UnityEngine.UI.Button>();
            vesselRecoveryButton.onClick.AddListener(() =>
            {
                Destroy(FlightGlobals.ActiveVessel?.gameObject);
                HighLogic.LoadScene(GameScenes.SPACECENTER);
            });
        }
    }

    /// <summary>The R&D building's screen: the tree's nodes and the panel of the selected one.</summary>
    public class RDController : MonoBehaviour
    {
        public static RDController Instance;
        public List<RDNode> nodes = new List<RDNode>();
        public RDNode node_selected;
        public RDGridArea gridArea;
        public Transform RDNodeRoot;

        private void Awake() => Instance = this;

        /// <summary>The tree of the loaded TechTree config (RDNode { id title pos anyToUnlock Parent { parentID } }) is built, each
        /// node's state following the career's R&D, then the tree's spawn is announced and each node drawn.</summary>
        private void Start()
        {
            UnityEngine.EventSystems.EventSystem.current = gameObject.AddComponent<UnityEngine.EventSystems.EventSystem>();
            gridArea = new GameObject("RDGridArea").AddComponent<RDGridArea>();
            gridArea.scrollRect = gridArea.gameObject.AddComponent<UnityEngine.UI.ScrollRect>();
            gridArea.scrollRect.content = (RectTransform)new GameObject("content", typeof(RectTransform)).transform;
            RDNodeRoot = gridArea.scrollRect.content;
            var byId = new Dictionary<string, RDNode>();
            ConfigNode[] configs = ResearchAndDevelopment.TreeNodes().ToArray();
            foreach (ConfigNode n in configs)
            {
                RDNode node = new GameObject(n.GetValue("id")).AddComponent<RDNode>();
                node.transform.SetParent(RDNodeRoot);
                node.tech = new RDTech { techID = n.GetValue("id"), title = n.GetValue("title") };
                node.tech.partsAssigned = PartLoader.LoadedPartsList.Where(p => p.TechRequired == node.tech.techID).ToList();
                n.TryGetValue("pos", ref node.pos);
                node.graphics = node.gameObject.AddComponent<RDNodePrefab>();
                nodes.Add(node);
                byId[node.tech.techID] = node;
            }
            foreach (ConfigNode n in configs)
            {
                RDNode node = byId[n.GetValue("id")];
                n.TryGetValue("anyToUnlock", ref node.AnyParentToUnlock);
                node.parents = n.GetNodes("Parent").Select(p => byId[p.GetValue("parentID")])
                    .Select(parent => new RDNode.Parent { anchor = RDNode.Anchor.LEFT, parent = new RDNode.ParentAnchor { node = parent } }).ToArray();
                foreach (RDNode.Parent p in node.parents)
                    p.parent.node.children.Add(node);
            }
            UpdateStates();
            RDTechTree.OnTechTreeSpawn.Fire(gameObject.AddComponent<RDTechTree>());
            foreach (RDNode node in nodes)
                node.UpdateGraphics();
            GameEvents.onGUIRnDComplexSpawn.Fire();
        }

        /// <summary>Stand-in host: what the screen shows, a line a node: where, its state, tile colour and tooltip.</summary>
        public IEnumerable<string> Describe() => nodes.Select(n => n.tech.techID + " at (" + n.transform.localPosition.x.ToString("0") + ", "
            + n.transform.localPosition.y.ToString("0") + ") " + n.state + ", tile #" + Hex(n.graphics.button.Image.color)
            + (n == node_selected ? ", selected" : "") + ": " + n.Tooltip);

        /// <summary>Researched as the career's R&D says; else researchable once its parents are (any one where the
        /// tree's anyToUnlock says so); else not yet available.</summary>
        private void UpdateStates()
        {
            foreach (RDNode node in nodes)
            {
                var parentsDone = node.parents.Select(p => Researched(p.parent.node));
                bool open = node.AnyParentToUnlock ? parentsDone.Any(d => d) : parentsDone.All(d => d);
                node.state = Researched(node) ? RDNode.State.RESEARCHED : open ? RDNode.State.RESEARCHABLE : RDNode.State.HIDDEN;
            }
        }

        private static bool Researched(RDNode node) => ResearchAndDevelopment.GetTechnologyState(node.tech.techID) == RDTech.State.Available;

        private static string Hex(Color c) => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(v * 255)).ToString("X2")));
        private void OnDestroy() { if (Instance == this) Instance = null; }
        private void BtnExit() => Destroy(gameObject);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowNodePanel(RDNode node) => node_selected = node;

        /// <summary>The selected node's panel: the Research button of a researchable node researches it through the career's R&D and redraws the tiles.</summary>
        private void OnGUI()
        {
            RDNode node = node_selected;
            if (node == null)
                return;
            GUILayout.Window(GetHashCode(), new Rect(), _ =>
            {
                GUILayout.Label(node.tech.title + (node.state == RDNode.State.RESEARCHED ? " (researched)" : ""));
                if (node.state == RDNode.State.RESEARCHABLE && GUILayout.Button("Research"))
                {
                    ResearchAndDevelopment.Instance.Research(node.tech.techID);
                    UpdateStates(); // its children may open
                    nodes.ForEach(n => n.UpdateGraphics());
                }
            }, "R&D");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowNothingPanel() => node_selected = null;
    }

    public class RDNodeTooltip { public string textString; }

    /// <summary>A node of the R&D tree; its tooltip text is the caption until UpdateGraphics runs.</summary>
    public class RDNode : MonoBehaviour
    {
        /// <summary>A link from a parent node, drawn as a line.</summary>
        public class Parent
        {
            public RDNode.Anchor anchor;
            public ParentAnchor parent;
            public Vectrosity.VectorLine line;
            public UnityEngine.UI.Image arrowHead;
        }

        /// <summary>The parent end of a link: the node it starts at.</summary>
        public class ParentAnchor { public RDNode node; }

        public enum State { HIDDEN, RESEARCHABLE, RESEARCHED }

        public State state;
        internal Vector3 pos;
        private float width = 64f, height = 65f;
        public RDNodePrefab graphics;
        public List<RDNode> children = new List<RDNode>();

        /// <summary>The anchor point on the tile's edge, offset, in the tree root's space.</summary>
        public Vector3 GetPosition(Anchor anchor, Vector3 offset) => transform.position + offset;
        public void SelectNode() => RDController.Instance?.ShowNodePanel(this);
        public void UnselectNode() => RDController.Instance?.ShowNothingPanel();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<Vector2> GetVectorArray(Parent p) => new List<Vector2> { p.parent.node.GetPosition(Anchor.RIGHT, Vector3.zero), GetPosition(Anchor.LEFT, Vector3.zero) };

        public enum Anchor { TOP, BOTTOM, RIGHT, LEFT }

        public RDTech tech;
        public Parent[] parents = new Parent[0];
        public bool AnyParentToUnlock;
        private RDNodeTooltip tooltip = new RDNodeTooltip();

        private string GetTooltipCaption() => tech?.title ?? tech?.techID;

        internal string Tooltip => tooltip.textString;

        /// <summary>The tile goes where the node's pos says, its tooltip is written and a line laid from each parent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateGraphics()
        {
            transform.localPosition = pos;
            tooltip.textString = GetTooltipCaption();
            foreach (Parent p in parents)
            {
                p.line ??= new Vectrosity.VectorLine(p.parent.node.name + " -> " + name, 2f);
                GetVectorArray(p); // the line's points; drawing them is the renderer's part
                p.line.Draw();
            }
        }
    }

    public class RDTechTree : MonoBehaviour
    {
        public static EventData<RDTechTree> OnTechTreeSpawn = new EventData<RDTechTree>();
    }

    /// <summary>A tree tile's graphics: icon, selection ring, search highlight and button.</summary>
    public class RDNodePrefab : MonoBehaviour
    {
        public UnityEngine.UI.Image searchHighlight;
        public UIStateButton button;
        private UnityEngine.UI.Image techIcon;
        private UnityEngine.UI.Image selection;

        private void Awake()
        {
            button = new GameObject("button", typeof(RectTransform)).AddComponent<UIStateButton>();
            button.transform.SetParent(transform);
            button.Image = button.gameObject.AddComponent<UnityEngine.UI.Image>();
            techIcon = Child("icon");
            selection = Child("selection");
            searchHighlight = Child("searchHighlight");
        }

        private UnityEngine.UI.Image Child(string name)
        {
            var image = new GameObject(name, typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>();
            image.transform.SetParent(transform);
            return image;
        }
        public void SetIconColor(Color c) { if (techIcon != null) techIcon.color = c; }
    }

    public class UIStateButton : MonoBehaviour { public UnityEngine.UI.Image Image; }

    public class RDGridArea : MonoBehaviour
    {
        public UnityEngine.UI.ScrollRect scrollRect;
    }

    /// <summary>The editor's engineer's report: its design concerns, checked on each change of the craft; the ones the
    /// craft raises are printed.</summary>
    public class EngineersReport : MonoBehaviour
    {
        public readonly List<PreFlightTests.IDesignConcern> tests = new List<PreFlightTests.IDesignConcern>();
        public void AddTest(PreFlightTests.IDesignConcern test) => tests.Add(test);

        private void Start()
        {
            CreateStockDesignConcern();
            GameEvents.onEditorShipModified.Add(Check);
        }

        private void OnDestroy() => GameEvents.onEditorShipModified.Remove(Check);

        private void Check(ShipConstruct ship)
        {
            List<string> raised = tests.Where(t => !t.TestCondition(ship)).Select(t => t.Title).ToList();
            if (raised.Count > 0)
                Debug.Log("Engineer's report: " + string.Join("; ", raised));
        }

        /// <summary>The game's own concerns (those this stand-in checks are the plug-in's).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateStockDesignConcern() { }
    }

    /// <summary>A building's management window: its upgrade button raises the facility one level.</summary>
    public class KSCFacilityContextMenu : MonoBehaviour
    {
        private SpaceCenterBuilding host;
        private UnityEngine.UI.Button UpgradeButton;
        private UnityEngine.UI.Text UpgradeButtonText;

        public static KSCFacilityContextMenu Create(SpaceCenterBuilding host)
        {
            var menu = new GameObject("KSCFacilityContextMenu").AddComponent<KSCFacilityContextMenu>();
            menu.host = host;
            menu.CreateWindowContent();
            menu.OnFacilityValuesModified();
            return menu;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateWindowContent()
        {
            UpgradeButton = gameObject.AddComponent<UnityEngine.UI.Button>();
            UpgradeButtonText = gameObject.AddComponent<UnityEngine.UI.Text>();
            UpgradeButtonText.text = "Upgrade";
            UpgradeButton.onClick.AddListener(OnUpgradeButtonInput);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnFacilityValuesModified() => UpgradeButton.interactable = host.Facility.FacilityLevel < host.Facility.MaxLevel && Funding.Instance.Funds >= NextLevelCost;

        /// <summary>The next level's cost, from the building's upgrade levels (nothing when it has none).</summary>
        private float NextLevelCost => host.Facility.UpgradeLevels?.ElementAtOrDefault(host.Facility.FacilityLevel + 1)?.levelCost ?? 0f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnUpgradeButtonInput()
        {
            Funding.Instance.AddFunds(-NextLevelCost, TransactionReasons.StructureConstruction);
            host.Facility.FacilityLevel++;
            ScenarioUpgradeableFacilities.levels[host.Facility.id] = (float)host.Facility.FacilityLevel / host.Facility.MaxLevel;
            Debug.Log(host.Facility.id + " upgraded to level " + host.Facility.FacilityLevel);
            OnFacilityValuesModified();
        }
    }

    public class EditorPartListFilter<T>
    {
        public string filterName;
        public Func<T, bool> criteria;
        public EditorPartListFilter(string filterName, Func<T, bool> criteria, string displayName = "") { this.filterName = filterName; this.criteria = criteria; }
    }
}

namespace PreFlightTests
{
    /// <summary>A check of the craft: true when it is fine.</summary>
    public interface IDesignConcern
    {
        string Title { get; }
        bool TestCondition(ShipConstruct ship);
    }

    public class NoControlSources : IDesignConcern
    {
        public string Title => "No control sources";
        public bool TestCondition(ShipConstruct ship) => ship.parts.Count == 0 || ship.parts.Any(p => p.Modules.Contains("ModuleCommand"));
    }

    /// <summary>The stand-in parts have no parachutes or seats: these two never raise.</summary>
    public class ParachuteOnEngineStage : IDesignConcern
    {
        public string Title => "Parachute on an engine stage";
        public bool TestCondition(ShipConstruct ship) => !ship.parts.Any(p => p.Modules.Contains("ModuleParachute"));
    }

    public class KerbalSeatCollision : IDesignConcern
    {
        public string Title => "Kerbal seat collision";
        public bool TestCondition(ShipConstruct ship) => !ship.parts.Any(p => p.Modules.Contains("KerbalSeat"));
    }
}

namespace Upgradeables
{
    public class UpgradeableObject : MonoBehaviour
    {
        public class UpgradeLevel { public float levelCost; }
        public string id;
        public UpgradeLevel[] UpgradeLevels;
    }

    public class UpgradeableFacility : UpgradeableObject
    {
        public int FacilityLevel;
        public int MaxLevel;
    }
}

namespace CommNet
{
    /// <summary>A ground station: the space center's stands where the space center is.</summary>
    public class CommNetHome : MonoBehaviour
    {
        public string nodeName = "KSC";
        private void Update() => transform.position = SpaceCenter.Instance.cb.GetWorldSurfacePosition(SpaceCenter.Instance.Latitude, SpaceCenter.Instance.Longitude, 0);
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour { public bool interactable = true; }
    public class Button : Selectable
    {
        public class ButtonClickedEvent
        {
            private readonly List<Action> listeners = new List<Action>();
            public void AddListener(Action call) => listeners.Add(call);
            public void Invoke() { foreach (Action a in listeners.ToArray()) a(); }
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

public class UIPartActionItem : MonoBehaviour { }

public class UIPartActionFieldItem : UIPartActionItem
{
    public BaseField Field;
    public PartModule PartModule;
}

/// <summary>A part's right-click window: a layout group holding one item per shown field, under a
/// holder per field group. One window is open at a time.</summary>
public class UIPartActionWindow : MonoBehaviour
{
    public Part part;
    public MonoBehaviour layoutGroup;
    public List<UIPartActionItem> ListItems = new List<UIPartActionItem>();

    /// <summary>Opens the part's window (closing any other) with the fields shown in this scene, and tells the game it was created.</summary>
    public static UIPartActionWindow Spawn(Part part)
    {
        foreach (UIPartActionWindow open in FindObjectsOfType<UIPartActionWindow>())
            Destroy(open.gameObject);
        UIPartActionWindow window = new GameObject("UIPartActionWindow").AddComponent<UIPartActionWindow>();
        window.part = part;
        window.layoutGroup = new GameObject("layoutGroup", typeof(RectTransform)).AddComponent<MonoBehaviour>();
        window.layoutGroup.transform.SetParent(window.transform);
        ((RectTransform)window.layoutGroup.transform).sizeDelta = new Vector2(280f, 0f); // the window's width
        foreach (PartModule m in part.Modules)
            foreach (BaseField f in m.Fields.Where(f => HighLogic.LoadedSceneIsEditor ? f.guiActiveEditor : f.guiActive))
            {
                Transform holder = window.layoutGroup.transform.Find(f.group.name ?? "") ?? new GameObject(f.group.name ?? "", typeof(RectTransform)).transform;
                ((RectTransform)holder).anchorMax = new Vector2(1f, 1f); // a group spans the window's width
                holder.SetParent(window.layoutGroup.transform);
                UIPartActionFieldItem item = new GameObject(f.name).AddComponent<UIPartActionFieldItem>();
                item.transform.SetParent(holder);
                item.Field = f;
                item.PartModule = m;
                window.ListItems.Add(item);
            }
        part.PartActionWindow = window;
        if (HighLogic.LoadedSceneIsEditor) // the editor's menu has a row a resource
            foreach (PartResource r in part.Resources)
                UIPartActionResourceEditor.Create(r).transform.SetParent(window.layoutGroup.transform);
        GameEvents.onPartActionUICreate.Fire(part);
        return window;
    }
}

/// <summary>A resource's row in the part action window: amount and capacity labels.</summary>
public class UIPartActionResourceEditor : MonoBehaviour
{
    private PartResource resource;
    private UnityEngine.UI.Text resourceAmnt;
    private UnityEngine.UI.Text resourceMax;

    public static UIPartActionResourceEditor Create(PartResource resource)
    {
        GameObject go = new GameObject("UIPartActionResourceEditor");
        UIPartActionResourceEditor item = go.AddComponent<UIPartActionResourceEditor>();
        item.resource = resource;
        go.AddComponent<UnityEngine.UI.Text>().text = resource.info?.displayName ?? resource.resourceName;
        item.resourceAmnt = go.AddComponent<UnityEngine.UI.Text>();
        item.resourceMax = go.AddComponent<UnityEngine.UI.Text>();
        item.UpdateItem();
        return item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateItem()
    {
        resourceAmnt.text = resource.amount.ToString("F1");
        resourceMax.text = resource.maxAmount.ToString("F1");
    }
}

/// <summary>The main menu: a new game is created from the static new-game settings, then the Space Center loads.</summary>
public class MainMenu : MonoBehaviour
{
    public static GameParameters newGameParameters;
    public static Game.Modes newGameMode;

    public void CreateAndStartGame(string fileName, Game.Modes mode)
    {
        HighLogic.SaveFolder = fileName;
        HighLogic.CurrentGame = new Game { Mode = mode, Parameters = newGameParameters ?? GameParameters.GetDefaultParameters(mode, GameParameters.Preset.Normal) };
        HighLogic.LoadScene(GameScenes.SPACECENTER);
    }
}

public class FlightState { }

public class VesselCrewManifest
{
    public static VesselCrewManifest FromConfigNode(ConfigNode craft) => new VesselCrewManifest();
}

public class FlightDriver : MonoBehaviour
{
    /// <summary>Launches the craft file: the host then loads the flight scene.</summary>
    public static bool CanRevertToPostInit;
    public static bool CanRevertToPrelaunch;
    /// <summary>The craft file the flight scene builds its vessel from, or the editor loads after a revert.</summary>
    public static string newShipToLoadPath;

    private static string launched;

    /// <summary>The flight starts again from the launched craft file.</summary>
    public static void RevertToLaunch()
    {
        newShipToLoadPath = launched;
        GameEvents.OnRevertToLaunchFlightState.Fire(new FlightState());
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }
    /// <summary>Back to the editor with the launched craft in it.</summary>
    public static void RevertToPrelaunch(EditorFacility facility) { newShipToLoadPath = launched; EditorDriver.editorFacility = facility; HighLogic.LoadScene(GameScenes.EDITOR); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartWithNewLaunch(string fullFilePath, string missionFlagURL, string launchSiteName, VesselCrewManifest manifest)
    {
        newShipToLoadPath = launched = fullFilePath;
        CanRevertToPostInit = CanRevertToPrelaunch = true;
        Debug.Log("FlightDriver: launching " + fullFilePath + " from " + launchSiteName);
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }
}

public enum SpaceCenterFacility { Administration, AstronautComplex, LaunchPad, MissionControl, ResearchAndDevelopment, Runway, SpaceplaneHangar, TrackingStation, VehicleAssemblyBuilding }

/// <summary>The building levels of a career, as fractions from 0 to 1, saved with the game (a node per facility id, lvl = fraction).</summary>
[KSPScenario(ScenarioCreationOptions.AddToNewCareerGames | ScenarioCreationOptions.AddToExistingCareerGames,
    GameScenes.SPACECENTER, GameScenes.EDITOR, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
public class ScenarioUpgradeableFacilities : ScenarioModule
{
    public const int MaxLevel = 2;
    internal static readonly Dictionary<string, float> levels = new Dictionary<string, float>();

    public static float GetFacilityLevel(SpaceCenterFacility facility) => levels.TryGetValue("SpaceCenter/" + facility, out float l) ? l : 0f;

    public override void OnLoad(ConfigNode node)
    {
        levels.Clear();
        foreach (ConfigNode n in node.GetNodes())
        {
            float l = 0f;
            n.TryGetValue("lvl", ref l);
            levels[n.name] = l;
        }
    }

    public override void OnSave(ConfigNode node)
    {
        foreach (KeyValuePair<string, float> l in levels)
            node.AddNode(l.Key).AddValue("lvl", l.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>The Space Center's buildings, each with its facility at the saved level.</summary>
    public static void SpawnBuildings()
    {
        var screens = new Dictionary<SpaceCenterFacility, Type>
        {
            [SpaceCenterFacility.ResearchAndDevelopment] = typeof(RnDBuilding), [SpaceCenterFacility.MissionControl] = typeof(MissionControlBuilding),
            [SpaceCenterFacility.Administration] = typeof(AdministrationFacility), [SpaceCenterFacility.AstronautComplex] = typeof(CrewFacility),
        };
        foreach (SpaceCenterFacility f in Enum.GetValues(typeof(SpaceCenterFacility)))
        {
            var building = (SpaceCenterBuilding)new GameObject(f.ToString()).AddComponent(screens.TryGetValue(f, out Type t) ? t : typeof(SpaceCenterBuilding));
            building.Facility = building.gameObject.AddComponent<Upgradeables.UpgradeableFacility>();
            building.Facility.id = "SpaceCenter/" + f;
            building.Facility.MaxLevel = MaxLevel;
            building.Facility.FacilityLevel = (int)Math.Round(GetFacilityLevel(f) * MaxLevel);
            building.Facility.UpgradeLevels = GameDatabase.Instance.GetConfigNodes("FACILITY_LEVELS").Select(n => n.GetValue(f.ToString())).LastOrDefault(v => v != null)?
                .Split(',').Select(c => new Upgradeables.UpgradeableObject.UpgradeLevel { levelCost = float.Parse(c, System.Globalization.CultureInfo.InvariantCulture) }).ToArray();
        }
    }
}

/// <summary>A Space Center building; entering it opens its screen.</summary>
public class SpaceCenterBuilding : MonoBehaviour
{
    public Upgradeables.UpgradeableFacility Facility;
    protected virtual Type Screen => null;
    public void EnterBuilding() { if (Screen != null) new GameObject(Screen.Name).AddComponent(Screen); }
}

public class RnDBuilding : SpaceCenterBuilding { protected override Type Screen => typeof(KSP.UI.Screens.RDController); }
public class MissionControlBuilding : SpaceCenterBuilding { protected override Type Screen => typeof(KSP.UI.Screens.MissionControl); }
public class AdministrationFacility : SpaceCenterBuilding { protected override Type Screen => typeof(KSP.UI.Screens.Administration); }
public class CrewFacility : SpaceCenterBuilding { protected override Type Screen => typeof(KSP.UI.Screens.AstronautComplex); }

public class CrewAssignmentDialog : MonoBehaviour
{
    public static CrewAssignmentDialog Instance;
    public VesselCrewManifest GetManifest(bool createIfNull = false) => new VesselCrewManifest();
}

public class KerbalRoster
{
    public VesselCrewManifest DefaultCrewForVessel(ConfigNode vessel, VesselCrewManifest manifest = null, bool autoHire = true, bool alwaysUsePreferredCrew = false) => new VesselCrewManifest();
}

public class PartUpgradeHandler : IEnumerable<PartUpgradeHandler.Upgrade>
{
    public class Upgrade
    {
        public string name;
        public string techRequired;
    }

    private readonly Dictionary<string, Upgrade> upgrades = new Dictionary<string, Upgrade>();
    private readonly HashSet<string> unlocked = new HashSet<string>();

    public bool IsUnlocked(string name) => unlocked.Contains(name);

    public void SetUnlocked(string name, bool value)
    {
        if (value ? unlocked.Add(name) : unlocked.Remove(name))
            Debug.Log("Part upgrade " + name + (value ? " unlocked" : " locked"));
    }

    /// <summary>The PARTUPGRADE configs (name, techRequired), all locked.</summary>
    public void Load()
    {
        upgrades.Clear();
        unlocked.Clear();
        foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("PARTUPGRADE"))
            upgrades[n.GetValue("name")] = new Upgrade { name = n.GetValue("name"), techRequired = n.GetValue("techRequired") };
    }
    public IEnumerator<Upgrade> GetEnumerator() => upgrades.Values.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public static class PartUpgradeManager
{
    public static PartUpgradeHandler Handler = new PartUpgradeHandler();
}

/// <summary>The loaded parts, from PART config nodes.</summary>
public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList = new List<AvailablePart>();
    /// <summary>The part of that name, given with '_' or '.' as its config or the loaded list writes it.</summary>
    public static AvailablePart getPartInfoByName(string partName) => LoadedPartsList.Find(p => p.name == partName.Replace('_', '.'));

    /// <summary>The game's loading screen: each PART config of the loaded configs becomes an AvailablePart with its prefab (names with '_' take '.').</summary>
    public static void LoadParts()
    {
        LoadedPartsList.Clear();
        PartResourceLibrary.Instance.Load();
        PartUpgradeManager.Handler.Load();
        foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("PART"))
        {
            var info = new AvailablePart
            {
                name = node.GetValue("name").Replace('_', '.'), title = node.GetValue("title"), TechRequired = node.GetValue("TechRequired"),
                category = node.GetValue("category"), partConfig = node,
            };
            node.TryGetValue("cost", ref info.cost);
            node.TryGetValue("identicalParts", ref info.identicalParts);
            node.TryGetValue("entryCost", ref info.entryCost);
            info.partPrefab = Part.Create(info, true);
            info.partPrefab.UpdateMass();
            info.moduleInfo = string.Join("\n", info.partPrefab.Modules.Select(m => m.GetInfo()).Where(i => !string.IsNullOrEmpty(i)));
            LoadedPartsList.Add(info);
        }
        Debug.Log("PartLoader: " + LoadedPartsList.Count + " part(s) loaded");
    }
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch;
    public static string FlagURL = "";
    public ShipConstruct ship = new ShipConstruct();
    /// <summary>The hangar's craft take off from the runway, the assembly building's from the pad.</summary>
    public string launchSiteName = EditorDriver.editorFacility == EditorFacility.SPH ? "Runway" : "LaunchPad";

    private void Awake() => fetch = this;
    private void OnDestroy() { if (fetch == this) fetch = null; }

    /// <summary>The launch button: saves the craft and starts the flight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void goForLaunch()
    {
        string path = KSPUtil.ApplicationRootPath + "saves/" + HighLogic.SaveFolder + "/Ships/" + EditorDriver.editorFacility + "/Auto-Saved Ship.craft";
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        ship.SaveShip().Save(path);
        FlightDriver.StartWithNewLaunch(path, FlagURL, launchSiteName, new VesselCrewManifest());
    }
}

public class GameVariables
{
    public static GameVariables Instance = new GameVariables();
    // over the reputation's share of its maximum, -1 to 1
    public AnimationCurve reputationAddition = new AnimationCurve(new Keyframe(-1f, 2f), new Keyframe(1f, 0.5f));
    public AnimationCurve reputationSubtraction = new AnimationCurve(new Keyframe(-1f, 0.5f), new Keyframe(1f, 2f));

    public float GetCraftMassLimit(float editorNormLevel, bool isPad) => editorNormLevel < 1f ? 18f + 122f * editorNormLevel : float.MaxValue;
    public float GetScienceCostLimit(float RnDnormLevel) => RnDnormLevel < 1f ? 100f + 400f * RnDnormLevel : float.MaxValue;
    /// <summary>The commit range from the lowest to the highest Administration level: `commitRange = MIN, MAX` of a
    /// CUSTOMBARNKIT { ADMINISTRATION } node of the loaded configs (the facility-levels plug-in's part), else 0.25, 1.</summary>
    public float GetStrategyCommitRange(float adminNormLevel)
    {
        string range = GameDatabase.Instance?.GetConfigNodes("CUSTOMBARNKIT").Select(n => n.GetNode("ADMINISTRATION")?.GetValue("commitRange")).LastOrDefault(v => v != null) ?? "0.25, 1";
        float[] ends = range.Split(',').Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        return Mathf.Lerp(ends[0], ends[1], adminNormLevel);
    }
    public int GetActiveContractsLimit(float mCnormLevel) => mCnormLevel < 1f ? 2 + (int)(5 * mCnormLevel) : int.MaxValue;
}

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
    public ScreenMessage(string message, float duration, ScreenMessageStyle style) { this.message = message; this.duration = duration; this.style = style; }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
    public static ScreenMessage PostScreenMessage(ScreenMessage message)
    {
        Console.WriteLine("[SCREEN] " + message.message);
        return message;
    }

    public static ScreenMessage PostScreenMessage(string message, float duration = 5f, ScreenMessageStyle style = ScreenMessageStyle.UPPER_CENTER) =>
        PostScreenMessage(new ScreenMessage(message, duration, style));

    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style, Color color) =>
        PostScreenMessage(new ScreenMessage(message, duration, style));
}

public class ModuleSAS : PartModule
{
    public int SASServiceLevel;
    public int targetSASServiceLevel
    {
        get => SASServiceLevel;
        set => SASServiceLevel = value;
    }
}

public class ModuleResource
{
    public string name;
    public int id;
    public double rate;
}

public class ModuleResourceHandler
{
    public List<ModuleResource> inputResources = new List<ModuleResource>();
}

public class ModuleCommand : PartModule
{
    [KSPField] public int minimumCrew;
    public ModuleResourceHandler resHandler = new ModuleResourceHandler();

    /// <summary>Its RESOURCE nodes are what it draws (name, rate per second).</summary>
    public override void OnLoad(ConfigNode node)
    {
        foreach (ConfigNode r in node.GetNodes("RESOURCE"))
        {
            var res = new ModuleResource { name = r.GetValue("name") };
            res.id = res.name.GetHashCode();
            r.TryGetValue("rate", ref res.rate);
            resHandler.inputResources.Add(res);
        }
    }
}

public class ModuleScienceContainer : PartModule { }

public class ModuleDataTransmitter : PartModule { }

/// <summary>The assemblies the game loaded from GameData, the plug-in's among them.</summary>
public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public System.Reflection.Assembly assembly;
        public string name;
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    /// <summary>The classes deriving from the base type (or implementing it), in any loaded assembly.</summary>
    public static IEnumerable<Type> Classes(Type baseType) =>
        AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(a => a.GetExportedTypes())
            .Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract);

    /// <summary>The class of that name deriving from the base type, in any loaded assembly; null when there is none.</summary>
    public static Type GetClassByName(Type baseType, string name) => Classes(baseType).FirstOrDefault(t => t.Name == name);

    /// <summary>A new object of the class of that name deriving from T; ArgumentException when there is none.</summary>
    public static T Create<T>(string name) =>
        (T)Activator.CreateInstance(GetClassByName(typeof(T), name) ?? throw new ArgumentException("no " + typeof(T).Name + " class " + name));
}

public class ModuleReactionWheel : PartModule
{
    [KSPField] public float PitchTorque, YawTorque, RollTorque;
}

/// <summary>A decoupler: when its stage fires, it and the parts below it leave the vessel (the host's staging does it).</summary>
public class ModuleDecouple : PartModule { }

/// <summary>RCS thrusters; the game fires them from the vessel's translation input each frame.</summary>
public class ModuleRCS : PartModule
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

/// <summary>The home body's launch site.</summary>
public class SpaceCenter : MonoBehaviour
{
    public static SpaceCenter Instance;
    public CelestialBody cb;
    public double Latitude, Longitude;
    private void Awake() => Instance = this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

/// <summary>A body's biome map: named areas, looked up by latitude and longitude in radians.</summary>
public class CBAttributeMapSO
{
    public class MapAttribute { public string name; }

    public MapAttribute[] Attributes = new MapAttribute[0];

    /// <summary>The stand-in's map cuts the body into equal latitude bands, one per attribute, south to north.</summary>
    public MapAttribute GetAtt(double lat, double lon)
    {
        if (Attributes.Length == 0) return null;
        int i = (int)((lat + Math.PI / 2) / Math.PI * Attributes.Length);
        return Attributes[Math.Max(0, Math.Min(Attributes.Length - 1, i))];
    }
}

public static class ScienceUtil
{
    public static string GetExperimentBiome(CelestialBody body, double lat, double lon) =>
        body.BiomeMap?.GetAtt(lat * Math.PI / 180.0, lon * Math.PI / 180.0)?.name ?? "";
}
