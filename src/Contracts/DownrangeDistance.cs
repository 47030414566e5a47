/*
 * Vessel parameter that is met once the active vessel is at least a set great-circle distance from
 * where it was first seen landed or splashed. The factory parses the distance in metres and a
 * polling interval, both required to be positive, and passes them to the parameter. On the first
 * throttled update with the vessel on the surface, the parameter records the start position and
 * saves it with the contract. Every throttled update then hands the vessel to CheckVessel, which
 * judges it with VesselMeetsCondition.
 */
using System;
using Contracts;
using ContractConfigurator;
using ContractConfigurator.Parameters;
using UnityEngine;

namespace RPAxe.Contracts
{
    public class DownrangeDistanceFactory : ParameterFactory
    {
        protected double distance;
        protected float updateFrequency;

        public override bool Load(ConfigNode configNode)
        {
            // When absent, distance defaults to 1 m and updateFrequency to 0.5 s.
            return base.Load(configNode) &
                ConfigNodeUtil.ParseValue<double>(configNode, "distance", x => distance = x, this, 1d, x => Validation.GT(x, 0.0)) &
                ConfigNodeUtil.ParseValue<float>(configNode, "updateFrequency", x => updateFrequency = x, this, DownrangeDistance.DEFAULT_UPDATE_FREQUENCY, x => Validation.GT(x, 0.0f));
        }

        public override ContractParameter Generate(Contract contract)
        {
            return new DownrangeDistance(title, distance, updateFrequency);
        }
    }

    public class DownrangeDistance : VesselParameter
    {
        internal const float DEFAULT_UPDATE_FREQUENCY = 0.5f;

        private double distance;
        private float updateFrequency = DEFAULT_UPDATE_FREQUENCY;
        /// <summary>
        /// This is not saved; it only throttles OnUpdate.
        /// </summary>
        private float lastUpdate;
        /// <summary>
        /// Until this is set, startLat and startLon mean nothing and the condition cannot be met.
        /// </summary>
        private bool hasStart;
        private double startLat;
        private double startLon;

        public DownrangeDistance() : base(null)
        {
        }

        public DownrangeDistance(string title, double distance, float updateFrequency) : base(title)
        {
            this.distance = distance;
            this.updateFrequency = updateFrequency;
            // An empty title falls back to the generated one; for example, distance 150000 gives
            // "Fly 150 km downrange".
            this.title = string.IsNullOrEmpty(title) ? GetParameterTitle() : title;
        }

        protected override string GetParameterTitle()
        {
            return $"Fly {distance / 1000.0:0.#} km downrange";
        }

        protected override void OnParameterSave(ConfigNode node)
        {
            base.OnParameterSave(node);
            node.AddValue("distance", distance);
            node.AddValue("updateFrequency", updateFrequency);
            node.AddValue("hasStart", hasStart);
            node.AddValue("startLat", startLat);
            node.AddValue("startLon", startLon);
        }

        protected override void OnParameterLoad(ConfigNode node)
        {
            base.OnParameterLoad(node);
            distance = ConfigNodeUtil.ParseValue(node, "distance", 1.0);
            updateFrequency = ConfigNodeUtil.ParseValue(node, "updateFrequency", DEFAULT_UPDATE_FREQUENCY);
            // With a missing key, TryParse leaves false or 0, so such a node starts with no
            // recorded start point.
            bool.TryParse(node.GetValue("hasStart"), out hasStart);
            double.TryParse(node.GetValue("startLat"), out startLat);
            double.TryParse(node.GetValue("startLon"), out startLon);
        }

        protected override void OnUpdate()
        {
            base.OnUpdate();
            // With the default 0.5, an update runs only when more than half a second of game time
            // has passed since the last one.
            if (Time.fixedTime - lastUpdate <= updateFrequency)
                return;
            lastUpdate = Time.fixedTime;

            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null)
                return;

            // The start point is taken from the first polled moment the vessel is landed or
            // splashed, and is kept from then on.
            if (!hasStart && vessel.LandedOrSplashed)
            {
                startLat = vessel.latitude;
                startLon = vessel.longitude;
                hasStart = true;
            }

            CheckVessel(vessel);
        }

        protected override bool VesselMeetsCondition(Vessel vessel)
        {
            if (!hasStart || vessel == null || vessel.mainBody == null)
                return false;

            // This is the haversine great-circle distance on a sphere with the body's radius, with
            // degrees converted to radians.
            double R = vessel.mainBody.Radius;
            double lat1 = startLat * Math.PI / 180.0;
            double lat2 = vessel.latitude * Math.PI / 180.0;
            double dLat = (vessel.latitude - startLat) * Math.PI / 180.0;
            double dLon = (vessel.longitude - startLon) * Math.PI / 180.0;

            double a = Math.Sin(dLat / 2.0) * Math.Sin(dLat / 2.0) +
                       Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2.0) * Math.Sin(dLon / 2.0);
            // Min clamps rounding error so Asin never receives a value above 1.
            double c = 2.0 * Math.Asin(Math.Min(1.0, Math.Sqrt(a)));

            // Example: start at 0,0 and vessel at 0,1 on a 600000 m body gives c ≈ 0.017453, so
            // R*c ≈ 10472 m, which meets a 10 km goal.
            return (R * c) >= distance;
        }
    }
}
