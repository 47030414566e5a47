// Stand-in for the Kerbalism plug-in: the text it shows for electric charge (solar panel status,
// part info lines, the planner and the vessel telemetry) and the helpers that format rates.
// Called members only; rates are in units per second.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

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
                if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1])) sb.Append(' ');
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

    /// <summary>A solar panel's status line: its output as an EC rate.</summary>
    public class SolarPanelFixer : PartModule
    {
        public string panelStatus;
        public string EcUIUnit = "EC/s";
        public double currentOutput;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() => panelStatus = currentOutput.ToString("F3", CultureInfo.InvariantCulture) + " " + EcUIUnit;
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
                string name = Lib.SpacesOnCaps(r.Key);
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
        public double consumed, produced;

        public SimulatedResource(string name) { resource_name = name; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Tooltip() => "produced " + Lib.HumanReadableRate(produced) + ", consumed " + Lib.HumanReadableRate(consumed);
    }

    public class ResourceSimulator
    {
        public readonly Dictionary<string, SimulatedResource> resources = new Dictionary<string, SimulatedResource>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Analyze(List<Part> parts) { }
    }
}
