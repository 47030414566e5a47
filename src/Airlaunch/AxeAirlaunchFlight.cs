/*
 * In the flight scene, airlaunch parameters come either freshly armed from the editor or
 * previously applied to a vessel that has reverted to prelaunch. A coroutine waits for the spawn,
 * records the parameters and site, and calls AxeAirlaunchTeleport. For ten seconds it then
 * rewrites the orbit and position every physics step so the craft follows its surface track at the
 * set speed and heading, renewing the packed hold each step. A parallel coroutine keeps the
 * situation at PRELAUNCH while the vessel is packed and raises FLYING once it unpacks. Release
 * comes from shortening the unpack hold to one frame.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;

namespace RPAxe.Airlaunch
{
    /// <summary>
    /// Runs in FLIGHT. Handles two cases:
    ///
    ///   pending: the editor armed an airlaunch; once the vessel has spawned it is moved to the
    ///   configured airlaunch point.
    ///
    ///   reverted: no pending airlaunch, but AxeAirlaunchState holds the parameters and site applied
    ///   to this vessel; a vessel that came back in PRELAUNCH gets the same airlaunch again.
    ///
    /// After the teleport the vessel is held on its airlaunch track through a ten-second countdown
    /// and then released.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class AxeAirlaunchFlight : MonoBehaviour
    {
        /// <summary>
        /// Resolved once, when the type is initialised; every call goes through ?., so without the
        /// method only HoldVesselUnpack holds the vessel.
        /// </summary>
        static readonly Action<Vessel, int> _setPhysHold = ResolveSetPhysHold();

        void Start()
        {
            // With neither pending parameters nor applied state, the addon does nothing for this
            // scene.
            AxeAirlaunchParams pending = AxeAirlaunchState.ConsumePending();
            if (pending == null && !AxeAirlaunchState.HasApplied) return;
            StartCoroutine(Run(pending));
        }

        IEnumerator Run(AxeAirlaunchParams pending)
        {
            var spawn = new AxeSpawnWait();
            // The wait is bounded by the argument; a null Vessel afterwards means nothing finished
            // spawning.
            yield return StartCoroutine(spawn.Run(60f));
            Vessel v = spawn.Vessel;

            if (v == null)
            {
                // The warning is logged only for an armed launch; the revert case ends silently.
                if (pending != null)
                    Debug.LogWarning("[AXE] airlaunch aborted: no vessel finished spawning.");
                yield break;
            }

            AxeAirlaunchParams p = pending;
            AxeAirlaunchSite site = null;

            if (p != null)
            {
                Debug.Log($"[AXE] airlaunch pending -> alt {p.Altitude:0} m, vel {p.Velocity:0} m/s, hdg {p.Heading:0}°");
            }
            else
            {
                // No pending: possibly a reverted airlaunch craft. Without applied parameters for this
                // vessel no airlaunch is owed.
                if (!AxeAirlaunchState.TryGetApplied(v.id, out p, out site))
                    yield break;

                // Only a prelaunch respawn gets the airlaunch repeated.
                if (v.situation != Vessel.Situations.PRELAUNCH)
                {
                    Debug.Log($"[AXE] airlaunch: {v.vesselName} came back as {v.situation}, not a prelaunch respawn; leaving it alone.");
                    yield break;
                }
                Debug.Log($"[AXE] airlaunch: reverted to launch -> repeating airlaunch, alt {p.Altitude:0} m, vel {p.Velocity:0} m/s, hdg {p.Heading:0}°");
            }

            // Captured so later steps can tell when the active vessel has changed.
            var id = v.id;
            // Both branches give a body-centred vector, which is what DoAirlaunch expects: either
            // the recorded site or the spawn position minus the body position.
            Vector3d? sitePos = site?.RelativePosition(v.mainBody);
            if (sitePos == null)
            {
                // No recorded site: use where the vessel spawned.
                sitePos = v.GetWorldPos3D() - v.mainBody.position;
                site = AxeAirlaunchSite.FromVessel(v);
            }
            // Recorded so that a later revert to launch repeats the airlaunch from the same site
            // with the same parameters.
            AxeAirlaunchState.SetApplied(p, id, site);

            if (v.situation == Vessel.Situations.PRELAUNCH)
                v.situation = Vessel.Situations.LANDED;

            try
            {
                AxeAirlaunchTeleport.DoAirlaunch(v, sitePos.Value, p.Altitude, p.Velocity, p.Heading, p.Distance, p.Bearing);
            }
            catch (Exception e)
            {
                Debug.LogError("[AXE] airlaunch teleport failed: " + e);
                yield break;
            }

            // Runs in parallel with the hold below and ends once the vessel unpacks or stops being
            // active.
            StartCoroutine(ClobberToPrelaunch(id));

            HoldPhysics(v);
            yield return new WaitForFixedUpdate();

            // One fixed step after the first hold, the "physicsHold" control lock is removed.
            InputLockManager.RemoveControlLock("physicsHold");

            v = FlightGlobals.ActiveVessel;
            if (v == null || v.id != id)
                yield break;

            double holdStartUT = Planetarium.GetUniversalTime();
            Vector3d holdStartRelPos = v.GetWorldPos3D() - v.mainBody.position;
            // The local basis is built as follows: p0 is radial, east is the direction of ω×r, and
            // north = east×p0. Heading 0 points north and 90 points east; for example, heading 90
            // gives sin 1 and cos 0, so all of the speed goes east.
            Vector3d p0 = holdStartRelPos.normalized;
            Vector3d omega = v.mainBody.angularVelocity; // planet rotation rate (rad/s)
            Vector3d planetRotVelocity = Vector3d.Cross(omega, holdStartRelPos);
            Vector3d east = planetRotVelocity.normalized;          // planet-rotation surface direction
            Vector3d north = Vector3d.Cross(east, p0);
            double headingHold = p.Heading * Mathf.Deg2Rad;
            Vector3d holdStartSurfVel = (Math.Sin(headingHold) * east + Math.Cos(headingHold) * north) * p.Velocity;

            // countdown on screen, holding the vessel on its airlaunch track meanwhile
            for (int i = 10; i > 0; i--)
            {
                ScreenMessages.PostScreenMessage($"Airlaunching in {i}...", 1, ScreenMessageStyle.UPPER_LEFT, XKCDColors.Red);
                // Each message covers about one second of fixed steps; for example, with a
                // fixedDeltaTime of 0.02 that is 50 steps.
                for (float elapsed = 0f; elapsed < 1f; elapsed += Time.fixedDeltaTime)
                {
                    v = FlightGlobals.ActiveVessel;
                    if (v == null || v.id != id)
                    {
                        Debug.LogWarning("[AXE] airlaunch: active vessel changed mid-countdown; aborting hold.");
                        yield break;
                    }
                    // Elapsed time is taken from universal time, not from the loop counter, so the
                    // track stays consistent under time warp or slow frames.
                    double dt = Planetarium.GetUniversalTime() - holdStartUT;
                    // The body's rotation since the hold began, in degrees; for example, with |ω|
                    // = 0.0003 rad/s and dt = 5 s the angle is 0.0015 rad, about 0.086°.
                    Quaternion rel = Quaternion.AngleAxis((float)(omega.magnitude * dt * Mathf.Rad2Deg), (Vector3)omega.normalized);
                    // The start offset is advanced by the surface velocity minus the rotation
                    // velocity, then turned about the spin axis by that angle.
                    Vector3d holdPos = rel * (holdStartRelPos + (holdStartSurfVel - planetRotVelocity) * dt); // rotated with the planet
                    // The velocity is co-rotation at the hold point plus the surface velocity
                    // turned by the same rotation.
                    Vector3d holdVel = Vector3d.Cross(omega, holdPos) + rel * holdStartSurfVel;
                    // The state vectors are passed with y and z swapped, as in
                    // AxeAirlaunchTeleport.
                    v.orbit.UpdateFromStateVectors(holdPos.xzy, holdVel.xzy, v.mainBody, Planetarium.GetUniversalTime());
                    // the hold position is the vessel's centre of mass; offset to the vessel transform
                    Vector3d globalRoot = (QuaternionD)v.orbitDriver.driverTransform.rotation * (Vector3d)v.localCoM;
                    v.SetPosition(v.mainBody.position + holdPos - globalRoot);

                    // The hold covers only a couple of frames, so it is renewed on every step and
                    // lapses soon after the loop ends.
                    HoldPhysics(v);

                    yield return new WaitForFixedUpdate();
                }
            }

            // The hold is shortened to one frame, and the override to 1, so the vessel unpacks
            // almost at once and ClobberToPrelaunch can switch it to FLYING.
            OrbitPhysicsManager.HoldVesselUnpack(1);
            v = FlightGlobals.ActiveVessel;
            if (v != null)
                _setPhysHold?.Invoke(v, 1);

            ScreenMessages.PostScreenMessage($"Airlaunch — released at {p.Altitude:0} m, {p.Velocity:0} m/s", 5f, ScreenMessageStyle.UPPER_LEFT);
        }

        /// <summary>Keeps the vessel packed for a couple of frames and, where available, overrides its
        /// physics hold expiry.</summary>
        static void HoldPhysics(Vessel v)
        {
            OrbitPhysicsManager.HoldVesselUnpack(2);
            _setPhysHold?.Invoke(v, 60);
        }

        /// <summary>Looks up Vessel.SetPhysicsHoldExpiryOverride(int) by reflection; null when the game
        /// does not have it.</summary>
        static Action<Vessel, int> ResolveSetPhysHold()
        {
            // Matches an instance method by exact name and a single int parameter, public or not.
            var m = typeof(Vessel).GetMethod(
                "SetPhysicsHoldExpiryOverride",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new[] { typeof(int) }, null);
            if (m == null)
            {
                Debug.LogWarning("[AXE] airlaunch: Vessel.SetPhysicsHoldExpiryOverride(int) not found; using HoldVesselUnpack only.");
                return null;
            }
            // An open-instance delegate, so the Vessel is passed as the first argument.
            return (Action<Vessel, int>)Delegate.CreateDelegate(typeof(Action<Vessel, int>), m);
        }

        /// <summary>Keeps the airlaunched vessel in PRELAUNCH while it stays packed, then marks it
        /// FLYING once it unpacks (only while it is still the active vessel).</summary>
        IEnumerator ClobberToPrelaunch(Guid id)
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.id != id)
                yield break;

            // PRELAUNCH is set at least once and again every fixed step; the loop ends when the
            // vessel unpacks, stops being active or disappears.
            do
            {
                v.situation = Vessel.Situations.PRELAUNCH;
                yield return new WaitForFixedUpdate();
                v = FlightGlobals.ActiveVessel;
            }
            while (v != null && v.id == id && v.packed);

            // After a switch of the active vessel, the situation is left as it is.
            if (v == null || v.id != id)
                yield break;

            v.situation = Vessel.Situations.FLYING;
            // The event is fired explicitly from PRELAUNCH to FLYING so that listeners see this
            // transition.
            GameEvents.onVesselSituationChange.Fire(
                new GameEvents.HostedFromToAction<Vessel, Vessel.Situations>(
                    v, Vessel.Situations.PRELAUNCH, Vessel.Situations.FLYING));
        }
    }
}
