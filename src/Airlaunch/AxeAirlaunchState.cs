/*
 * Keeps airlaunch parameters in process-wide static slots: one pending set handed off once through
 * ConsumePending, and one applied set tied to a single vessel id and site. SetApplied replaces any
 * earlier applied record, so TryGetApplied finds only the most recent vessel, and Clear empties
 * both slots.
 */
namespace RPAxe.Airlaunch
{
    /// <summary>
    /// Holds the pending airlaunch parameters and the parameters + site applied to a vessel.
    /// </summary>
    public static class AxeAirlaunchState
    {
        static AxeAirlaunchParams _pending;
        static AxeAirlaunchParams _applied;
        static System.Guid _appliedVesselId;
        static AxeAirlaunchSite _appliedSite;

        /// <summary>True once an airlaunch config has been applied.</summary>
        public static bool HasApplied { get { return _applied != null; } }

        /// <summary>Stores the params to be consumed later.</summary>
        public static void SetPending(AxeAirlaunchParams p) { _pending = p; }

        /// <summary>Consumes (reads + clears) the pending params.</summary>
        public static AxeAirlaunchParams ConsumePending()
        {
            // Read-and-clear: a second call returns null until SetPending stores new parameters.
            var p = _pending;
            _pending = null;
            return p;
        }

        /// <summary>Captures the applied params + site for a vessel.</summary>
        public static void SetApplied(AxeAirlaunchParams p, System.Guid vesselId, AxeAirlaunchSite site)
        {
            _applied = p;
            _appliedVesselId = vesselId;
            _appliedSite = site;
        }

        /// <summary>Looks up the captured applied state for a vessel id.</summary>
        public static bool TryGetApplied(System.Guid vesselId, out AxeAirlaunchParams p, out AxeAirlaunchSite site)
        {
            p = null; site = null;
            // Fails when nothing is applied or the id differs from the stored one, leaving both
            // outs null.
            if (_applied == null || vesselId != _appliedVesselId) return false;
            p = _applied; site = _appliedSite;
            return true;
        }

        /// <summary>Clears both pending and applied state.</summary>
        public static void Clear()
        {
            _pending = null;
            _applied = null;
            _appliedVesselId = System.Guid.Empty;
            _appliedSite = null;
        }
    }
}
