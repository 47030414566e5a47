/*
 * Avionics built into a part at a fixed rating: it steers vessels up to capacityTons and, when
 * attitudeReference is set, gives an attitude reference. It has no settings and draws no power of
 * its own.
 */
namespace RPAxe
{
    public class ModuleAxeFixedAvionics : PartModule
    {
        [KSPField] public float capacityTons;
        [KSPField] public bool attitudeReference;

        public float CapacityTons => capacityTons;
        public bool ProvidesAttitudeReference => attitudeReference;

        public override string GetInfo() =>
            string.Format("Fixed avionics: {0:N2} t", capacityTons) + (attitudeReference ? ", attitude reference" : "");
    }
}
