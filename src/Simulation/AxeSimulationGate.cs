/*
 * Decides which bodies may be simulated: home always, any other body only when the node in
 * GateNode is available. In sandbox games every node counts as researched. GateNodeTitle gives the
 * node's display title, or its raw id when the title is empty.
 */
using UnityEngine;

namespace RPAxe.Simulation
{
    /// <summary>
    /// Decides which worlds may be simulated: the home world always, any other world once the gating tech node
    /// is researched (or always in sandbox games).
    /// </summary>
    internal static class AxeSimulationGate
    {
        internal const string GateNode = "comp_digitalGuidanceComputer";

        public static bool CanSimulate(CelestialBody b)
        {
            if (b == null) return false;
            if (Planetarium.fetch != null && b == Planetarium.fetch.Home) return true;
            return NodeResearched(GateNode);
        }

        public static bool NodeResearched(string node)
        {
            if (HighLogic.CurrentGame != null && HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX) return true;
            return ResearchAndDevelopment.GetTechnologyState(node) == RDTech.State.Available;
        }

        public static string GateNodeTitle()
        {
            string title = ResearchAndDevelopment.GetTechnologyTitle(GateNode);
            if (!string.IsNullOrEmpty(title)) return title;
            return GateNode;
        }
    }
}
