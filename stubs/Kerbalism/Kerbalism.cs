// Stand-in for the Kerbalism plug-in: the text it shows for electric charge (solar panel status and
// part info, the editor's planner, the vessel's supplies in flight, printed as [KERBALISM]), the
// helpers that format rates, and the calls it makes to other mods' modules (PlannerUpdate in the
// planner, ResourceUpdate each physics step in flight, BackgroundUpdate for the vessel kept in the save while at the
// Space Center). Called members only; rates are in units per second.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace KERBALISM
{
    public static class Local
    {
        public static string Module_Experiment_Specifics_info9 = "EC rate";
        public static string Harvester_info7 = "EC consumption";
        public static string Laboratory_ECrate = "EC rate";
        public static string DataTransmitter_ECidle = "EC (idle)";
        public static string DataTransmitter_ECTX = "EC (transmitting)";
        public static string Planner_duration = "duration";
        public static string Planner_storage = "storage";
    }

    public static class Lib
    {
        /// <summary>"1.25/s", or per minute, hour or day when the rate is small; precision is "F" and digits.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string HumanReadableRate(double rate, string precision = "F3", string unit = "")
        {
            if (rate == 0.0) return "none";
            double a = Math.Abs(rate);
            if (a >= 0.01) return rate.ToString(precision, CultureInfo.InvariantCulture) + unit + "/s";
            if (a * 60 >= 0.01) return (rate * 60).ToString(precision, CultureInfo.InvariantCulture) + unit + "/m";
            if (a * 3600 >= 0.01) return (rate * 3600).ToString(precision, CultureInfo.InvariantCulture) + unit + "/h";
            return (rate * 86400).ToString(precision, CultureInfo.InvariantCulture) + unit + "/d";
        }

        /// <summary>"ElectricCharge" becomes "Electric Charge".</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string SpacesOnCaps(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (i > 0 && char.IsUpper(s[i]) && char.IsLower(s[i - 1])) sb.Append(' ');
                sb.Append(s[i]);
            }
            return sb.ToString();
        }
    }

    /// <summary>The lines of a part's info panel.</summary>
    public class Specifics
    {
        public readonly List<(string label, string value)> entries = new List<(string, string)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(string label, string value = "") => entries.Add((label, value));
    }

    /// <summary>A solar panel: its nominal output (EC/s) in flight, its status line in the part menu, and its info.</summary>
    public class SolarPanelFixer : PartModule
    {
        [KSPField(guiActive = true, guiName = "Solar panel")] public string panelStatus;
        [KSPField] public double nominalRate;
        public string EcUIUnit = "EC/s";
        public double currentOutput;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            currentOutput = HighLogic.LoadedSceneIsFlight ? nominalRate : 0.0;
            panelStatus = currentOutput.ToString("F3", CultureInfo.InvariantCulture) + " " + EcUIUnit;
        }

        public override string GetInfo()
        {
            var specifics = new Specifics();
            specifics.Add(PartResourceLibrary.Instance.GetDefinition("ElectricCharge").displayName, Lib.HumanReadableRate(nominalRate));
            return string.Join("\n", specifics.entries.Select(e => e.label + ": " + e.value));
        }
    }

    /// <summary>The vessel info window in flight: the electric charge it makes and draws; and the vessel's resource step.</summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class VesselInfo : MonoBehaviour
    {
        private string shown;

        /// <summary>Shown again whenever its text changes.</summary>
        private void Update()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null)
                return;
            var simulator = new Planner.ResourceSimulator();
            simulator.Analyze(v.parts);
            var panel = new Panel();
            Telemetry.Render(panel, simulator.resources.Values.ToDictionary(r => r.resource_name, r => r.produced - r.consumed));
            string text = "[KERBALISM] supplies: " + string.Join(", ", panel.rows.Select(r => r.label + " " + r.value));
            if (text != shown)
                Console.WriteLine(shown = text);
        }

        /// <summary>Each physics step the vessel's modules ask for their resource changes (rates per second) through a
        /// ResourceUpdate method, found by its name and signature; the changes are drawn from or stored in its parts.</summary>
        private void FixedUpdate()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null)
                return;
            List<PartResource> stored = v.parts.SelectMany(p => p.Resources).ToList();
            Dictionary<string, double> available = Available(stored);
            var requests = new List<KeyValuePair<string, double>>();
            foreach (PartModule m in v.parts.SelectMany(p => p.Modules).ToList())
                m.GetType().GetMethod("ResourceUpdate", new[] { available.GetType(), requests.GetType() })?.Invoke(m, new object[] { available, requests });
            Apply(requests, stored);
        }

        internal static Dictionary<string, double> Available(List<PartResource> stored)
            => stored.GroupBy(r => r.resourceName).ToDictionary(g => g.Key, g => g.Sum(r => r.amount));

        /// <summary>One physics step of the requested rates, drawn from or stored in the resources in turn.</summary>
        internal static void Apply(List<KeyValuePair<string, double>> requests, List<PartResource> stored)
        {
            foreach (KeyValuePair<string, double> request in requests)
            {
                double change = request.Value * Time.fixedDeltaTime;
                foreach (PartResource r in stored.Where(r => r.resourceName == request.Key))
                {
                    double amount = Math.Min(r.maxAmount, Math.Max(0, r.amount + change));
                    change -= amount - r.amount;
                    r.amount = amount;
                }
            }
        }
    }

    /// <summary>The vessel kept in the save while the player is at the Space Center: each physics step its saved modules'
    /// static BackgroundUpdate (found by its name) asks for resource changes, drawn from or stored in its saved parts.</summary>
    [KSPAddon(KSPAddon.Startup.SpaceCentre, false)]
    public class Background : MonoBehaviour
    {
        private void FixedUpdate()
        {
            ConfigNode vessel = HighLogic.CurrentGame?.flightState;
            if (vessel == null)
                return;
            List<ConfigNode> nodes = vessel.GetNodes("PART").SelectMany(p => p.GetNodes("RESOURCE")).ToList();
            List<PartResource> stored = nodes.Select(r => new PartResource
            {
                resourceName = r.GetValue("name"),
                amount = double.Parse(r.GetValue("amount"), CultureInfo.InvariantCulture),
                maxAmount = double.Parse(r.GetValue("maxAmount"), CultureInfo.InvariantCulture),
            }).ToList();
            Dictionary<string, double> available = VesselInfo.Available(stored);
            var requests = new List<KeyValuePair<string, double>>();
            foreach (ConfigNode partNode in vessel.GetNodes("PART"))
            {
                string id = partNode.GetValue("part");
                AvailablePart info = PartLoader.getPartInfoByName(id.Substring(0, id.LastIndexOf('_')));
                var snapshot = new ProtoPartSnapshot { partName = info.name, partInfo = info };
                ConfigNode[] saved = partNode.GetNodes("MODULE");
                for (int i = 0; i < saved.Length && i < info.partPrefab.Modules.Count; i++)
                {
                    PartModule prefab = info.partPrefab.Modules[i];
                    var module = new ProtoPartModuleSnapshot { moduleName = prefab.moduleName, moduleValues = saved[i] };
                    snapshot.modules.Add(module);
                    prefab.GetType().GetMethod("BackgroundUpdate", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?
                        .Invoke(null, new object[] { null, snapshot, module, prefab, info.partPrefab, available, requests, (double)Time.fixedDeltaTime });
                }
            }
            VesselInfo.Apply(requests, stored);
            for (int i = 0; i < nodes.Count; i++)
                nodes[i].SetValue("amount", stored[i].amount.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    /// <summary>A window's content: label and value rows.</summary>
    public class Panel
    {
        public readonly List<(string label, string value)> rows = new List<(string, string)>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddContent(string label, string value = "") => rows.Add((label, value));
    }

    /// <summary>The vessel telemetry window: one supply row per resource.</summary>
    public static class Telemetry
    {
        public static void Render(Panel p, IDictionary<string, double> rates) => Render_supplies(p, rates);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Render_supplies(Panel p, IDictionary<string, double> rates)
        {
            foreach (KeyValuePair<string, double> r in rates)
            {
                string name = Lib.SpacesOnCaps(PartResourceLibrary.Instance.GetDefinition(r.Key)?.displayName ?? r.Key);
                p.AddContent(name, Lib.HumanReadableRate(r.Value));
            }
        }
    }
}

namespace KERBALISM.Planner
{
    public class SimulatedResource
    {
        public string resource_name;
        public double consumed, produced, storage;

        public SimulatedResource(string name) { resource_name = name; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Tooltip() => "produced " + Lib.HumanReadableRate(produced) + ", consumed " + Lib.HumanReadableRate(consumed);
    }

    /// <summary>What the parts hold, draw (their command modules' inputs) and make (solar panels), by resource.</summary>
    public class ResourceSimulator
    {
        public readonly Dictionary<string, SimulatedResource> resources = new Dictionary<string, SimulatedResource>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Analyze(List<Part> parts)
        {
            resources.Clear();
            SimulatedResource ec = Resource("ElectricCharge");
            foreach (Part p in parts)
            {
                foreach (PartResource r in p.Resources)
                    Resource(r.resourceName).storage += r.amount;
                foreach (ModuleCommand c in p.Modules.OfType<ModuleCommand>())
                    foreach (ModuleResource input in c.resHandler.inputResources)
                        Resource(input.name).consumed += input.rate;
                foreach (SolarPanelFixer panel in p.Modules.OfType<SolarPanelFixer>())
                    ec.produced += panel.nominalRate;
                // Other mods' modules give their rates through a PlannerUpdate method, found by its name and signature.
                foreach (PartModule m in p.Modules)
                {
                    var rates = new List<KeyValuePair<string, double>>();
                    m.GetType().GetMethod("PlannerUpdate", new[] { rates.GetType(), typeof(CelestialBody), typeof(Dictionary<string, double>) })
                        ?.Invoke(m, new object[] { rates, FlightGlobals.GetHomeBody(), new Dictionary<string, double>() });
                    foreach (KeyValuePair<string, double> rate in rates)
                        if (rate.Value < 0) Resource(rate.Key).consumed -= rate.Value; else Resource(rate.Key).produced += rate.Value;
                }
            }
        }

        private SimulatedResource Resource(string name) =>
            resources.TryGetValue(name, out SimulatedResource r) ? r : resources[name] = new SimulatedResource(name);
    }

    /// <summary>The editor's planner, shown on each change of the craft: the electric charge block (consumption,
    /// production, duration) and its tooltip, then each other resource's storage.</summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class Planner : MonoBehaviour
    {
        private readonly ResourceSimulator simulator = new ResourceSimulator();
        private bool changed = true;

        private void Start() => GameEvents.onEditorShipModified.Add(OnShipModified);
        private void OnDestroy() => GameEvents.onEditorShipModified.Remove(OnShipModified);
        private void OnShipModified(ShipConstruct ship) => changed = true;

        private void Update()
        {
            ShipConstruct ship = EditorLogic.fetch?.ship;
            if (!changed || ship == null || ship.parts.Count == 0)
                return;
            changed = false;
            Show(ship);
        }

        private void Show(ShipConstruct ship)
        {
            simulator.Analyze(ship.parts);
            SimulatedResource ec = simulator.resources["ElectricCharge"];
            var panel = new Panel();
            panel.AddContent("consumption", Lib.HumanReadableRate(ec.consumed));
            panel.AddContent("production", Lib.HumanReadableRate(ec.produced));
            double net = ec.consumed - ec.produced;
            panel.AddContent(Local.Planner_duration, net > 0 ? (ec.storage / net).ToString("0", CultureInfo.InvariantCulture) + " s" : "perpetual");
            foreach (SimulatedResource r in simulator.resources.Values.Where(r => r != ec))
                panel.AddContent(Lib.SpacesOnCaps(r.resource_name), r.storage.ToString("0.#", CultureInfo.InvariantCulture));
            Console.WriteLine("[KERBALISM] planner: " + string.Join(", ", panel.rows.Select(r => r.label + " " + r.value)) + " (" + ec.Tooltip() + ")");
        }
    }
}
