/*
 * Contract parameter met while the active vessel's avionics leave its steering unlocked. Once met
 * it stays met, unless continuousControlRequired asks for control to the end.
 */
using ContractConfigurator.Parameters;

namespace RPAxe.Contracts
{
    public class AvionicsCheckParameter : VesselParameter
    {
        /// <summary>
        /// When false, the first met check is final. When true, the check runs on every update, so
        /// losing control can unmeet the parameter again.
        /// </summary>
        private bool continuousControlRequired;

        public AvionicsCheckParameter() : base(null) { }

        public AvionicsCheckParameter(string title, bool continuousControlRequired) : base(title)
        {
            this.continuousControlRequired = continuousControlRequired;
        }

        protected override string GetParameterTitle() =>
            continuousControlRequired ? "Keep the vessel under avionics control" : "Have the vessel under avionics control";

        protected override void OnUpdate()
        {
            base.OnUpdate();
            if (State == global::Contracts.ParameterState.Complete && !continuousControlRequired) return;
            // The active vessel is checked, whichever vessel the contract concerns.
            CheckVessel(FlightGlobals.ActiveVessel);
        }

        /// <summary>
        /// The vessel argument is ignored: only the controller's current Level counts. Axial,
        /// Locked or a missing controller all leave the condition unmet.
        /// </summary>
        protected override bool VesselMeetsCondition(Vessel vessel) =>
            AxeAvionicsController.Instance != null && AxeAvionicsController.Instance.Level == AxeControlLockerUtils.LockLevel.Unlocked;

        protected override void OnParameterSave(ConfigNode node) => node.AddValue("continuousControlRequired", continuousControlRequired);

        /// <summary>
        /// A missing key keeps the current value, which is false on a fresh instance.
        /// </summary>
        protected override void OnParameterLoad(ConfigNode node) => node.TryGetValue("continuousControlRequired", ref continuousControlRequired);
    }
}
