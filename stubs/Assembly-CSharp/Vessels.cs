// Stand-in for the game's vessels, bodies, flight globals and flight state: called members only.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double magnitude => Math.Sqrt(x * x + y * y + z * z);
    public Vector3d normalized => magnitude > 0 ? this / magnitude : this;
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.x / d, a.y / d, a.z / d);
    public double sqrMagnitude => x * x + y * y + z * z;
    public Vector3d xzy => new Vector3d(x, z, y);
    public static Vector3d zero => new Vector3d(0, 0, 0);
    public static Vector3d Cross(Vector3d a, Vector3d b) => new Vector3d(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static double Dot(Vector3d a, Vector3d b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(double d, Vector3d a) => a * d;
    public static Vector3d operator *(Quaternion q, Vector3d v) => q * (Vector3)v;
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
}

public struct QuaternionD
{
    public double x, y, z, w;
    public QuaternionD(double x, double y, double z, double w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static implicit operator QuaternionD(Quaternion q) => new QuaternionD(q.x, q.y, q.z, q.w);
    public static implicit operator Quaternion(QuaternionD q) => new Quaternion((float)q.x, (float)q.y, (float)q.z, (float)q.w);
    /// <summary>
    /// Rotation goes through Unity's single-precision Quaternion and Vector3 in this stub, whereas
    /// the game's QuaternionD rotates a Vector3d in double precision.
    /// </summary>
    public static Vector3d operator *(QuaternionD q, Vector3d v) => (Quaternion)q * (Vector3)v;
}

/// <summary>A spherical body turning about its y axis; latitude and longitude in degrees.</summary>
public class CelestialBody : MonoBehaviour
{
    public CBAttributeMapSO BiomeMap;
    public string bodyName;
    public double Radius = 600000;
    public double gravParameter = 3.5316e12;
    public double sphereOfInfluence = 8.4e7;
    public bool atmosphere = true;
    public double atmosphereDepth = 70000;
    public Vector3d position;
    public Vector3d angularVelocity;
    public Orbit orbit;
    public CelestialBody referenceBody;
    public double atmospherePressureSeaLevel = 101.325;
    public double atmosphereTemperatureSeaLevel = 288;

    /// <summary>Pressure (kPa) falling exponentially to nothing at the top of the atmosphere.</summary>
    public double GetPressure(double altitude) =>
        !atmosphere || altitude >= atmosphereDepth ? 0 : atmospherePressureSeaLevel * Math.Exp(-Math.Max(0, altitude) / (atmosphereDepth / 12));

    /// <summary>Temperature (K): sea level falling to 200 K at the top, 4 K in space.</summary>
    public double GetTemperature(double altitude) =>
        !atmosphere || altitude >= atmosphereDepth ? 4 : atmosphereTemperatureSeaLevel - (atmosphereTemperatureSeaLevel - 200) * Math.Max(0, altitude) / atmosphereDepth;

    /// <summary>Density (kg/m³) of an ideal gas of molar mass 0.029 kg/mol.</summary>
    public double GetDensity(double pressure, double temperature) => temperature > 0 ? pressure * 1000 * 0.029 / (8.314 * temperature) : 0;
    public int flightGlobalsIndex;

    public Vector3d GetWorldSurfacePosition(double lat, double lon, double alt)
    {
        double r = Radius + alt, la = lat * Math.PI / 180, lo = lon * Math.PI / 180;
        return position + new Vector3d(r * Math.Cos(la) * Math.Cos(lo), r * Math.Sin(la), r * Math.Cos(la) * Math.Sin(lo));
    }

    /// <summary>
    /// worldToLocal is ignored in this stub, and the body's own rotation is never applied; the
    /// game's CelestialBody uses that flag to choose how the position is taken into the body's
    /// frame.
    /// </summary>
    public double GetLatitude(Vector3d pos, bool worldToLocal = false)
    {
        Vector3d d = pos - position;
        return Math.Asin(d.y / d.magnitude) * 180 / Math.PI;
    }

    public double GetLongitude(Vector3d pos, bool worldToLocal = false)
    {
        Vector3d d = pos - position;
        return Math.Atan2(d.z, d.x) * 180 / Math.PI;
    }

    public double GetAltitude(Vector3d pos) => (pos - position).magnitude - Radius;
}

public class Orbit
{
    public double semiMajorAxis;
    public double inclination;
    public Vector3d GetOrbitNormal() => Vector3d.Cross(pos, vel).normalized;
    public CelestialBody referenceBody;
    public Vector3d pos, vel;
    public double UT;

    /// <summary>Sets the orbit from a position and velocity relative to the body (axes swapped, xzy).</summary>
    public void UpdateFromStateVectors(Vector3d pos, Vector3d vel, CelestialBody refBody, double UT)
    {
        // This stub only stores the vectors, body and time, so semiMajorAxis, inclination and the
        // orbit normal are not derived from them; the game's Orbit computes its elements from the
        // state vectors here.
        this.pos = pos;
        this.vel = vel;
        referenceBody = refBody;
        this.UT = UT;
    }
}

public class OrbitDriver : MonoBehaviour
{
    public Transform driverTransform => transform;
    public Orbit orbit = new Orbit();
    public Vector3d pos => orbit.pos;
}

public class Planetarium : MonoBehaviour
{
    public static Planetarium fetch;
    public CelestialBody Home;
    public CelestialBody Sun;
    private static double ut;
    public static double GetUniversalTime() => ut + Time.time;
    public static void SetUniversalTime(double t) => ut = t - Time.time;
}

public static class OrbitPhysicsManager
{
    internal static int holdFrames;

    /// <summary>Keeps the active vessel packed (on rails) for that many more physics frames.</summary>
    public static void HoldVesselUnpack(int frames = 1)
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null)
            return;
        holdFrames = Math.Max(holdFrames, frames);
        if (!v.packed)
        {
            v.packed = true;
            GameEvents.onVesselGoOnRails.Fire(v);
        }
    }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static bool ready;
    public static List<CelestialBody> Bodies = new List<CelestialBody>();
    public static List<Vessel> Vessels = new List<Vessel>();
    public static FlightGlobalsFetch fetch = new FlightGlobalsFetch();
    public static HashSet<uint> PersistentVesselIds = new HashSet<uint>();
    public static HashSet<uint> PersistentLoadedPartIds = new HashSet<uint>();
    public static HashSet<uint> PersistentUnloadedPartIds = new HashSet<uint>();

    public static CelestialBody GetHomeBody() => Planetarium.fetch?.Home;
    public static int GetHomeBodyIndex() => Bodies.IndexOf(GetHomeBody());
}

public class FlightGlobalsFetch
{
    /// <summary>
    /// ecc only sets the periapsis radius, LAN, argPe and mna are ignored, and the vessel always
    /// lands over latitude 0, longitude 0, unlike the game's SetShipOrbit, which builds the whole
    /// orbit from all of its elements.
    /// </summary>
    public void SetShipOrbit(int selBodyIndex, double ecc, double sma, double inc, double LAN, double mna, double argPe, double ObT)
    {
        Vessel v = FlightGlobals.ActiveVessel;
        if (v == null) return;
        v.mainBody = FlightGlobals.Bodies[selBodyIndex];
        v.orbitDriver.orbit.referenceBody = v.mainBody;
        v.orbitDriver.orbit.semiMajorAxis = sma;
        v.orbitDriver.orbit.inclination = inc;
        // The vessel is put at its periapsis, moving east at the orbit's speed there; above the atmosphere it orbits.
        double r = sma * (1 - ecc), pe = r - v.mainBody.Radius;
        v.Place(0, 0, pe, pe > v.mainBody.atmosphereDepth ? Vessel.Situations.ORBITING : Vessel.Situations.SUB_ORBITAL);
        v.orbitDriver.orbit.UpdateFromStateVectors(new Vector3d(r, 0, 0), new Vector3d(0, Math.Sqrt(v.mainBody.gravParameter * (2 / r - 1 / sma)), 0), v.mainBody, ObT);
    }
}

public enum VesselType { Debris, SpaceObject, Unknown, Probe, Relay, Rover, Lander, Ship, Plane, Station, Base, EVA, Flag }

public class VesselAutopilot
{
    public enum AutopilotMode { StabilityAssist, Prograde, Retrograde, Normal, Antinormal, RadialIn, RadialOut, Target, AntiTarget, Maneuver }
    public bool Enabled;
    public AutopilotMode Mode;
    public void Disable() => Enabled = false;
}

public class ActionGroupList
{
    private readonly HashSet<KSPActionGroup> on = new HashSet<KSPActionGroup>();
    public void SetGroup(KSPActionGroup group, bool active) { if (active) on.Add(group); else on.Remove(group); }
    public bool this[KSPActionGroup group] => on.Contains(group);
}

public delegate void FlightInputCallback(FlightCtrlState st);

public class Vessel : MonoBehaviour
{
    public VesselType vesselType = VesselType.Ship;
    public VesselAutopilot Autopilot = new VesselAutopilot();
    public ActionGroupList ActionGroups = new ActionGroupList();
    public FlightInputCallback OnPostAutopilotUpdate;
    public FlightCtrlState ctrlState = new FlightCtrlState();
    public Transform ReferenceTransform => transform;

    /// <summary>Each physics frame: the altitude follows where the vessel is, its speed its orbit's velocity over the turning
    /// surface (when it is on one), a physics hold runs out, then the flight input turns it.</summary>
    private void FixedUpdate()
    {
        if (mainBody != null)
        {
            altitude = mainBody.GetAltitude(GetWorldPos3D());
            if (orbit != null && orbit.vel.sqrMagnitude > 0)
                srfSpeed = (orbit.vel.xzy - Vector3d.Cross(mainBody.angularVelocity, GetWorldPos3D() - mainBody.position)).magnitude;
        }
        if (isActiveVessel && OrbitPhysicsManager.holdFrames > 0 && --OrbitPhysicsManager.holdFrames == 0)
        {
            packed = false;
            GameEvents.onVesselGoOffRails.Fire(this);
        }
        FeedInputFeed();
        Turn();
    }

    /// <summary>The reaction wheels' torque (kN·m) at the commanded pitch, roll and yaw (about the vessel's x, y and z) speeds up
    /// the spin over the vessel's moment of inertia, that of a solid box of its craft size; the spin turns the vessel.</summary>
    private void Turn()
    {
        Rigidbody body = rootPart?.Rigidbody;
        if (body == null || packed)
            return;
        Vector3 torque = Vector3.zero;
        foreach (ModuleReactionWheel wheel in parts.SelectMany(p => p.Modules.OfType<ModuleReactionWheel>()))
            torque += new Vector3(ctrlState.pitch * wheel.PitchTorque, ctrlState.roll * wheel.RollTorque, ctrlState.yaw * wheel.YawTorque);
        if (torque.sqrMagnitude > 0f) // the craft's size is read from its parts' configs only while the wheels push
        {
            Vector3 size = ShipConstruction.Size(parts);
            float m = (float)totalMass / 12f;
            Vector3 acceleration = new Vector3(torque.x / (m * (size.y * size.y + size.z * size.z)),
                torque.y / (m * (size.x * size.x + size.z * size.z)), torque.z / (m * (size.x * size.x + size.y * size.y)));
            body.angularVelocity += transform.rotation * (acceleration * Time.fixedDeltaTime);
        }
        float turn = body.angularVelocity.magnitude * Time.fixedDeltaTime * Mathf.Rad2Deg;
        if (turn > 0f)
            transform.rotation = Quaternion.AngleAxis(turn, body.angularVelocity.normalized) * transform.rotation;
    }

    /// <summary>The frame's flight input: the autopilot has written ctrlState, then the post-autopilot callbacks run.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void FeedInputFeed() => OnPostAutopilotUpdate?.Invoke(ctrlState);
    public bool isActiveVessel => FlightGlobals.ActiveVessel == this;
    public double totalMass => parts.Sum(p => p.mass + p.GetResourceMass());
    public int GetCrewCount() => parts.Sum(p => p.protoModuleCrew.Count);

    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }

    public string vesselName;
    public Guid id = Guid.NewGuid();
    public uint persistentId;
    public CelestialBody mainBody;
    public Situations situation;
    public List<Part> parts = new List<Part>();
    public List<Part> Parts => parts;
    public bool loaded = true;
    public bool packed;
    public bool vesselSpawning;
    public bool Landed, Splashed;
    public bool LandedOrSplashed => Landed || Splashed;
    public double altitude, srfSpeed, verticalSpeed, horizontalSrfSpeed;
    public double latitude => mainBody != null ? mainBody.GetLatitude(GetWorldPos3D()) : 0;
    public double longitude => mainBody != null ? mainBody.GetLongitude(GetWorldPos3D()) : 0;
    public Part rootPart;

    public OrbitDriver orbitDriver;
    public Orbit orbit => orbitDriver?.orbit;
    public Vector3 localCoM;

    /// <summary>The vessel's VESSEL node in the save: its parts as a craft (modules through OnSave) and where it is, round which body.</summary>
    public ConfigNode Save()
    {
        ConfigNode node = new ShipConstruct { shipName = vesselName, parts = parts }.SaveShip();
        node.name = "VESSEL";
        node.AddValue("situation", situation);
        node.AddValue("body", mainBody?.bodyName);
        node.AddValue("lat", latitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        node.AddValue("lon", longitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        node.AddValue("alt", altitude.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        node.AddValue("srfSpeed", srfSpeed.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        return node;
    }

    /// <summary>Puts the vessel at a place above its body and sets its situation from it (landed, splashed, flying, sub-orbital, orbiting).</summary>
    public void Place(double lat, double lon, double alt, Situations situation)
    {
        altitude = alt;
        SetPosition(mainBody.GetWorldSurfacePosition(lat, lon, alt));
        this.situation = situation;
        Landed = situation == Situations.LANDED || situation == Situations.PRELAUNCH;
        Splashed = situation == Situations.SPLASHED;
    }

    public Vector3d GetWorldPos3D() => transform.position;
    public void SetPosition(Vector3d position) => transform.position = position;
    public void SetRotation(Quaternion rotation) => transform.rotation = rotation;
}

public class FlightCtrlState
{
    public float pitch, yaw, roll;
    public float X, Y, Z;
    public float mainThrottle;
}
