/*
 * Contract parameters about science aboard the active vessel. RP1HasExperiment: a part carries the
 * experiment. RP1HasSamples: the vessel holds data of that experiment, filed as
 * "experiment@situation" by the part or container that keeps it.
 */
using System.Linq;
using ContractConfigurator.Parameters;

namespace RPAxe.Contracts
{
    public class RP1HasExperiment : VesselParameter
    {
        protected string experiment;

        public RP1HasExperiment() : base(null) { }

        public RP1HasExperiment(string experiment, string title) : base(title)
        {
            this.experiment = experiment;
        }

        protected override string GetParameterTitle() => title ?? "Carry the " + experiment + " experiment";

        protected override void OnUpdate()
        {
            base.OnUpdate();
            CheckVessel(FlightGlobals.ActiveVessel);
        }

        protected override bool VesselMeetsCondition(Vessel vessel) =>
            vessel.parts.Any(p => p.FindModulesImplementing<ModuleScienceExperiment>().Any(m => m.experimentID == experiment));

        protected override void OnParameterSave(ConfigNode node) => node.AddValue("experiment", experiment);

        protected override void OnParameterLoad(ConfigNode node) => experiment = node.GetValue("experiment");
    }

    public class RP1HasSamples : RP1HasExperiment
    {
        public RP1HasSamples() { }

        public RP1HasSamples(string experiment, string title) : base(experiment, title) { }

        protected override string GetParameterTitle() => title ?? "Hold data of the " + experiment + " experiment";

        protected override bool VesselMeetsCondition(Vessel vessel) =>
            vessel.parts.Any(p => p.FindModulesImplementing<IScienceDataContainer>()
                .Any(c => c.GetData().Any(d => d.subjectID != null && d.subjectID.StartsWith(experiment + "@"))));
    }
}
