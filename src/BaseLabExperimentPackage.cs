/*
 * Gives each lab experiment package part module an info text built from its own class name, so the
 * subclasses need no members of their own.
 */
using System;
using System.Text.RegularExpressions;

namespace RPAxe
{
    /// <summary>
    /// Abstract, so it is never added as a module itself; each package below inherits GetInfo
    /// unchanged.
    /// </summary>
    public abstract class BaseLabExperimentPackage : PartModule
    {
        public override string GetInfo()
        {
          // GetType returns the concrete subclass. The regex inserts a space at each
          // lowercase-to-uppercase boundary, so HighEnergyLabExperimentPackage becomes "High
          // Energy Lab Experiment Package".
          return Regex.Replace(GetType().Name, "(?<=[a-z])(?=[A-Z])", " ");
        }
    }
    public class AtmosphereLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class BiologyLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class DrillLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class FluidLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class GravityLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class GreenhouseLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class HighEnergyLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class MagnetometerLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class MaterialsLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class MultispectralLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class PlasmaLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class RadarLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class RadioLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class SpectrometerLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class SurfaceLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class TelescopeLabExperimentPackage : BaseLabExperimentPackage
    {
    }
    public class VisualLabExperimentPackage : BaseLabExperimentPackage
    {
    }
}
