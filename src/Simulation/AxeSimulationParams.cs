/*
 * Holds the settings for one simulation run, shared between the editor that fills it and the
 * flight code that reads it. Moved records that the orbit placement is done, and Reset clears only
 * that flag.
 */
namespace RPAxe.Simulation
{
    /// <summary>Settings for one simulation run.</summary>
    public class AxeSimulationParams
    {
        public CelestialBody Body;
        public bool InOrbit;
        public double Periapsis;
        public double Apoapsis;
        public double Inclination;
        public double Lan;
        public double ArgPe;
        public double WarpDays;
        public int DelaySeconds;
        public bool Moved;
        public EditorFacility Facility = EditorFacility.VAB;

        public void Reset()
        {
            Moved = false;
        }
    }
}
