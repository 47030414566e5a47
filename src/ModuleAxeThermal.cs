/*
 * Keeps an avionics bus warm. ModuleAxeAvionics hands it the bus's thermal coefficient (W/m² at
 * the setpoint) and any heat the bus makes itself; each physics step in flight the bus temperature
 * moves towards its equilibrium for the vessel's sunlight and surroundings
 * (ModuleAxeAvionics.VesselDeficit and StepThermal), and thermalWatts is the heater power needed
 * to hold minK. Outside flight it reads the worst case, full deficit.
 */
using UnityEngine;

namespace RPAxe
{
    public class ModuleAxeThermal : PartModule
    {
        [KSPField] public float area = 1f;          // radiating area, m²
        [KSPField] public float irFrac = 0.35f;     // share of a body's infrared the bus takes in
        [KSPField] public float setpointK = 293f;
        [KSPField] public float minK = 273f;
        [KSPField] public float specHeat = 900f;    // J/(kg·K)
        [KSPField(isPersistant = true)] public double busTempK;

        public float thermalWatts;
        private float _k;
        private float _selfHeatWatts;

        public float CurrentArea() => area;

        public void SetBusThermal(float k, float selfHeatWatts)
        {
            _k = k;
            _selfHeatWatts = selfHeatWatts;
            if (!HighLogic.LoadedSceneIsFlight)
                thermalWatts = Mathf.Max(0f, _k * area * Mathf.Pow(minK / setpointK, 4f) - _selfHeatWatts);
        }

        private void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null) return;
            float deficit = ModuleAxeAvionics.VesselDeficit(vessel, irFrac, setpointK);
            float heater = ModuleAxeAvionics.StepThermal(deficit, area, _k, part.mass * 1000.0, specHeat, setpointK, minK, Time.fixedDeltaTime, ref busTempK);
            thermalWatts = Mathf.Max(0f, heater - _selfHeatWatts);
        }
    }
}
