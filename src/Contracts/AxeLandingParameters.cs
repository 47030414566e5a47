/*
 * Contract parameters met when the vessel comes down. HorizontalLanding: the vessel lands after a
 * shallow final descent, its flight path no steeper than descentAngle degrees below the horizon,
 * and no faster than maxSrfVel (m/s) when one is given. ImpactCB: the vessel hits the target body
 * (any body when none is given) at a surface speed of at least minSrfVel. Both sample the flight
 * every updateFrequency seconds and judge the last sample taken before touchdown.
 */
using System;
using ContractConfigurator.Parameters;
using UnityEngine;

namespace RPAxe.Contracts
{
    public class HorizontalLanding : VesselParameter
    {
        private double descentAngle = 2.0;
        private double? maxSrfVel;
        private float updateFrequency = 0.5f;
        private float lastUpdate;
        private bool airborne;
        private double lastAngle;
        private double lastSpeed;

        public HorizontalLanding() : base(null) { }

        public HorizontalLanding(string title, double descentAngle, double? maxSrfVel, float updateFrequency) : base(title)
        {
            this.descentAngle = descentAngle;
            this.maxSrfVel = maxSrfVel;
            this.updateFrequency = updateFrequency;
        }

        protected override string GetParameterTitle() =>
            $"Land horizontally (descent no steeper than {descentAngle:0.#}°" + (maxSrfVel.HasValue ? $", at most {maxSrfVel:0} m/s)" : ")");

        protected override void OnUpdate()
        {
            base.OnUpdate();
            if (Time.fixedTime - lastUpdate < updateFrequency) return;
            lastUpdate = Time.fixedTime;
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return;
            if (!v.LandedOrSplashed)
            {
                // The angle below the horizon: sinking at 1 m/s while moving 100 m/s is about 0.57°.
                airborne = true;
                lastAngle = Math.Atan2(-v.verticalSpeed, v.horizontalSrfSpeed) * 180.0 / Math.PI;
                lastSpeed = v.srfSpeed;
                return;
            }
            if (airborne) CheckVessel(v);
            airborne = false;
        }

        protected override bool VesselMeetsCondition(Vessel vessel) =>
            vessel.LandedOrSplashed && lastAngle <= descentAngle && (!maxSrfVel.HasValue || lastSpeed <= maxSrfVel.Value);

        protected override void OnParameterSave(ConfigNode node)
        {
            node.AddValue("descentAngle", descentAngle);
            if (maxSrfVel.HasValue) node.AddValue("maxSrfVel", maxSrfVel.Value);
            node.AddValue("updateFrequency", updateFrequency);
        }

        protected override void OnParameterLoad(ConfigNode node)
        {
            node.TryGetValue("descentAngle", ref descentAngle);
            double v = 0;
            maxSrfVel = node.TryGetValue("maxSrfVel", ref v) ? v : (double?)null;
            node.TryGetValue("updateFrequency", ref updateFrequency);
        }
    }

    public class ImpactCB : VesselParameter
    {
        private double minSrfVel;
        private CelestialBody targetBody;
        private bool airborne;
        private double lastSpeed;

        public ImpactCB() : base(null) { }

        public ImpactCB(string title, double minSrfVel, CelestialBody targetBody) : base(title)
        {
            this.minSrfVel = minSrfVel;
            this.targetBody = targetBody;
        }

        protected override string GetParameterTitle() =>
            "Impact " + (targetBody != null ? targetBody.bodyName : "a body") + (minSrfVel > 0 ? $" at {minSrfVel:0} m/s or more" : "");

        protected override void OnUpdate()
        {
            base.OnUpdate();
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || (targetBody != null && v.mainBody != targetBody)) return;
            if (!v.LandedOrSplashed && v.altitude > 0)
            {
                airborne = true;
                lastSpeed = v.srfSpeed;
                return;
            }
            if (airborne) CheckVessel(v);
            airborne = false;
        }

        protected override bool VesselMeetsCondition(Vessel vessel) => lastSpeed >= minSrfVel;

        protected override void OnParameterSave(ConfigNode node)
        {
            node.AddValue("minSrfVel", minSrfVel);
            if (targetBody != null) node.AddValue("targetBody", targetBody.bodyName);
        }

        protected override void OnParameterLoad(ConfigNode node)
        {
            node.TryGetValue("minSrfVel", ref minSrfVel);
            string body = node.GetValue("targetBody");
            targetBody = body == null ? null : FlightGlobals.Bodies.Find(b => b.bodyName == body);
        }
    }
}
