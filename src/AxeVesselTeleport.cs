/*
 * Moves a vessel in flight: onto an orbit given by its elements (periapsis and apoapsis as
 * altitudes in metres, angles in degrees), or onto a prepared orbit. A moved vessel is no longer
 * on the ground.
 */
namespace RPAxe
{
    internal static class AxeVesselTeleport
    {
        /// <summary>Puts the vessel on an orbit round the body, at periapsis now.</summary>
        internal static void PutInOrbit(Vessel v, CelestialBody body, double periapsis, double apoapsis, double inclination, double lan, double argPe)
        {
            double rp = body.Radius + periapsis, ra = body.Radius + apoapsis;
            // For example, 200 km by 200 km round a 600 km body gives a circle of radius 800 km.
            double sma = (rp + ra) / 2, ecc = (ra - rp) / (ra + rp);
            // Off the ground first, so the situation the orbit gives (ORBITING above the air) stands.
            ResetGroundContact(v);
            FlightGlobals.fetch.SetShipOrbit(FlightGlobals.Bodies.IndexOf(body), ecc, sma, inclination, lan, 0, argPe, Planetarium.GetUniversalTime());
        }

        /// <summary>A copy of the orbit that can be changed without moving anything.</summary>
        internal static Orbit Clone(Orbit o) => new Orbit { referenceBody = o.referenceBody, pos = o.pos, vel = o.vel, UT = o.UT };

        /// <summary>Gives the vessel the orbit and moves it to the orbit's position.</summary>
        internal static void SetOrbit(Vessel v, Orbit orbit)
        {
            v.orbitDriver.orbit = orbit;
            v.SetPosition(orbit.referenceBody.position + orbit.pos.xzy);
        }

        internal static void ResetGroundContact(Vessel v)
        {
            v.Landed = false;
            v.Splashed = false;
            v.situation = Vessel.Situations.FLYING;
        }
    }
}
