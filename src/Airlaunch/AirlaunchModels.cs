/*
 * Models an airlaunch with two types. A body-named surface point can be captured from a vessel and
 * turned back into a position relative to that body. A set of launch parameters is checked against
 * a tech level's limits, and only the first broken limit is reported as a message.
 */
namespace RPAxe.Airlaunch
{
    /// <summary>
    /// A surface point on a body: latitude, longitude and altitude.
    /// </summary>
    public class AxeAirlaunchSite
    {
        public string BodyName;
        public double Latitude;
        public double Longitude;
        public double Altitude;

        /// <summary>Captures the vessel's main body + geocoords.</summary>
        public static AxeAirlaunchSite FromVessel(Vessel v)
        {
            // v must be non-null with a main body; the coordinates come from the vessel's current
            // world position.
            CelestialBody body = v.mainBody;
            Vector3d world = v.GetWorldPos3D();
            return new AxeAirlaunchSite
            {
                BodyName = body.bodyName,
                Latitude = body.GetLatitude(world, false),
                Longitude = body.GetLongitude(world, false),
                Altitude = body.GetAltitude(world),
            };
        }

        /// <summary>Site's world position relative to the body's centre, or null for another body.</summary>
        public Vector3d? RelativePosition(CelestialBody body)
        {
            // Bodies are matched by name; the surface point at the stored altitude minus the
            // body's position gives a vector from the body's centre rather than from the world
            // origin.
            if (body == null || body.bodyName != BodyName) return null;
            Vector3d world = body.GetWorldSurfacePosition(Latitude, Longitude, Altitude);
            return world - body.position;
        }
    }

    /// <summary>
    /// Airlaunch parameters, validated against an <see cref="AxeAirlaunchTechLevel"/>.
    /// </summary>
    public class AxeAirlaunchParams
    {
        public double Altitude;                 // MinAltitude–MaxAltitude of the tech level
        public double Velocity;                 // m/s
        public double Distance;                 // ≥ 0, ≤ MaxKscDistance of the tech level
        /// <summary>
        /// Defaults of 270 and 90 both sit inside the accepted range of 0 up to but not including
        /// 360.
        /// </summary>
        public double Heading = 270;
        public double Bearing = 90;

        /// <summary>True iff inside the tech level's envelope.</summary>
        public bool Validate(AxeAirlaunchTechLevel lvl, out string err)
        {
            // Checks run in order and only the first failing one sets err; for example, a valid
            // altitude with velocity below MinVelocity reports the velocity range. MaxKscDistance
            // is divided by 1000 for a km message, so it is held in metres, and heading and
            // bearing reject 360 itself.
            if (lvl == null) { err = "No airlaunch capability unlocked"; return false; }
            if (Altitude > lvl.MaxAltitude || Altitude < lvl.MinAltitude) { err = $"Altitude must be {lvl.MinAltitude:0}–{lvl.MaxAltitude:0} m"; }
            else if (Velocity > lvl.MaxVelocity || Velocity < lvl.MinVelocity) { err = $"Velocity must be {lvl.MinVelocity:0}–{lvl.MaxVelocity:0} m/s"; }
            else if (Distance < 0 || Distance > lvl.MaxKscDistance) { err = $"Downrange must be 0–{lvl.MaxKscDistance / 1000.0:0} km"; }
            else if (Heading < 0 || Heading >= 360) { err = "Heading must be 0–360°"; }
            else if (Bearing < 0 || Bearing >= 360) { err = "Bearing must be 0–360°"; }
            else err = null;
            return err == null;
        }
    }
}
