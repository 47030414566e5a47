// Stand-in for the game's own start-up and scene handling: loads the plug-in assembly and the
// GameData/ configs (with the stand-in's own parts and bodies, stubs/GameData), starts the
// plug-in's [KSPAddon] classes scene by scene, loads a career game from saves/<folder>/persistent.sfs
// (or starts a new one), runs frames and saves the game; builds the editor's craft and the
// launched vessel.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Host
{
    public class GameHost
    {
        private readonly List<Assembly> assemblies = new List<Assembly>();
        private readonly HashSet<Type> onceStarted = new HashSet<Type>();

        public GameHost(string rootPath, string saveFolder)
        {
            KSPUtil.ApplicationRootPath = Path.TrimEndingDirectorySeparator(rootPath) + Path.DirectorySeparatorChar; // the game gives it with the separator
            HighLogic.SaveFolder = saveFolder;
        }

        /// <summary>The game's start: configs, the plug-in, the Instantly addons, the part loader, the main menu.</summary>
        public void Start()
        {
            PlayerLoop.Reset();
            HighLogic.CurrentGame = null;
            HighLogic.LoadedScene = GameScenes.LOADING;
            InputLockManager.lockStack.Clear();
            LoadDatabase();
            assemblies.Clear();
            assemblies.Add(typeof(ScenarioModule).Assembly);
            assemblies.Add(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "RP-AXE.dll")));
            foreach (string plugIn in new[] { "ContractConfigurator.dll", "ProceduralParts.dll", "TestFlight.dll", "RealismOverhaul.dll", "KSCSwitcher.dll", "ROUtils.dll", "ROHeatshields.dll", "AJE.dll", "Kerbalism.dll", "RealFuels.dll" }) // the other plug-ins, with their addons and part modules
                assemblies.Add(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, plugIn)));
            AssemblyLoader.loadedAssemblies.Clear();
            AssemblyLoader.loadedAssemblies.AddRange(assemblies.Select(a => new AssemblyLoader.LoadedAssembly { assembly = a, name = a.GetName().Name }));
            GameEvents.OnRevertToLaunchFlightState.Remove(OnRevertToLaunch);
            GameEvents.OnRevertToLaunchFlightState.Add(OnRevertToLaunch);
            StartAddons(KSPAddon.Startup.Instantly);
            PlayerLoop.RunFrame();
            PartLoader.LoadParts();
            CreateBodies();
            GameEvents.OnPartLoaderLoaded.Fire();
            EnterScene(GameScenes.MAINMENU);
            PlayerLoop.RunFrame(); // the main menu shows at least once before a player can leave it
        }

        /// <summary>The main menu's new game of that mode in this save folder, as a player starts one; the Space Center then loads.</summary>
        public void NewGame(Game.Modes mode)
        {
            if (HighLogic.LoadedScene != GameScenes.MAINMENU)
                EnterScene(GameScenes.MAINMENU);
            RunFrames(1);
            UnityEngine.Object.FindObjectOfType<MainMenu>().CreateAndStartGame(HighLogic.SaveFolder, mode);
            RunFrames(3);
        }

        private static void LoadDatabase() => GameDatabase.Load(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), Path.Combine(KSPUtil.ApplicationRootPath, "stubs", "GameData"));

        /// <summary>The debug menu's database reload: the configs read again and the parts built again with their info.</summary>
        public void Reload()
        {
            LoadDatabase();
            PartLoader.LoadParts();
            GameEvents.OnPartLoaderLoaded.Fire();
        }

        public void EnterScene(GameScenes scene, EditorFacility facility = EditorFacility.VAB)
        {
            if (scene == GameScenes.MAINMENU)
                Save(); // the game saves itself on its way back to the main menu
            ScenarioRunner.Store(HighLogic.CurrentGame);
            PlayerLoop.UnloadScene();
            Console.WriteLine("== scene " + scene);
            HighLogic.LoadedScene = scene;
            if (scene == GameScenes.MAINMENU)
            {
                HighLogic.CurrentGame = null;
                new GameObject("MainMenu").AddComponent<MainMenu>();
            }
            else if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.scenarios.Count == 0)
                HighLogic.CurrentGame = LoadGame(HighLogic.CurrentGame);
            if (scene == GameScenes.EDITOR)
            {
                EditorDriver.editorFacility = facility;
                new GameObject("EditorLogic").AddComponent<EditorLogic>().gameObject.AddComponent<KSP.UI.Screens.EditorPartList>().gameObject.AddComponent<KSP.UI.Screens.EngineersReport>();
                if (FlightDriver.newShipToLoadPath != null)
                    EditorLogic.fetch.ship = ShipConstruction.LoadShip(FlightDriver.newShipToLoadPath); // reverted: the launched craft is back
            }
            FlightGlobals.ready = false;
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.Vessels.Clear();
            if (scene == GameScenes.SPACECENTER || scene == GameScenes.EDITOR || scene == GameScenes.FLIGHT || scene == GameScenes.TRACKSTATION)
                new GameObject("ApplicationLauncher").AddComponent<KSP.UI.Screens.ApplicationLauncher>();
            if (scene == GameScenes.FLIGHT)
            {
                new GameObject("AltimeterSliderButtons").AddComponent<KSP.UI.Screens.AltimeterSliderButtons>();
                if (FlightDriver.newShipToLoadPath != null)
                    PutInFlight(ConfigNode.Load(FlightDriver.newShipToLoadPath), null);
                else if (HighLogic.CurrentGame?.flightState != null)
                {
                    FlightDriver.CanRevertToPostInit = FlightDriver.CanRevertToPrelaunch = false; // a flight resumed from the save has no launch to go back to
                    PutInFlight(HighLogic.CurrentGame.flightState, HighLogic.CurrentGame.flightState);
                }
            }
            if (scene != GameScenes.EDITOR)
                FlightDriver.newShipToLoadPath = null; // kept in the editor while a restored game loads it again
            if (HighLogic.CurrentGame != null)
                ScenarioRunner.Start(HighLogic.CurrentGame, scene, ScenarioTypes().ToDictionary(x => x.type.Name, x => x.type));
            if (scene == GameScenes.SPACECENTER)
                ScenarioUpgradeableFacilities.SpawnBuildings();
            StartAddons((KSPAddon.Startup)(int)scene);
            StartAddons(KSPAddon.Startup.EveryScene);
            GameEvents.onLevelWasLoaded.Fire(scene);
        }

        /// <summary>Mission Control's list: the offered and active contracts with their parameters' states.</summary>
        public void ListContracts()
        {
            foreach (Contracts.Contract c in Contracts.ContractSystem.Instance?.Contracts ?? new List<Contracts.Contract>())
                Console.WriteLine("[CONTRACT] " + ((c as ContractConfigurator.ConfiguredContract)?.subType ?? c.Title) + " (" + c.ContractState + ") " + c.Title
                    + ": " + string.Join("; ", c.AllParameters.Select(p => p.Title + " [" + p.State + "]")));
        }

        /// <summary>The offered or active contract of that contract type (or title).</summary>
        public Contracts.Contract Contract(string name) =>
            Contracts.ContractSystem.Instance?.Contracts.FirstOrDefault(c => (c as ContractConfigurator.ConfiguredContract)?.subType == name || c.Title == name)
            ?? throw new ArgumentException("no offered or active contract " + name);

        /// <summary>Loads a craft file into the editor's ship, in place of the parts there.</summary>
        public void LoadCraft(string path)
        {
            ShipConstruct ship = ShipConstruction.LoadShip(path) ?? throw new ArgumentException("no craft file " + path);
            foreach (Part p in EditorLogic.fetch.ship.parts)
                UnityEngine.Object.Destroy(p.gameObject);
            EditorLogic.fetch.ship = ship;
            Console.WriteLine("Craft '" + ship.shipName + "': " + string.Join(", ", ship.parts.Select(p => p.partInfo.title)));
            RunFrames(1); // its parts start before the editor reports the new ship
            GameEvents.onEditorShipModified.Fire(ship);
        }

        /// <summary>Attaches a new part of that name to the editor's ship.</summary>
        public void AddPart(string name)
        {
            AvailablePart info = PartLoader.getPartInfoByName(name) ?? throw new ArgumentException("no part " + name);
            ShipConstruct ship = EditorLogic.fetch.ship;
            Part p = Part.Create(info, false);
            Console.WriteLine("Added " + info.title + (string.IsNullOrEmpty(info.moduleInfo) ? "" : ": " + info.moduleInfo.Split('\n')[0]));
            RunFrames(1); // the part starts before it is attached
            p.parent = ship.parts.FirstOrDefault();
            p.parent?.children.Add(p);
            ship.parts.Add(p);
            GameEvents.onEditorShipModified.Fire(ship);
            RunFrames(1); // the editor's screens follow the change
        }

        private static Guid launchedVesselId;
        private static bool reverting;

        /// <summary>A revert to launch brings back the launched vessel, with its id.</summary>
        private static void OnRevertToLaunch(FlightState state) => reverting = true;

        /// <summary>The craft becomes the active vessel: where (and round which body) its saved state says, else on the pad of the home body's space center.</summary>
        private static void PutInFlight(ConfigNode craft, ConfigNode state)
        {
            ShipConstruct ship = ShipConstruction.LoadShip(craft);
            if (ship == null || ship.parts.Count == 0)
                return;
            Vessel v = NewVessel(ship.shipName, ship.parts, FlightGlobals.Bodies.Find(b => b.bodyName == state?.GetValue("body")) ?? SpaceCenter.Instance.cb);
            if (state == null)
                v.id = launchedVesselId = reverting ? launchedVesselId : v.id;
            reverting = false;
            int crew = 0;
            foreach (Part p in ship.parts)
            {
                int seats = 0; // a new launch fills each part's seats
                if (state == null && p.partInfo.partConfig.TryGetValue("CrewCapacity", ref seats))
                    for (int i = 0; i < seats; i++)
                        p.protoModuleCrew.Add(new ProtoCrewMember { name = "Crew " + ++crew });
            }
            v.rootPart.gameObject.AddComponent<Rigidbody>();
            if (state == null)
                v.Place(SpaceCenter.Instance.Latitude, SpaceCenter.Instance.Longitude, 0, Vessel.Situations.PRELAUNCH);
            else
            {
                double lat = 0, lon = 0, alt = 0;
                state.TryGetValue("lat", ref lat);
                state.TryGetValue("lon", ref lon);
                state.TryGetValue("alt", ref alt);
                state.TryGetValue("srfSpeed", ref v.srfSpeed);
                v.Place(lat, lon, alt, Enum.Parse<Vessel.Situations>(state.GetValue("situation")));
            }
            FlightGlobals.Vessels.Add(v);
            FlightGlobals.ActiveVessel = v;
            FlightGlobals.ready = true;
            Console.WriteLine("Vessel '" + v.vesselName + "' " + v.situation + ": " + string.Join(", ", v.parts.Select(p => p.partInfo.title)));
        }

        /// <summary>A vessel of these parts (the first is its root) around the body, not yet placed.</summary>
        private static Vessel NewVessel(string name, List<Part> parts, CelestialBody body)
        {
            Vessel v = new GameObject(name).AddComponent<Vessel>();
            v.vesselName = name;
            v.parts = parts;
            v.rootPart = parts[0];
            foreach (Part p in parts)
            {
                p.vessel = v;
                p.transform.SetParent(v.transform);
            }
            v.mainBody = body;
            v.orbitDriver = v.gameObject.AddComponent<OrbitDriver>();
            v.orbitDriver.orbit.referenceBody = body;
            return v;
        }

        /// <summary>Moves the active vessel: altitude (m), speed (surface, m/s), vspeed (vertical, m/s), situation, lat or lon (degrees), body; or sets its throttle (0 to 1).</summary>
        public void SetVessel(string what, string value)
        {
            Vessel v = FlightGlobals.ActiveVessel ?? throw new ArgumentException("no active vessel");
            double lat = v.latitude, lon = v.longitude, alt = v.altitude;
            Vessel.Situations situation = v.situation;
            switch (what)
            {
                case "altitude": alt = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "lat": lat = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "lon": lon = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "situation": situation = Enum.Parse<Vessel.Situations>(value, true); break;
                case "speed": v.srfSpeed = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "vspeed": v.verticalSpeed = double.Parse(value, CultureInfo.InvariantCulture); break;
                case "body": v.mainBody = FlightGlobals.Bodies.Find(b => b.bodyName == value) ?? throw new ArgumentException("no body " + value); break;
                case "throttle": v.ctrlState.mainThrottle = float.Parse(value, CultureInfo.InvariantCulture); break;
                default: throw new ArgumentException("set altitude|speed|vspeed|situation|lat|lon|body|throttle VALUE");
            }
            v.horizontalSrfSpeed = Math.Sqrt(Math.Max(0, v.srfSpeed * v.srfSpeed - v.verticalSpeed * v.verticalSpeed));
            v.Place(lat, lon, alt, situation);
            v.orbit.vel = Vector3d.zero; // put there at the speed given, off any orbit it was on
            Console.WriteLine("Vessel " + v.situation + " at " + v.altitude.ToString("0") + " m, " + v.latitude.ToString("0.###") + "°, "
                + v.longitude.ToString("0.###") + "°, " + v.srfSpeed.ToString("0") + " m/s");
        }

        /// <summary>Presses the Nth toolbar button (from 1): on, or off when it is on.</summary>
        public void Toolbar(int n)
        {
            var button = KSP.UI.Screens.ApplicationLauncher.Instance?.buttons.ElementAtOrDefault(n - 1) ?? throw new ArgumentException("no toolbar button " + n);
            if (button.IsOn) button.SetFalse(); else button.SetTrue();
        }

        /// <summary>Presses the open popup's button whose text starts with that text.</summary>
        public void Choose(string text)
        {
            DialogGUIButton button = PopupDialog.OpenButtons.Find(b => b.text.StartsWith(text, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("no popup button " + text);
            PopupDialog.OpenButtons.Clear();
            button.onClick?.Invoke();
        }

        /// <summary>The parts of the editor's craft, or of the active vessel in flight.</summary>
        private static List<Part> ShownParts() => HighLogic.LoadedSceneIsEditor ? EditorLogic.fetch?.ship.parts : FlightGlobals.ActiveVessel?.parts;

        private static Part FindPart(string name) =>
            ShownParts()?.Find(p => p.partInfo.name == name)
            ?? throw new ArgumentException("no part " + name + (HighLogic.LoadedSceneIsEditor ? " in the editor" : " on the active vessel"));

        /// <summary>Opens a part's action window and prints what it shows.</summary>
        public void Menu(string partName)
        {
            UIPartActionWindow.Spawn(FindPart(partName));
            RunFrames(2);
            PrintMenu();
        }

        private static void PrintMenu()
        {
            UIPartActionWindow window = UnityEngine.Object.FindObjectOfType<UIPartActionWindow>();
            if (window == null)
                return;
            bool editor = HighLogic.LoadedSceneIsEditor;
            var lines = new List<string>();
            foreach (PartModule m in window.part.Modules)
            {
                lines.AddRange(m.Events.Where(e => e.active && (editor ? e.guiActiveEditor : e.guiActive)).Select(e => "[" + e.guiName + "]"));
                lines.AddRange(m.Fields.Where(f => editor ? f.guiActiveEditor : f.guiActive).Select(f => f.guiName + ": " + f.GetValue(m)));
            }
            lines.AddRange(window.gameObject.GetComponentsInChildren<UnityEngine.UI.Text>().Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));
            Console.WriteLine("[MENU] " + window.part.partInfo.title + "\n  " + string.Join("\n  ", lines));
        }

        /// <summary>Presses a part's menu button (a [KSPEvent] shown in this scene) by its shown name.</summary>
        public void Event(string partName, string guiName)
        {
            bool editor = HighLogic.LoadedSceneIsEditor;
            BaseEvent e = FindPart(partName).Modules.SelectMany(m => m.Events)
                .FirstOrDefault(x => x.active && (editor ? x.guiActiveEditor : x.guiActive) && string.Equals(x.guiName, guiName, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("no button '" + guiName + "' in the menu of " + partName);
            e.Invoke();
            RunFrames(1);
            PrintMenu();
        }

        /// <summary>Drags the Nth drag handle of the open part menu by a fraction of its track's width, then lets go.</summary>
        public void Drag(int handle, float fraction)
        {
            UIPartActionWindow window = UnityEngine.Object.FindObjectOfType<UIPartActionWindow>() ?? throw new ArgumentException("no part menu open");
            MonoBehaviour dragged = window.gameObject.GetComponentsInChildren<MonoBehaviour>().Where(c => c is UnityEngine.EventSystems.IDragHandler).ElementAtOrDefault(handle - 1)
                ?? throw new ArgumentException("no drag handle " + handle + " in the menu");
            var pointer = new UnityEngine.EventSystems.PointerEventData(null) { delta = new Vector2(fraction * ((RectTransform)dragged.transform.parent).rect.width, 0f) };
            (dragged as UnityEngine.EventSystems.IBeginDragHandler)?.OnBeginDrag(pointer);
            ((UnityEngine.EventSystems.IDragHandler)dragged).OnDrag(pointer);
            (dragged as UnityEngine.EventSystems.IEndDragHandler)?.OnEndDrag(pointer);
            RunFrames(1);
            PrintMenu();
        }

        /// <summary>Enters a Space Center building (its screen opens) and prints the R&D tree when that is the screen.</summary>
        public void Enter(string building)
        {
            UnityEngine.Object.FindObjectsOfType<SpaceCenterBuilding>().FirstOrDefault(b => b.name == building)?.EnterBuilding();
            RunFrames(5);
            PrintTree();
        }

        /// <summary>Selects a node of the open R&D tree, as a click on its tile, and prints the tree.</summary>
        public void Node(string techID)
        {
            KSP.UI.Screens.RDController rnd = KSP.UI.Screens.RDController.Instance ?? throw new ArgumentException("the R&D building is not open");
            (rnd.nodes.Find(n => n.tech.techID == techID) ?? throw new ArgumentException("no node " + techID)).SelectNode();
            RunFrames(1);
            PrintTree();
        }

        /// <summary>Moves the pointer onto a node's tile of the open R&D tree (or off the tree with "none") and prints the tree.</summary>
        public void Hover(string techID)
        {
            KSP.UI.Screens.RDController rnd = KSP.UI.Screens.RDController.Instance ?? throw new ArgumentException("the R&D building is not open");
            Vector3 place = techID == "none" ? new Vector3(-1e6f, -1e6f, 0f)
                : (rnd.nodes.Find(n => n.tech.techID == techID) ?? throw new ArgumentException("no node " + techID)).transform.localPosition;
            Input.mousePosition = place + new Vector3(32f, -32f, 0f);
            RunFrames(1);
            PrintTree();
        }

        /// <summary>A left click where the pointer is: on a tile of the R&D tree its button selects the node.</summary>
        public void Press()
        {
            var hits = new List<UnityEngine.EventSystems.RaycastResult>();
            UnityEngine.EventSystems.EventSystem.current?.RaycastAll(new UnityEngine.EventSystems.PointerEventData(null) { position = Input.mousePosition }, hits);
            hits.Select(h => h.gameObject.GetComponentInParent<KSP.UI.Screens.RDNode>()).FirstOrDefault(n => n != null)?.SelectNode();
            Input.Click();
            RunFrames(2);
            PrintTree();
        }

        private static void PrintTree()
        {
            if (KSP.UI.Screens.RDController.Instance != null)
                Console.WriteLine("[RND] " + string.Join("\n  ", KSP.UI.Screens.RDController.Instance.Describe()));
        }

        /// <summary>Sets a field of a part's menu (by its shown name), as its slider would, and tells the editor the ship changed.</summary>
        public void Tweak(string partName, string guiName, string value)
        {
            bool editor = HighLogic.LoadedSceneIsEditor;
            (PartModule module, BaseField field) = FindPart(partName).Modules.SelectMany(m => m.Fields.Select(f => (m, f)))
                .FirstOrDefault(x => (editor ? x.f.guiActiveEditor : x.f.guiActive) && string.Equals(x.f.guiName, guiName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
                throw new ArgumentException("no field '" + guiName + "' in the menu of " + partName);
            object old = field.GetValue(module);
            field.SetValue(value, module);
            (editor ? field.uiControlEditor : field.uiControlFlight)?.onFieldChanged?.Invoke(field, old);
            RunFrames(1);
            if (editor)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            PrintMenu();
        }

        /// <summary>Fires an action group holding each active [KSPAction] of that name on the craft or the active vessel.</summary>
        public void Action(string guiName)
        {
            List<BaseAction> actions = (ShownParts() ?? new List<Part>()).SelectMany(p => p.Modules).SelectMany(m => m.Actions)
                .Where(a => a.active && string.Equals(a.guiName, guiName, StringComparison.OrdinalIgnoreCase)).ToList();
            if (actions.Count == 0)
                throw new ArgumentException("no action '" + guiName + "'");
            foreach (BaseAction a in actions)
                a.Invoke(new KSPActionParam(KSPActionGroup.Custom01, KSPActionType.Activate));
            RunFrames(1);
        }

        private SpaceCenterBuilding openBuilding;

        /// <summary>Opens a Space Center building's management window and prints its upgrade button.</summary>
        public void Facility(string name)
        {
            foreach (KSP.UI.Screens.KSCFacilityContextMenu open in UnityEngine.Object.FindObjectsOfType<KSP.UI.Screens.KSCFacilityContextMenu>())
                UnityEngine.Object.Destroy(open.gameObject);
            openBuilding = UnityEngine.Object.FindObjectsOfType<SpaceCenterBuilding>().FirstOrDefault(b => b.name.Equals(name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("no building " + name + " (" + string.Join(", ", Enum.GetNames(typeof(SpaceCenterFacility))) + ")");
            PrintFacility(KSP.UI.Screens.KSCFacilityContextMenu.Create(openBuilding));
        }

        private void PrintFacility(KSP.UI.Screens.KSCFacilityContextMenu menu)
        {
            var button = menu.GetComponent<UnityEngine.UI.Button>();
            Console.WriteLine("[FACILITY] " + openBuilding.Facility.id + " level " + openBuilding.Facility.FacilityLevel + "/" + openBuilding.Facility.MaxLevel
                + ": [" + menu.GetComponent<UnityEngine.UI.Text>().text + "]" + (button.interactable ? "" : " (disabled)"));
        }

        /// <summary>Presses the upgrade button of the open building window.</summary>
        public void Upgrade()
        {
            KSP.UI.Screens.KSCFacilityContextMenu menu = UnityEngine.Object.FindObjectOfType<KSP.UI.Screens.KSCFacilityContextMenu>() ?? throw new ArgumentException("no building window open");
            var button = menu.GetComponent<UnityEngine.UI.Button>();
            if (button.interactable) // a greyed-out button takes no click
                button.onClick.Invoke();
            RunFrames(1);
            PrintFacility(menu);
        }

        private int stage = 1;

        /// <summary>The space bar: the next stage fires (the first one lifts the vessel off).</summary>
        public void Stage()
        {
            Vessel v = FlightGlobals.ActiveVessel ?? throw new ArgumentException("no active vessel");
            if (v.situation == Vessel.Situations.PRELAUNCH)
                v.Place(v.latitude, v.longitude, v.altitude, Vessel.Situations.FLYING);
            else // the lowest decoupler fires: it and the parts below it fly on as a vessel of their own
            {
                int at = v.parts.FindLastIndex(p => p.Modules.Contains("ModuleDecouple"));
                if (at > 0)
                {
                    Vessel dropped = NewVessel(v.vesselName + " Debris", v.parts.GetRange(at, v.parts.Count - at), v.mainBody);
                    v.parts.RemoveRange(at, dropped.parts.Count);
                    dropped.Place(v.latitude, v.longitude, v.altitude, v.situation);
                    FlightGlobals.Vessels.Add(dropped);
                    Console.WriteLine("Vessel '" + dropped.vesselName + "' separated: " + string.Join(", ", dropped.parts.Select(p => p.partInfo.title)));
                }
            }
            stage = Math.Max(0, stage - 1);
            GameEvents.onStageActivate.Fire(stage);
        }

        /// <summary>Time warp for some frames: the vessels go on rails (packed) and come off again.</summary>
        public void Warp(int frames)
        {
            foreach (Vessel v in FlightGlobals.Vessels.ToList())
            {
                v.packed = true;
                GameEvents.onVesselGoOnRails.Fire(v);
            }
            RunFrames(frames);
            PrintMenu();
            foreach (Vessel v in FlightGlobals.Vessels.ToList())
            {
                v.packed = false;
                GameEvents.onVesselGoOffRails.Fire(v);
            }
        }

        /// <summary>The other loaded vessel docks to the active one (as two docking ports meeting): its parts join it.</summary>
        public void Dock()
        {
            Vessel v = FlightGlobals.ActiveVessel ?? throw new ArgumentException("no active vessel");
            Vessel other = OtherLoadedVessel(v) ?? throw new ArgumentException("no other vessel to dock with");
            foreach (Part p in other.parts)
            {
                p.vessel = v;
                p.transform.SetParent(v.transform); // off the other vessel's object, which goes
            }
            v.parts.AddRange(other.parts);
            FlightGlobals.Vessels.Remove(other);
            UnityEngine.Object.Destroy(other.gameObject);
            Console.WriteLine("Vessel '" + other.vesselName + "' docked to '" + v.vesselName + "'");
            GameEvents.onPartCouple.Fire(new GameEvents.FromToAction<Part, Part>(other.rootPart, v.rootPart));
        }

        /// <summary>The player's switch to the next loaded vessel: the game announces the switch, then makes that vessel the active one.</summary>
        public void Switch()
        {
            Vessel v = FlightGlobals.ActiveVessel ?? throw new ArgumentException("no active vessel");
            Vessel other = OtherLoadedVessel(v) ?? throw new ArgumentException("no other vessel to switch to");
            GameEvents.onVesselSwitching.Fire(v, other);
            FlightGlobals.ActiveVessel = other;
            Console.WriteLine("Switched to vessel '" + other.vesselName + "'");
        }

        /// <summary>The first loaded vessel other than this one, or null.</summary>
        private static Vessel OtherLoadedVessel(Vessel v) => FlightGlobals.Vessels.Find(o => o != v && o != null && o.loaded);

        /// <summary>The bodies of the stand-in's BODY configs, the Sun first; the home body holds the space center.</summary>
        private static void CreateBodies()
        {
            FlightGlobals.Bodies.Clear();
            Planetarium.fetch = new GameObject("Planetarium").AddComponent<Planetarium>();
            UnityEngine.Object.DontDestroyOnLoad(Planetarium.fetch);
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("BODY"))
            {
                CelestialBody b = new GameObject(n.GetValue("name")).AddComponent<CelestialBody>();
                UnityEngine.Object.DontDestroyOnLoad(b);
                b.bodyName = b.name;
                double period = 0, sma = 0;
                n.TryGetValue("radius", ref b.Radius);
                n.TryGetValue("gravParameter", ref b.gravParameter);
                n.TryGetValue("atmosphereDepth", ref b.atmosphereDepth);
                b.atmosphere = b.atmosphereDepth > 0;
                if (n.TryGetValue("rotationPeriod", ref period))
                    b.angularVelocity = new Vector3d(0, -2 * Math.PI / period, 0); // eastward: towards higher longitude
                b.referenceBody = FlightGlobals.Bodies.Find(x => x.bodyName == n.GetValue("orbits"));
                if (b.referenceBody == null)
                {
                    Planetarium.fetch.Sun = b;
                    b.sphereOfInfluence = double.PositiveInfinity;
                }
                else
                {
                    n.TryGetValue("sma", ref sma);
                    b.orbit = new Orbit { semiMajorAxis = sma, referenceBody = b.referenceBody };
                    b.position = b.referenceBody.position + new Vector3d(sma, 0, 0);
                    b.sphereOfInfluence = sma * Math.Pow(b.gravParameter / b.referenceBody.gravParameter, 0.4);
                }
                if (n.GetValue("biomes") is string biomes)
                    b.BiomeMap = new CBAttributeMapSO { Attributes = biomes.Split(',').Select(x => new CBAttributeMapSO.MapAttribute { name = x.Trim() }).ToArray() };
                b.flightGlobalsIndex = FlightGlobals.Bodies.Count;
                FlightGlobals.Bodies.Add(b);
                if (n.GetValue("home") == "true")
                {
                    Planetarium.fetch.Home = b;
                    SpaceCenter sc = new GameObject("SpaceCenter").AddComponent<SpaceCenter>();
                    UnityEngine.Object.DontDestroyOnLoad(sc);
                    sc.cb = b;
                    n.TryGetValue("launchSiteLatitude", ref sc.Latitude);
                    n.TryGetValue("launchSiteLongitude", ref sc.Longitude);
                    UnityEngine.Object.DontDestroyOnLoad(new GameObject("KSC ground station").AddComponent<CommNet.CommNetHome>());
                }
            }
            // The world's origin is the home body's centre, as the game keeps it near the active vessel.
            Vector3d home = Planetarium.fetch.Home.position;
            foreach (CelestialBody b in FlightGlobals.Bodies)
                b.position -= home;
        }

        public void RunFrames(int count)
        {
            for (int i = 0; i < count && !Application.QuitRequested; i++)
            {
                PlayerLoop.RunFrame();
                // A scene the plug-in asked for (HighLogic.LoadScene) loads after the frame.
                if (HighLogic.PendingScene is GameScenes next)
                {
                    HighLogic.PendingScene = null;
                    EnterScene(next, EditorDriver.editorFacility);
                }
            }
        }

        public void PressKey(KeyCode key) => Input.PressKey(key);

        /// <summary>Writes the current game, with each live scenario module's state, to the save file.</summary>
        public void Save() => GamePersistence.SaveGame("persistent", HighLogic.SaveFolder, SaveMode.OVERWRITE);

        public void Quit()
        {
            Save();
            PlayerLoop.Reset();
        }

        private void StartAddons(KSPAddon.Startup startup)
        {
            foreach (Assembly a in assemblies)
                foreach (Type t in a.GetTypes())
                {
                    var addon = t.GetCustomAttribute<KSPAddon>();
                    if (addon == null || addon.startup != startup || !typeof(MonoBehaviour).IsAssignableFrom(t))
                        continue;
                    if (addon.once && !onceStarted.Add(t))
                        continue;
                    new GameObject(t.Name).AddComponent(t);
                }
        }

        private IEnumerable<(Type type, KSPScenario attr)> ScenarioTypes() =>
            assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(ScenarioModule).IsAssignableFrom(t) && t.GetCustomAttribute<KSPScenario>() != null)
                .Select(t => (t, t.GetCustomAttribute<KSPScenario>()));

        /// <summary>The game started from the main menu, else a career game from the save file, or a new one (Normal difficulty) when there is none.</summary>
        private Game LoadGame(Game started)
        {
            Game game = started ?? GamePersistence.LoadGame("persistent", HighLogic.SaveFolder, true, false);
            bool saved = started == null && game != null;
            game ??= new Game { Mode = Game.Modes.CAREER, Parameters = GameParameters.GetDefaultParameters(Game.Modes.CAREER, GameParameters.Preset.Normal) };
            ScenarioCreationOptions wanted = game.Mode switch
            {
                Game.Modes.CAREER => saved ? ScenarioCreationOptions.AddToExistingCareerGames : ScenarioCreationOptions.AddToNewCareerGames,
                Game.Modes.SCIENCE_SANDBOX => saved ? ScenarioCreationOptions.AddToExistingScienceSandboxGames : ScenarioCreationOptions.AddToNewScienceSandboxGames,
                _ => saved ? ScenarioCreationOptions.AddToExistingSandboxGames : ScenarioCreationOptions.AddToNewSandboxGames,
            };
            foreach ((Type type, KSPScenario attr) in ScenarioTypes())
                if ((attr.createOptions & wanted) != 0 && !game.scenarios.Any(s => s.GetValue("name") == type.Name))
                {
                    var node = new ConfigNode("SCENARIO");
                    node.AddValue("name", type.Name);
                    game.scenarios.Add(node);
                }
            Console.WriteLine((saved ? "Loaded " : "New ") + game.Mode + " game (saves/" + HighLogic.SaveFolder + ")");
            return game;
        }
    }
}
