/*
 * The airlaunch envelope granted by research. Each AXE_AIRLAUNCH_LEVEL config node names the tech
 * node that unlocks it and its limits; the current level is the last listed one whose tech is
 * researched, so the nodes go from the first level to the best.
 */
using System.Linq;
using UnityEngine;

namespace RPAxe.Airlaunch
{
    /// <summary>
    /// One airlaunch tech level: altitude, velocity and downrange envelope (metres, m/s), the largest
    /// craft it can carry (MaxMass in kg, MaxSize in metres) and the launch fee in funds.
    /// </summary>
    public class AxeAirlaunchTechLevel
    {
        public string TechRequired;
        public double MinAltitude, MaxAltitude;
        public double MinVelocity, MaxVelocity;
        public double MaxKscDistance;
        public double MaxMass;
        public Vector3 MaxSize;
        public double LaunchCost;

        /// <summary>True when the research of at least one level is done.</summary>
        public static bool AnyUnlocked() => GetCurrentLevel() != null;

        /// <summary>The best researched level, or null when none is.</summary>
        public static AxeAirlaunchTechLevel GetCurrentLevel() =>
            GameDatabase.Instance.GetConfigNodes("AXE_AIRLAUNCH_LEVEL")
                .Where(n => ResearchAndDevelopment.GetTechnologyState(n.GetValue("techRequired")) == RDTech.State.Available)
                .Select(Load)
                .LastOrDefault();

        static AxeAirlaunchTechLevel Load(ConfigNode node)
        {
            var lvl = new AxeAirlaunchTechLevel { TechRequired = node.GetValue("techRequired") };
            node.TryGetValue("minAltitude", ref lvl.MinAltitude);
            node.TryGetValue("maxAltitude", ref lvl.MaxAltitude);
            node.TryGetValue("minVelocity", ref lvl.MinVelocity);
            node.TryGetValue("maxVelocity", ref lvl.MaxVelocity);
            node.TryGetValue("maxKscDistance", ref lvl.MaxKscDistance);
            node.TryGetValue("maxMass", ref lvl.MaxMass);
            node.TryGetValue("maxSize", ref lvl.MaxSize);
            node.TryGetValue("launchCost", ref lvl.LaunchCost);
            return lvl;
        }

        /// <summary>True when a craft of this mass (tonnes) and size (metres) fits under the carrier.</summary>
        public bool CanLaunch(double massTons, Vector3 size, out string reason)
        {
            if (massTons * 1000.0 > MaxMass) reason = $"Too heavy: {massTons:0.#} t > {MaxMass / 1000.0:0.#} t";
            else if (size.x > MaxSize.x || size.y > MaxSize.y || size.z > MaxSize.z)
                reason = $"Too large: limit {MaxSize.x:0.#} x {MaxSize.y:0.#} x {MaxSize.z:0.#} m";
            else reason = null;
            return reason == null;
        }
    }
}
