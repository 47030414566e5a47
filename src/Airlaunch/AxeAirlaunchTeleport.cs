/*
 * Computes a new body-centred position and velocity for an airlaunch and applies them to the
 * vessel through a cloned orbit. The target point comes from turning the site vector along a great
 * circle by distance/Radius radians toward the bearing and then setting its height. The velocity
 * is surface co-rotation plus the speed along the heading plus an outward term.
 */
using UnityEngine;

namespace RPAxe.Airlaunch
{
    /// <summary>
    /// Repositions a vessel at the given airlaunch point: over the launch site at the ground-track
    /// distance/bearing and the requested altitude, moving along the given heading at the given speed.
    /// </summary>
    internal static class AxeAirlaunchTeleport
    {
        public static void DoAirlaunch(
            Vessel vessel, Vector3d sitePos,
            double altitude, double velocity, double headingDeg, double distance, double bearingDeg)
        {
            CelestialBody mainBody = vessel.mainBody;
            Vector3d sitePosNormalised = sitePos.normalized;
            // sitePos is the origin-relative position (mainBody.position subtracted by the caller)
            Vector3d upSurfaceSite = Vector3d.Cross(mainBody.angularVelocity, sitePos).normalized;
            Vector3d rightSurfaceSite = Vector3d.Cross(upSurfaceSite, sitePosNormalised);

            double surfaceAltitude = sitePos.magnitude - mainBody.Radius;
            // A central angle in radians; for example, 60000 m on a 600000 m radius gives 0.1 rad.
            double angle = distance / mainBody.Radius;
            double bearingRad = bearingDeg * Mathf.Deg2Rad;

            Vector3d radialVector = rightSurfaceSite * System.Math.Cos(bearingRad) + upSurfaceSite * System.Math.Sin(bearingRad);
            Vector3d newPlace = sitePos * System.Math.Cos(angle) + mainBody.Radius * radialVector * System.Math.Sin(angle);
            // Raises the point from the site's own height to the requested one; for example, a
            // site 70 m above Radius and an altitude of 10000 m add 9930 m radially.
            newPlace += newPlace.normalized * (altitude - surfaceAltitude);

            Vector3d newNormPlace = newPlace.normalized;
            Vector3d upSurface = Vector3d.Cross(mainBody.angularVelocity, newPlace).normalized;
            Vector3d rightSurface = Vector3d.Cross(upSurface, newNormPlace);

            Vector3d newVel = Vector3d.Cross(mainBody.angularVelocity, newPlace); // co-rotation with the surface
            double headingRad = headingDeg * Mathf.Deg2Rad;
            // Heading uses the same basis as the bearing: 0 lies along rightSurface and 90 along
            // upSurface.
            newVel += (System.Math.Sin(headingRad) * upSurface + System.Math.Cos(headingRad) * rightSurface) * velocity;
            // Adds an outward velocity term equal to μ/(2r²).
            newVel += newNormPlace * (mainBody.gravParameter / (newPlace.sqrMagnitude * 2));

            Vector3d newPlaceXZY = newPlace.xzy;

            Quaternion newRotation = Quaternion.LookRotation((Vector3)(-newPlace.normalized));
            // Points the vessel down toward the body's centre, then rolls it by the heading about
            // Vector3.back.
            newRotation *= Quaternion.AngleAxis((float)headingDeg, Vector3.back);

            // Work on a clone of the orbit, then assign it to the vessel.
            Orbit orbit = AxeVesselTeleport.Clone(vessel.orbitDriver.orbit);
            orbit.UpdateFromStateVectors(newPlaceXZY, newVel.xzy, mainBody, Planetarium.GetUniversalTime());
            AxeVesselTeleport.SetOrbit(vessel, orbit);
            vessel.SetRotation(newRotation);
            AxeVesselTeleport.ResetGroundContact(vessel);
        }

    }
}
