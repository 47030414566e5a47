/*
 * Runs Apply from Awake in every scene and then destroys its own object, so the component lives
 * for one frame. Apply swaps both reputation curves on GameVariables for the cached constant
 * curves and logs the values it displaced.
 */
using UnityEngine;

namespace RPAxe
{
    // Replaces the stock reputation addition/subtraction curves with flat 1.0
    // curves, so reputation gains and losses are linear at any reputation.
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class AxeReputationScale : MonoBehaviour
    {
        // One flat curve per slot. They are the same shape, but stay as two
        // references so IsLinear is a true check that both are still in place.
        static AnimationCurve _flatAdd;
        static AnimationCurve _flatSub;

        void Awake()
        {
            Apply();
            Destroy(gameObject);
        }

        internal static bool Apply()
        {
            GameVariables gv = GameVariables.Instance;
            if (gv == null) return false;
            // Once both slots hold the cached curves, Apply returns true without reassigning or
            // logging again.
            if (IsLinear(gv)) return true;

            // The displaced curves are sampled before the swap so the log can show what was
            // replaced.
            string before = Describe(gv.reputationAddition) + "/" + Describe(gv.reputationSubtraction);

            // A constant curve with value 1 between keys at -1 and 1. Each curve is made once and
            // reused, so the identity check in IsLinear holds across scenes.
            _flatAdd = _flatAdd ?? AnimationCurve.Constant(-1f, 1f, 1f);
            _flatSub = _flatSub ?? AnimationCurve.Constant(-1f, 1f, 1f);

            gv.reputationAddition = _flatAdd;
            gv.reputationSubtraction = _flatSub;

            Debug.Log("[AXE][rep] reputation curves flattened to 1.0 — gains/losses are now linear. "
                      + "Displaced add/sub at t=0.377: " + before);
            return true;
        }

        private static bool IsLinear(GameVariables gv)
        {
            return _flatAdd != null && _flatSub != null
                && gv.reputationAddition == _flatAdd && gv.reputationSubtraction == _flatSub;
        }

        private static string Describe(AnimationCurve c)
        {
            // Samples the curve at a fixed point for the log, or gives "null" when the slot is
            // empty.
            return c != null ? c.Evaluate(0.377f).ToString("0.###") : "null";
        }
    }
}
