// Stand-in for the Advanced Jet Engine plug-in: a propeller engine whose engine power (W, at the
// vessel's throttle) turns the propeller against its drag each physics step. As in its propeller
// model, an engine gives no torque to a propeller at rest (power over zero speed). Called members only.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace AJE
{
    public class AJEPropJSB
    {
        public double RPM, MinRPM, Ixx = 1.0, dragFactor;

        /// <summary>One step: the engine's torque (power over the shaft speed) against the drag (dragFactor × speed²).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Calculate(double EnginePower, double deltaTime)
        {
            double omega = RPM * Math.PI / 30.0;
            if (omega <= 0.0)
                return;
            omega = Math.Max(0.0, omega + (EnginePower / omega - dragFactor * omega * omega) / Ixx * deltaTime);
            RPM = omega * 30.0 / Math.PI;
        }
    }

    public class ModuleEnginesAJEPropeller : PartModule
    {
        [KSPField] public float maxPower = 100000f, minRPM, ixx = 5f, dragFactor = 0.005f;
        [KSPField(guiActive = true, guiName = "Propeller RPM")] public float propRPM;
        private AJEPropJSB prop;

        public override void OnStart(StartState state) => prop = new AJEPropJSB { MinRPM = minRPM, Ixx = ixx, dragFactor = dragFactor };

        private void FixedUpdate()
        {
            if (!HighLogic.LoadedSceneIsFlight || vessel == null || prop == null)
                return;
            prop.Calculate(maxPower * vessel.ctrlState.mainThrottle, Time.fixedDeltaTime);
            propRPM = (float)prop.RPM;
        }
    }
}
