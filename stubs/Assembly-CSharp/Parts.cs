// Stand-in for the game's parts, part modules, vessels and bodies: called members only. A part's
// mass and resources are plain values; modules are found by type. Parts are built from their PART
// config: each MODULE node makes the module class of its name, sets its [KSPField]s and calls OnLoad.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class KSPField : Attribute
{
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool isPersistant;
    public string guiUnits;
    public string guiFormat;
    public string groupName;
    public string groupDisplayName;
    public bool groupStartCollapsed;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool active = true;
    public string groupName;
    public string groupDisplayName;
    public bool guiActiveUnfocused;
    public float unfocusedRange;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;
    public KSPActionGroup actionGroup;
    public KSPAction() { }
    public KSPAction(string guiName) { this.guiName = guiName; }
}

public enum KSPActionType { Toggle, Activate, Deactivate }

public class KSPActionParam
{
    public KSPActionType type;
    /// <summary>
    /// The group argument is dropped here and only the type is kept, unlike the game's
    /// KSPActionParam, which also stores the action group it was fired from.
    /// </summary>
    public KSPActionParam(KSPActionGroup group, KSPActionType type) { this.type = type; }
}

[Flags]
public enum KSPActionGroup { None = 0, Stage = 1, Gear = 2, Light = 4, RCS = 8, SAS = 16, Brakes = 32, Abort = 64, Custom01 = 128 }

public abstract class UI_Control : Attribute
{
    public UI_Scene scene;
    public UI_Scene affectSymCounterparts;
    public Callback<BaseField, object> onFieldChanged;
}

[Flags]
public enum UI_Scene { None = 0, Flight = 1, Editor = 2, All = 3 }

[AttributeUsage(AttributeTargets.Field)]
public class UI_ChooseOption : UI_Control
{
    public string[] options;
    public string[] display;
}

[AttributeUsage(AttributeTargets.Field)]
public class UI_Toggle : UI_Control
{
    public string enabledText;
    public string disabledText;
}

public delegate void Callback();
public delegate void Callback<T>(T arg1);
public delegate void Callback<T, U>(T arg1, U arg2);

public class BasePAWGroup
{
    public string name;
    public string displayName;
}

public class BaseField
{
    public BasePAWGroup group = new BasePAWGroup();
    public string name;
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public UI_Control uiControlEditor;
    public UI_Control uiControlFlight;
    internal System.Reflection.FieldInfo field;
    internal bool isPersistant;
    public object GetValue(object host) => field.GetValue(host);
    public void SetValue(object value, object host) => field.SetValue(host, Convert.ChangeType(value, field.FieldType, System.Globalization.CultureInfo.InvariantCulture));
}

public class BaseFieldList : List<BaseField>
{
    public BaseField this[string name] => this.FirstOrDefault(f => f.name == name);
}

public class BaseEvent
{
    public string name;
    public string guiName;
    public bool guiActive;
    public bool guiActiveEditor;
    public bool active;
    internal Action<BaseEventDetails> invoke;
    public void Invoke() => invoke(new BaseEventDetails(BaseEventDetails.Sender.USER));
}

public class BaseEventList : List<BaseEvent>
{
    public BaseEvent this[string name] => this.FirstOrDefault(e => e.name == name);
}

public class BaseEventDetails
{
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public BaseEventDetails(BaseEventDetails.Sender sender) { }
    public enum Sender { UNKNOWN, USER, AUTO, STAGING }
    public void Set<T>(string key, T value) => values[key] = value;
    public T Get<T>(string key) => (T)values[key];
}

public class BaseAction
{
    public string name;
    public string guiName;
    public bool active = true;
    public KSPActionGroup actionGroup;
    internal Action<KSPActionParam> invoke;
    public void Invoke(KSPActionParam param) => invoke?.Invoke(param);
}

public class BaseActionList : List<BaseAction>
{
    /// <summary>The action of that name, made on first use.</summary>
    public BaseAction this[string name]
    {
        // An unknown name adds a new action with no invoke, whose Invoke then does nothing, unlike
        // the game's list, which gives null for a name it does not hold.
        get
        {
            BaseAction a = this.FirstOrDefault(x => x.name == name);
            if (a == null) Add(a = new BaseAction { name = name });
            return a;
        }
    }
}

public class PartModule : MonoBehaviour
{
    public enum StartState { None = 0, Editor = 1, PreLaunch = 2, Landed = 4, Docked = 8, Flying = 16, Splashed = 32, SubOrbital = 64, Orbital = 128 }

    public Part part;
    public string moduleName;
    public BaseFieldList Fields = new BaseFieldList();
    public BaseEventList Events = new BaseEventList();
    public BaseActionList Actions = new BaseActionList();
    public bool isEnabled = true;
    public Vessel vessel => part?.vessel;

    /// <summary>Fills Fields, Events and Actions from the class's [KSPField], [KSPEvent] and [KSPAction] members.</summary>
    private void Awake()
    {
        const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
        foreach (System.Reflection.FieldInfo f in GetType().GetFields(flags))
            if (f.GetCustomAttributes(typeof(KSPField), true).FirstOrDefault() is KSPField a)
            {
                var control = f.GetCustomAttributes(typeof(UI_Control), true).FirstOrDefault() as UI_Control;
                Fields.Add(new BaseField
                {
                    name = f.Name, guiName = a.guiName ?? f.Name, guiActive = a.guiActive, guiActiveEditor = a.guiActiveEditor, field = f,
                    isPersistant = a.isPersistant, uiControlEditor = control, uiControlFlight = control,
                    group = new BasePAWGroup { name = a.groupName, displayName = a.groupDisplayName },
                });
            }
        foreach (System.Reflection.MethodInfo m in GetType().GetMethods(flags))
        {
            if (m.GetCustomAttributes(typeof(KSPEvent), true).FirstOrDefault() is KSPEvent e)
                Events.Add(new BaseEvent
                {
                    name = m.Name, guiName = e.guiName ?? m.Name, guiActive = e.guiActive, guiActiveEditor = e.guiActiveEditor, active = e.active,
                    invoke = d => m.Invoke(this, m.GetParameters().Length == 1 ? new object[] { d } : null),
                });
            if (m.GetCustomAttributes(typeof(KSPAction), true).FirstOrDefault() is KSPAction act)
            {
                BaseAction action = Actions[m.Name];
                action.guiName = act.guiName ?? m.Name;
                action.actionGroup = act.actionGroup;
                action.invoke = p => m.Invoke(this, new object[] { p });
            }
        }
        OnAwake();
    }

    /// <summary>A MODULE node: its values set the [KSPField]s of the same name, then OnLoad reads the node.</summary>
    internal void Load(ConfigNode node)
    {
        foreach (BaseField f in Fields)
        {
            string v = node.GetValue(f.name);
            if (v == null) continue;
            Type t = f.field.FieldType;
            try
            {
                f.field.SetValue(this, t.IsEnum ? Enum.Parse(t, v, true) : t == typeof(bool) ? bool.Parse(v)
                    : Convert.ChangeType(v, t, System.Globalization.CultureInfo.InvariantCulture));
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
            {
                Debug.LogWarning("Module " + moduleName + ": bad value '" + v + "' for " + f.name);
            }
        }
        OnLoad(node);
    }

    /// <summary>The module's MODULE node: its name, persistent [KSPField]s, then OnSave.</summary>
    internal ConfigNode Save()
    {
        var node = new ConfigNode("MODULE");
        node.AddValue("name", moduleName);
        foreach (BaseField f in Fields)
            if (f.isPersistant)
                node.AddValue(f.name, Convert.ToString(f.GetValue(this), System.Globalization.CultureInfo.InvariantCulture));
        OnSave(node);
        return node;
    }

    public virtual void OnAwake() { }
    public virtual void OnStart(StartState state) { }
    public virtual void OnStartFinished(StartState state) { }
    public virtual void OnLoad(ConfigNode node) { }
    public virtual void OnSave(ConfigNode node) { }
    public virtual string GetInfo() => "";
    public virtual string GetModuleDisplayName() => moduleName;
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
}

public interface IPartMassModifier
{
    float GetModuleMass(float defaultMass, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleMassChangeWhen();
}

public interface IPartCostModifier
{
    float GetModuleCost(float defaultCost, ModifierStagingSituation sit);
    ModifierChangeWhen GetModuleCostChangeWhen();
}

public enum ModifierStagingSituation { DEFAULT, CURRENT, UNSTAGED, STAGED }
public enum ModifierChangeWhen { CONSTANTLY, STAGED, FIXED }

public class PartModuleList : List<PartModule>
{
    public PartModule this[string className] => this.FirstOrDefault(m => m.moduleName == className || m.GetType().Name == className);
    public bool Contains(string className) => this[className] != null;
    public T GetModule<T>() where T : class => this.OfType<T>().FirstOrDefault();
}

public class PartResource
{
    public string resourceName;
    public double amount;
    public double maxAmount;
    public PartResourceDefinition info;
    public Part part;
}

public class PartResourceDefinition
{
    public int id;
    public string name;
    public float density;
    public float unitCost;
    public string displayName;
}

public class PartResourceLibrary
{
    public static readonly int ElectricityHashcode = "ElectricCharge".GetHashCode();
    public static PartResourceLibrary Instance = new PartResourceLibrary();
    private readonly Dictionary<string, PartResourceDefinition> definitions = new Dictionary<string, PartResourceDefinition>();

    /// <summary>The RESOURCE_DEFINITION configs: name, displayName, density (t per unit) and unitCost.</summary>
    public void Load()
    {
        definitions.Clear();
        foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("RESOURCE_DEFINITION"))
        {
            var d = new PartResourceDefinition { name = n.GetValue("name"), displayName = n.GetValue("displayName") ?? n.GetValue("name") };
            d.id = d.name.GetHashCode();
            n.TryGetValue("density", ref d.density);
            n.TryGetValue("unitCost", ref d.unitCost);
            definitions[d.name] = d;
        }
    }

    public PartResourceDefinition GetDefinition(string name) => definitions.TryGetValue(name, out PartResourceDefinition d) ? d : null;
}

public class PartResourceList : List<PartResource>
{
    public PartResource this[string name] => this.FirstOrDefault(r => r.resourceName == name);
    public bool Contains(string name) => this[name] != null;
}

public class Part : MonoBehaviour
{
    public float mass;
    public string partName;
    public AvailablePart partInfo;
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public List<Part> symmetryCounterparts = new List<Part>();
    public PartModuleList Modules = new PartModuleList();
    public PartResourceList Resources = new PartResourceList();
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public uint persistentId;
    public uint flightID;
    public UIPartActionWindow PartActionWindow;
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();

    public float GetResourceMass() => (float)Resources.Sum(r => r.amount * (r.info?.density ?? 0f));

    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();
    public List<T> FindModulesImplementing<T>() where T : class => Modules.OfType<T>().ToList();

    public float GetModuleCosts(float defaultCost, ModifierStagingSituation sit = ModifierStagingSituation.CURRENT) =>
        Modules.OfType<IPartCostModifier>().Sum(m => m.GetModuleCost(defaultCost, sit));

    public float GetModuleMass(float defaultMass, ModifierStagingSituation sit = ModifierStagingSituation.CURRENT) =>
        Modules.OfType<IPartMassModifier>().Sum(m => m.GetModuleMass(defaultMass, sit));

    public float prefabMass;

    /// <summary>The part's dry mass: its config mass and what its IPartMassModifier modules add.</summary>
    public void UpdateMass() => mass = prefabMass + GetModuleMass(prefabMass);

    /// <summary>In the editor the part's mass follows its modules each frame, after their updates.</summary>
    private void LateUpdate()
    {
        if (HighLogic.LoadedSceneIsEditor)
            UpdateMass();
    }

    /// <summary>The game starts a part's modules in the scene it is placed in: OnStart for each, then OnStartFinished.</summary>
    private void Start()
    {
        PartModule.StartState state = HighLogic.LoadedSceneIsEditor ? PartModule.StartState.Editor
            : vessel == null ? PartModule.StartState.None
            : vessel.situation == Vessel.Situations.PRELAUNCH ? PartModule.StartState.PreLaunch
            : vessel.situation == Vessel.Situations.ORBITING ? PartModule.StartState.Orbital
            : vessel.LandedOrSplashed ? PartModule.StartState.Landed : PartModule.StartState.Flying;
        foreach (PartModule m in Modules.ToList()) m.OnStart(state);
        foreach (PartModule m in Modules.ToList()) m.OnStartFinished(state);
        UpdateMass();
    }

    private static uint lastId = 4294000000;

    /// <summary>Builds a part from its config (an inactive prefab kept across scenes when prefab is set), then applies the craft's saved MODULE nodes in order and seats its saved crew.</summary>
    public static Part Create(AvailablePart info, bool prefab, ConfigNode saved = null)
    {
        var go = new GameObject(info.name);
        if (prefab)
        {
            go.SetActive(false);
            DontDestroyOnLoad(go);
        }
        Part p = go.AddComponent<Part>();
        p.partInfo = info;
        p.partName = info.name;
        p.persistentId = p.flightID = ++lastId;
        info.partConfig.TryGetValue("mass", ref p.prefabMass);
        p.mass = p.prefabMass;
        foreach (ConfigNode r in info.partConfig.GetNodes("RESOURCE"))
        {
            var res = new PartResource { resourceName = r.GetValue("name"), part = p };
            res.info = PartResourceLibrary.Instance.GetDefinition(res.resourceName);
            r.TryGetValue("amount", ref res.amount);
            r.TryGetValue("maxAmount", ref res.maxAmount);
            p.Resources.Add(res);
        }
        ConfigNode[] savedModules = saved?.GetNodes("MODULE") ?? new ConfigNode[0];
        foreach (ConfigNode m in info.partConfig.GetNodes("MODULE"))
        {
            PartModule module = p.AddModule(m.GetValue("name"));
            module?.Load(m);
            if (module != null && p.Modules.Count <= savedModules.Length)
                module.Load(savedModules[p.Modules.Count - 1]);
        }
        foreach (string name in saved?.GetValues("crew") ?? new string[0])
            p.protoModuleCrew.Add(new ProtoCrewMember { name = name });
        foreach (ConfigNode r in saved?.GetNodes("RESOURCE") ?? new ConfigNode[0])
        {
            PartResource res = p.Resources[r.GetValue("name")];
            if (res == null)
                continue;
            r.TryGetValue("maxAmount", ref res.maxAmount);
            r.TryGetValue("amount", ref res.amount);
        }
        return p;
    }
    /// <summary>Calls the method of that name, taking the event details, on each module.</summary>
    public void SendEvent(string eventName, BaseEventDetails data, int depth = 0)
    {
        foreach (PartModule m in Modules.ToList())
            m.GetType().GetMethod(eventName, new[] { typeof(BaseEventDetails) })?.Invoke(m, new object[] { data });
    }

    public void RemoveModule(PartModule module)
    {
        Modules.Remove(module);
        Destroy(module);
    }

    /// <summary>Adds the module class of that name (from any loaded assembly); null, with an error, when there is none.</summary>
    public PartModule AddModule(string moduleName)
    {
        Type type = AssemblyLoader.GetClassByName(typeof(PartModule), moduleName);
        if (type == null)
        {
            Debug.LogError("Part " + partName + ": no module class " + moduleName);
            return null;
        }
        var module = (PartModule)gameObject.AddComponent(type);
        module.part = this;
        module.moduleName = moduleName;
        Modules.Add(module);
        return module;
    }
}

public class ProtoCrewMember
{
    public string name;
}

public class AvailablePart
{
    public bool costsFunds = true;
    public string name;
    public string title;
    public string TechRequired;
    public bool TechHidden;
    public int entryCost;
    public float cost;
    public string identicalParts = "";
    public ConfigNode partConfig;
    public Part partPrefab;
    public string category;
    public PartCategories category2;
    public string moduleInfo;
}

public enum PartCategories { none = -1, Propulsion, Control, Structural, Aero, Utility, Science, Pods, FuelTank, Engine, Communication, Electrical, Ground, Thermal, Payload, Coupling, Cargo, Robotics }

public class ProtoPartSnapshot
{
    public string partName;
    public AvailablePart partInfo;
    public List<ProtoPartModuleSnapshot> modules = new List<ProtoPartModuleSnapshot>();
}

public class ProtoPartModuleSnapshot
{
    public string moduleName;
    public ConfigNode moduleValues = new ConfigNode("MODULE");
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
    public List<Part> Parts => parts;
    public string shipName = "Untitled Space Craft";

    /// <summary>Dry cost (a part's cost holds its full tanks, so their worth comes off) and the worth of the resources aboard.</summary>
    public float GetShipCosts(out float dryCost, out float fuelCost)
    {
        dryCost = (float)parts.Sum(p => p.partInfo.cost + p.GetModuleCosts(p.partInfo.cost) - p.Resources.Sum(r => r.maxAmount * (r.info?.unitCost ?? 0f)));
        fuelCost = (float)parts.Sum(p => p.Resources.Sum(r => r.amount * (r.info?.unitCost ?? 0f)));
        return dryCost + fuelCost;
    }

    public float GetTotalMass() => parts.Sum(p => p.mass + p.GetResourceMass());

    /// <summary>The craft file: ship name and one PART node per part, with its crew.</summary>
    public ConfigNode SaveShip()
    {
        var node = new ConfigNode("ShipConstruct");
        node.AddValue("ship", shipName);
        foreach (Part p in parts)
        {
            ConfigNode pn = node.AddNode("PART");
            pn.AddValue("part", p.partInfo?.name + "_" + p.persistentId);
            foreach (ProtoCrewMember c in p.protoModuleCrew)
                pn.AddValue("crew", c.name);
            foreach (PartModule m in p.Modules)
                pn.AddNode(m.Save());
            foreach (PartResource r in p.Resources)
            {
                ConfigNode rn = pn.AddNode("RESOURCE");
                rn.AddValue("name", r.resourceName);
                rn.AddValue("amount", r.amount.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                rn.AddValue("maxAmount", r.maxAmount.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        return node;
    }
}

public static class ShipConstruction
{
    /// <summary>The parts' boxes (`size = X, Y, Z` of a stand-in part's config, in metres; 1 m each way when not given)
    /// stacked one above the other: the widest X and Z and the summed height.</summary>
    public static Vector3 CalculateCraftSize(ShipConstruct ship) => Size(ship.parts);

    /// <summary>
    /// Unlike the game, which measures a craft from its parts' model bounds, this uses only each
    /// part's config size and ignores where the parts sit.
    /// </summary>
    internal static Vector3 Size(IEnumerable<Part> parts)
    {
        Vector3 craft = Vector3.zero;
        foreach (Part p in parts)
        {
            Vector3 size = new Vector3(1f, 1f, 1f);
            p.partInfo.partConfig?.TryGetValue("size", ref size);
            craft = new Vector3(Mathf.Max(craft.x, size.x), craft.y + size.y, Mathf.Max(craft.z, size.z));
        }
        return craft;
    }

    /// <summary>Builds the craft file's parts from their configs ("part = name_id" per PART node, with its saved MODULE nodes); null when the file cannot be read.</summary>
    public static ShipConstruct LoadShip(string filePath) => LoadShip(ConfigNode.Load(filePath));

    public static ShipConstruct LoadShip(ConfigNode craft)
    {
        if (craft == null) return null;
        var ship = new ShipConstruct { shipName = craft.GetValue("ship") ?? "" };
        foreach (ConfigNode pn in craft.GetNodes("PART"))
        {
            string id = pn.GetValue("part") ?? "";
            int cut = id.LastIndexOf('_');
            AvailablePart info = PartLoader.getPartInfoByName(cut > 0 ? id.Substring(0, cut) : id);
            if (info?.partPrefab == null) continue;
            ship.parts.Add(Part.Create(info, false, pn));
        }
        return ship;
    }
}

/// <summary>Science collected aboard, filed under "experimentID@situation".</summary>
public class ScienceData
{
    public string subjectID;
    public ScienceData(string subjectID) { this.subjectID = subjectID; }
}

public interface IScienceDataContainer
{
    ScienceData[] GetData();
}

/// <summary>A part's science experiment and the data it holds.</summary>
public class ModuleScienceExperiment : PartModule, IScienceDataContainer
{
    [KSPField] public string experimentID;
    public List<ScienceData> data = new List<ScienceData>();
    public ScienceData[] GetData() => data.ToArray();

    /// <summary>Runs the experiment: its data is filed as "experiment@body situation".</summary>
    [KSPEvent(guiActive = true, guiName = "Run experiment")]
    public void DeployExperiment() => data.Add(new ScienceData(experimentID + "@" + vessel.mainBody.bodyName + vessel.situation));

    /// <summary>The data it holds is saved with its vessel, a ScienceData node each, and loaded back.</summary>
    public override void OnLoad(ConfigNode node) => data = node.GetNodes("ScienceData").Select(n => new ScienceData(n.GetValue("subjectID"))).ToList();
    public override void OnSave(ConfigNode node) => data.ForEach(d => node.AddNode("ScienceData").AddValue("subjectID", d.subjectID));
}
