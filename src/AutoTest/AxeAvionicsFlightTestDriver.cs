/*
 * Each time a flight scene starts, this starts the avionics flight-test coroutine on this
 * behaviour, but only when the test was requested and has not yet run.
 */
using UnityEngine;

namespace RPAxe.AutoTest
{
    /// <summary>
    /// Flight-scene driver: starts the avionics flight test once, if the earlier
    /// phase requested it and it has not run yet.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class AxeAvionicsFlightTestDriver : MonoBehaviour
    {
        void Start()
        {
            if (AxeAvionicsFlightTest.FlightPhaseRequested && !AxeAvionicsFlightTest.Ran)
                StartCoroutine(AxeAvionicsFlightTest.Run());
        }
    }
}
