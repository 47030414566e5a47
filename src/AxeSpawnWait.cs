/*
 * Polls once per physics step for an active vessel that is no longer spawning and has at least one
 * part, and stores it in Vessel. The timeout is measured by adding fixedDeltaTime after each step.
 * If it runs out first, the coroutine ends without setting Vessel, so callers must check it.
 */
using System.Collections;
using UnityEngine;

namespace RPAxe
{
    // Coroutine helper: waits until the active vessel has finished spawning and has parts, or
    // until the timeout runs out.
    internal class AxeSpawnWait
    {
        public Vessel Vessel;

        public IEnumerator Run(float timeout = 60f)
        {
            float waited = 0f;
            while (waited < timeout)
            {
                yield return new WaitForFixedUpdate();
                var active = FlightGlobals.ActiveVessel;
                if (active != null && !active.vesselSpawning && active.parts != null && active.parts.Count > 0)
                {
                    Vessel = active;
                    yield break;
                }
                waited += Time.fixedDeltaTime;
            }
        }
    }
}
