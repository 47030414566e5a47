/*
 * Contract parameters about science aboard the active vessel. RP1HasExperiment: a part carries the
 * experiment. RP1HasSamples: the vessel holds data of that experiment, filed as
 * "experiment@situation" by the part or container that keeps it, looked at every updateFrequency
 * seconds.
 */
using System.Linq;
using ContractConfigurator.Parameters;

namespace RPAxe.Contracts
{
    /// <summary>
    /// The parameter re-checks the active vessel on every update, whichever vessel that is. The
    /// test is whether any part has a ModuleScienceExperiment whose experimentID equals experiment
    /// exactly.
    /// </summary>
    public class RP1HasExperiment : VesselParameter
    {
        protected string experiment;

        /// <summary>
        /// This constructor is used for loading. experiment stays null until OnParameterLoad reads
        /// it back.
        /// </summary>
        public RP1HasExperiment() : base(null) { }

        public RP1HasExperiment(string experiment, string title) : base(title)
        {
            this.experiment = experiment;
        }

        /// <summary>
        /// A null or empty title falls back to a text built from the experiment id.
        /// </summary>
        protected override string GetParameterTitle() => string.IsNullOrEmpty(title) ? "Carry the " + experiment + " experiment" : title;

        protected override void OnUpdate()
        {
            base.OnUpdate();
            CheckVessel(FlightGlobals.ActiveVessel);
        }

        /// <summary>
        /// A part with several matching modules still counts once, because Any stops at the first
        /// match.
        /// </summary>
        protected override bool VesselMeetsCondition(Vessel vessel) =>
            vessel.parts.Any(p => p.FindModulesImplementing<ModuleScienceExperiment>().Any(m => m.experimentID == experiment));

        protected override void OnParameterSave(ConfigNode node) => node.AddValue("experiment", experiment);

        protected override void OnParameterLoad(ConfigNode node) => experiment = node.GetValue("experiment");
    }

    public class RP1HasSamples : RP1HasExperiment
    {
        private float updateFrequency = 2.5f;
        private float lastUpdate;

        /// <summary>
        /// experiment stays null and updateFrequency keeps 2.5 until OnParameterLoad runs.
        /// </summary>
        public RP1HasSamples() { }

        public RP1HasSamples(string experiment, string title, float updateFrequency) : base(experiment, title)
        {
            this.updateFrequency = updateFrequency;
        }

        protected override string GetParameterTitle() => string.IsNullOrEmpty(title) ? "Hold data of the " + experiment + " experiment" : title;

        /// <summary>The vessel's data is looked at every updateFrequency seconds.</summary>
        protected override void OnUpdate()
        {
            // With updateFrequency 2.5 and lastUpdate 10, the next check comes once fixedTime
            // reaches 12.5. Because lastUpdate starts at 0, the first check waits until fixedTime
            // is 2.5.
            if (UnityEngine.Time.fixedTime - lastUpdate < updateFrequency) return;
            lastUpdate = UnityEngine.Time.fixedTime;
            base.OnUpdate();
        }

        protected override void OnParameterSave(ConfigNode node)
        {
            // The base writes experiment first, so both values reach the same node.
            base.OnParameterSave(node);
            node.AddValue("updateFrequency", updateFrequency);
        }

        protected override void OnParameterLoad(ConfigNode node)
        {
            base.OnParameterLoad(node);
            // The default of 2.5 is kept when the saved node has no updateFrequency.
            node.TryGetValue("updateFrequency", ref updateFrequency);
        }

        /// <summary>
        /// The "@" keeps prefixes apart: for experiment "temp", "temp@KerbinSrfLanded" matches but
        /// "tempScan@KerbinSrfLanded" does not. Only data held in parts' IScienceDataContainer
        /// modules is looked at.
        /// </summary>
        protected override bool VesselMeetsCondition(Vessel vessel) =>
            vessel.parts.Any(p => p.FindModulesImplementing<IScienceDataContainer>()
                .Any(c => c.GetData().Any(d => d.subjectID != null && d.subjectID.StartsWith(experiment + "@"))));
    }
}
