/*
 * Two contract parameters that need no real work from the player. AxeAlwaysComplete is a vessel
 * parameter whose condition always holds; it checks the active vessel on each update and titles
 * itself "(no-op)" when given no title. AxeInstantComplete marks itself complete on the first
 * update after its contract becomes active. It saves and loads its own title and falls back to a
 * fixed text when the title is empty.
 */
namespace RPAxe.Contracts
{
    using System;

    using global::Contracts;
    using ContractConfigurator;
    using ContractConfigurator.Parameters;

    public class AxeAlwaysComplete : VesselParameter
    {
        public AxeAlwaysComplete() : base(null)
        {
        }

        public AxeAlwaysComplete(string title) : base(title)
        {
            this.title = string.IsNullOrEmpty(title) ? "(no-op)" : title;
        }

        protected override string GetParameterTitle()
        {
            return string.IsNullOrEmpty(title) ? "(no-op)" : title;
        }

        protected override bool VesselMeetsCondition(Vessel vessel)
        {
            return true;
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            // Only the active vessel is checked, and nothing happens without one.
            if (FlightGlobals.ActiveVessel != null)
                this.CheckVessel(FlightGlobals.ActiveVessel);
        }

        protected override void OnParameterSave(ConfigNode node)
        {
            base.OnParameterSave(node);
        }

        protected override void OnParameterLoad(ConfigNode node)
        {
            base.OnParameterLoad(node);
        }
    }

    public class AxeInstantComplete : ContractParameter
    {
        private string _title;

        public AxeInstantComplete() : base()
        {
        }

        public AxeInstantComplete(string title) : base()
        {
            this._title = title;
        }

        protected override string GetTitle()
        {
            if (!String.IsNullOrEmpty(_title))
                return _title;

            return "Authorise the program";
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            // Completion waits for the root contract to be Active, so an offered contract stays
            // incomplete; once the parameter is Complete the check is skipped.
            if (this.State != ParameterState.Complete && this.Root != null
                && this.Root.ContractState == Contract.State.Active)
            {
                this.SetComplete();
                return;
            }
        }

        protected override void OnSave(ConfigNode node)
        {
            // A null title is saved as an empty string, which GetTitle later treats as having no
            // title.
            node.AddValue("title", _title ?? "");
        }

        protected override void OnLoad(ConfigNode node)
        {
            // A missing value leaves the title null, and GetTitle then returns its fixed default
            // text.
            _title = node.GetValue("title");
        }
    }
}
