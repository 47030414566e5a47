/*
 * Computes and publishes one avionics part's mass, cost, steerable-mass capacity and electric
 * draw, and keeps them current in the editor and in flight. OnLoad may replace the static tier
 * ladders from TIER nodes. ApplyTier and ApplyShieldedTier then copy the best researched rung into
 * private factor fields, which RecomputeSplit, UpdateHardwareMass and the wattage methods read. In
 * the editor, ship-modified and part-volume events run one chain: read volume, enforce the box
 * floor, split, compute mass, push battery volume to the tank module, then UpdateRate. In flight,
 * a once-per-second Update re-evaluates auto guidance and the draw. Optional tank, shape and kOS
 * modules are reached by reflection, and static helpers model heater upkeep.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace RPAxe
{
    // One module for the whole avionics core: command, guidance, power and
    // science storage in one part. The guided hardware segment (volume x
    // density) is turned into a steerable-mass capacity through the inverse of
    // the exponent-0.46172 mass polynomial (Ckx = 0.96 standard / 1.043
    // shielded); cost follows the same polynomial on capacity (3.034 / 9.1).
    // Power draw follows the vessel's dry mass with exponent 0.57853
    // (1.035 standard / 1.096 shielded).
    public class ModuleAxeAvionics : PartModule, IPartMassModifier, IPartCostModifier
    {
        /// <summary>
        /// Group key used by every PAW field and event below, so they all show in one collapsible
        /// section; being internal, other types in the assembly can reuse it.
        /// </summary>
        internal const string PAWGroup = "AxeAvionics";
        private const string GroupDisplay = "Avionics Core";
        /// <summary>
        /// Must match the game's resource name exactly; FindEcResource, the consumption pairs and
        /// the background handler all look the resource up by this string.
        /// </summary>
        private const string EcName = "ElectricCharge";

        /// <summary>
        /// Found lazily in UpdateRate; while it is null, thermal upkeep is zero and the deep-space
        /// readout uses an area of zero.
        /// </summary>
        private ModuleAxeThermal _thermal; // companion, looked up by type

        /// <summary>
        /// Indexed in parallel with _mliK and _mliKStandard; ResolveThermalK takes the lowest
        /// coefficient among the researched entries.
        /// </summary>
        private static readonly string[] _mliTech = {
                "th_hermeticBus", "th_extendedMLIWrapping", "th_advancedMLI",
        };
        /// <summary>
        /// Deep-space bus coefficients. With the first two techs researched and a base of 42, the
        /// result is min(42, 21, 13) = 13.
        /// </summary>
        private static readonly float[] _mliK = { 21f, 13f, 8f };
        /// <summary>
        /// Standard bus coefficients. With only the first tech researched and a base of 63, the
        /// result is 33.
        /// </summary>
        private static readonly float[] _mliKStandard = { 33f, 25f, 21f };

        /// <summary>
        /// Persisted so BackgroundUpdate can subtract the heater share from the saved currentWatts
        /// of an unloaded vessel.
        /// </summary>
        [KSPField(isPersistant = true)] public float thermalWatts;
        /// <summary>
        /// Editor readout: coefficient × area × (minK / setpointK)^4, computed in UpdateRate.
        /// </summary>
        [KSPField(guiActiveEditor = true, guiName = "Thermal at deep space", guiFormat = "N1", guiUnits = " W",
                  groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public float thermalWattsDeepSpace;
        /// <summary>
        /// The player's choice only; it changes mass, cost and power only while a shielded tier is
        /// researched (ShieldedActive).
        /// </summary>
        [KSPField(isPersistant = true)] public bool shieldedEnabled;
        /// <summary>
        /// Changed only through ToggleHibernation, which refuses while CanHibernate is false.
        /// </summary>
        [KSPField(isPersistant = true)] public bool hibernating;
        /// <summary>
        /// Set only by Kill and never cleared here; its PAW line becomes visible once it is true
        /// (SetGui).
        /// </summary>
        [KSPField(isPersistant = true, guiActive = false, guiName = "Permanently disabled",
                  groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public bool dead;
        /// <summary>
        /// Read by OnStage to start the debris check, and by CheckRenameDebris on every other
        /// command part of the separated vessel.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Set to Debris",
                  groupName = PAWGroup, groupDisplayName = GroupDisplay),
         UI_Toggle(disabledText = "Never", enabledText = "On Stage", affectSymCounterparts = UI_Scene.Flight)]
        public bool setToDebrisOnStage;
        /// <summary>
        /// Current battery share of the box in m³, written by RecomputeSplit and LiveUpdateSplit;
        /// battery plus hardware never exceeds the volume those methods were given.
        /// </summary>
        [KSPField(isPersistant = true)] public float battVolume;
        /// <summary>
        /// Current hardware share in m³; its mass (volume × density) is what UpdateHardwareMass
        /// turns into capacity.
        /// </summary>
        [KSPField(isPersistant = true)] public float hwVolume;
        /// <summary>
        /// The player's dragged request. RecomputeSplit clamps it to the box and to the battery
        /// floor.
        /// </summary>
        [KSPField(isPersistant = true)] public float desiredBattVolume;
        [KSPField(isPersistant = true)] public float desiredHwVolume;
        /// <summary>
        /// Box volume at the time the split was committed. Later growth beyond it goes to the free
        /// share: hardware when guided, battery when unguided.
        /// </summary>
        [KSPField(isPersistant = true)] public float desiredTotalVolume;
        /// <summary>
        /// False means the default split: 25% battery and 75% hardware when guided, or everything
        /// above the fixed hardware as battery when unguided.
        /// </summary>
        [KSPField(isPersistant = true)] public bool hasExplicitSplit;
        /// <summary>
        /// Live draw in watts. OnSave overwrites the saved copy with the on-rails figure.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Avionics Power",
                  guiFormat = "N1", guiUnits = " W", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public float currentWatts;
        /// <summary>
        /// Returned verbatim by GetModuleMass, so this is the module's whole mass contribution.
        /// </summary>
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true, guiName = "Hardware Mass",
                  guiFormat = "F3", guiUnits = " t", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public float avionicsMass;
        /// <summary>
        /// Mirrors the tank module's mass field through reflection; 0 when there is no tank module.
        /// </summary>
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Battery Mass",
                  guiFormat = "F3", guiUnits = " t", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public float batteryMass;
        /// <summary>
        /// Part dry mass plus resource mass, refreshed by UpdateMassReadouts.
        /// </summary>
        [KSPField(guiActive = true, guiActiveEditor = true, guiName = "Total Mass",
                  guiFormat = "F3", guiUnits = " t", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public float totalPartMass;
        /// <summary>
        /// Returned verbatim by GetModuleCost.
        /// </summary>
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Avionics Cost",
                  guiFormat = "F0", guiUnits = " f", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public float avionicsCost;
        /// <summary>
        /// Steerable-mass rating in tonnes; 0 for an unguided core, or when the hardware mass is
        /// below the polynomial's zero point.
        /// </summary>
        [KSPField(isPersistant = true)] public float capacityTons;

        /// <summary>
        /// Gates GuidanceUnlocked; an empty value counts as researched.
        /// </summary>
        [KSPField] public string guidanceTech = "gnc_postWarAvionics";
        /// <summary>
        /// Power exponent and constant, used by TierWatts with the tier's _powerFactor when the bus
        /// is unshielded.
        /// </summary>
        [KSPField] public float powerExponent = 0.57853f;
        [KSPField] public float powerConstant = 1.035f;
        /// <summary>
        /// SAS service level granted while ProvidesAttitudeReference holds; otherwise the level is
        /// set to 0.
        /// </summary>
        [KSPField] public int fullSasLevel = 3;
        /// <summary>
        /// Base thermal coefficients before MLI research: the standard value for an unshielded bus,
        /// the deep-space value for an active shielded bus.
        /// </summary>
        [KSPField] public float thermalKStandard = 63f;
        [KSPField] public float thermalKDeepSpace = 42f;
        [KSPField] public float bodyIrFraction = 0.35f;
        [KSPField] public float specificHeat = 900f;
        /// <summary>
        /// Setpoint and minimum temperatures in kelvin; their fourth-power ratio scales the
        /// deep-space heater readout.
        /// </summary>
        [KSPField] public float setpointK = 293f;
        [KSPField] public float minK = 273f;
        /// <summary>
        /// -1 until the editor writes it. Flight reuses the coefficient resolved at build time
        /// instead of re-resolving it against current research.
        /// </summary>
        [KSPField(isPersistant = true)] public float asBuiltThermalK = -1f;
        /// <summary>
        /// Shutdown draw fraction for a shielded bus; an unshielded bus uses the ladder's
        /// _unshHibernateFactor instead.
        /// </summary>
        [KSPField] public float hibernationFactor = 0.05f;

        [KSPField] public float massExponent = 0.46172f;
        [KSPField] public float massConstant = 0.96f;
        [KSPField] public float costExponent = 0.46172f;
        [KSPField] public float costConstant = 3.034f;
        /// <summary>
        /// Shielded counterparts that the Effective* accessors swap in while ShieldedActive holds.
        /// </summary>
        [KSPField] public float shMassConstant = 1.043f;
        [KSPField] public float shCostConstant = 9.1f;
        [KSPField] public float shPowerConstant = 1.096f;
        /// <summary>
        /// Scales the two-thirds-power shielding term in UpdateHardwareMass's fixed-point loop.
        /// </summary>
        [KSPField] public float shieldingMassFactor = 0.1f;
        /// <summary>
        /// Used for guided hardware, and for unguided hardware only when the tier's science-core
        /// density is not positive.
        /// </summary>
        [KSPField] public float avionicsDensity = 0.5f; // t/m^3
        /// <summary>
        /// Selects the guided or unguided model; the toggle is exposed only in the editor.
        /// </summary>
        [KSPField(isPersistant = true)] public bool guidanceEnabled = true;
        [KSPField] public bool canPermaDisable = true;
        /// <summary>
        /// Runtime engage state. A disengaged core is skipped by EffectiveCapacityTons and gets no
        /// capacity in the vessel budget.
        /// </summary>
        [KSPField(isPersistant = true)] public bool guidanceEngaged = true;
        [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = true,
                  guiName = "Guidance auto", groupName = PAWGroup, groupDisplayName = GroupDisplay),
         UI_Toggle(disabledText = "manual", enabledText = "auto", scene = UI_Scene.All)]
        public bool autoGuidance = true;

        /// <summary>
        /// PAW readouts, rebuilt by SetGui, UpdateAuthorityDisplay, UpdateEditorRatios and
        /// UpdateAllocationSummary.
        /// </summary>
        [KSPField(guiActive = true, guiActiveEditor = true,
                  guiName = "Capacity", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public string capacityDisplay = "";
        [KSPField(guiActive = true, guiActiveEditor = true,
                  guiName = "Control Noise", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public string authorityDisplay = "";
        [KSPField(guiActiveEditor = true,
                  guiName = "Vessel vs rating", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public string vesselRatioDisplay = "";
        [KSPField(guiActiveEditor = true,
                  guiName = "At full tanks", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public string fullTankDisplay = "";
        [KSPField(guiActiveEditor = true,
                  guiName = "Split", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public string allocationSummary = "";
        [KSPField(guiActive = true, guiActiveEditor = true,
                  guiName = "Guidance", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public string guidanceStatus = "";

        /// <summary>
        /// These defaults equal rung 1 of the in-code ladder; ApplyTier overwrites them when the
        /// part starts.
        /// </summary>
        private float _massFactor = 87.99f;
        private float _powerFactor = 56.415f;
        private float _costFactor = 48.12f;
        private float _scMassFactor = 33f;
        private float _scPowerFactor = 50f;
        private float _scCostFactor = 6f;
        private float _scDensity = 2.4f;
        private bool _scAllowAxial;
        private bool _hasScienceContainer;
        /// <summary>
        /// Assigned only when a shielded rung is researched; when none is, ShieldedActive is false,
        /// so these values are never read.
        /// </summary>
        private float _shMassFactor;
        private float _shCostFactor;

        private float _unshHibernateFactor = -1f; // -1 = cannot shut down

        /// <summary>
        /// kOS settings for the chosen rung; ApplyKosTier writes them into the kOS processor
        /// module.
        /// </summary>
        private float _kosDiskSpace = 500f;
        private float _kosSpaceCostFactor = 0.1f;
        private float _kosSpaceMassFactor = 0.0001f;
        private float _kosEcPerInstruction = 0.000001f;

        // index of the best currently-researched shielded tier; -1 = none.
        private int _bestShieldedIdx = -1;

        /// <summary>
        /// Rebuilt in every UpdateRate and returned to Kerbalism by ResourceUpdate; the value is
        /// negative because it is a consumption, in watts / 1000, with thermal upkeep left out.
        /// </summary>
        private KeyValuePair<string, double> _ecConsumption = new KeyValuePair<string, double>(EcName, 0);
        /// <summary>
        /// Last box volume read, in m³; -1 until the first read. ReadProceduralVolume falls back to
        /// it when no volume can be read.
        /// </summary>
        private float _cachedVolume = -1;
        private float _coupleWindowUntil = -1; // unscaled-time deadline of the post-coupling window

        /// <summary>
        /// The EC input of the part's ModuleCommand; UpdateRate overwrites its rate with this
        /// module's draw.
        /// </summary>
        private ModuleResource _commandEC;
        /// <summary>
        /// Time.time threshold for the once-per-second flight recalculation; OnCouple zeroes it to
        /// force a run on the next frame.
        /// </summary>
        private float _nextFlightRecalc;
        private bool _onRails;
        /// <summary>
        /// Cached after the first query by KerbalismPresent and shared by all instances.
        /// </summary>
        private static bool? _kerbalismPresent;

        /// <summary>
        /// Reflection handles into optional modules, filled by ResolveTankBridge; each stays null
        /// when its module or member is not present.
        /// </summary>
        private PartModule _rfPM;
        private MethodInfo _rfCalcMass;
        private FieldInfo _rfMassField;
        private PartModule _procPM;
        private PropertyInfo _procVolumeProp;
        private FieldInfo _procMinVolumeField;
        private PropertyInfo _procCurShapeProp;
        private MethodInfo _procSeekVolumeMethod;
        /// <summary>
        /// Re-entry guard: seeking a volume can raise volume events that would call EnforceBoxFloor
        /// again.
        /// </summary>
        private bool _enforcingFloor;
        private PartModule _rotPM;
        private PropertyInfo _rotVolumeProp;
        /// <summary>
        /// True while this module is sending its own volume event, so OnPartVolumeChanged ignores
        /// that echo.
        /// </summary>
        private bool _sendingVolume;
        private PartModule _kosPM;
        private FieldInfo _kosDiskSpaceField;
        private FieldInfo _kosBaseDiskSpaceField;
        private FieldInfo _kosDiskSpaceCostFactorField;
        private FieldInfo _kosDiskSpaceMassFactorField;
        private FieldInfo _kosEcPerInstructionField;

        /// <summary>
        /// Keeps a second staging event from starting a parallel CheckRenameDebris.
        /// </summary>
        private bool _debrisCheckRunning;
        private const int DebrisCheckTries = 10;
        private ModuleSAS _sas;
        /// <summary>
        /// Minimum battery volumes: 3 L when guided, 1.5 L when unguided. They are enforced in the
        /// split and as the box's minimum volume.
        /// </summary>
        private const float GuidedReservedVolume = 0.003f;
        private const float UnguidedReservedVolume = 0.0015f;
        /// <summary>
        /// Set by UpdateAuthorityDisplay and read by SetGui, so the display step must run first.
        /// </summary>
        private bool _overloaded;
        private bool _bypassed;
        /// <summary>
        /// How long after a coupling an overload may auto-disengage guidance.
        /// </summary>
        private const float CoupleWindowSec = 3f;

        /// <summary>
        /// In-code fallback ladder. Every _lad array is indexed in parallel by rung. They are
        /// static, so an OnLoad that parses TIER nodes replaces them for every instance. Rung 0 is
        /// always eligible in ApplyTier.
        /// </summary>
        private static string[] _ladTech =
            { "start", "gnc_postWarAvionics", "gnc_avionicsPrototypes", "gnc_earlyAvionics", "gnc_basicAvionics", "gnc_interplanetaryAvionics", "comp_digitalGuidanceComputer", "comp_realTimeFlightComputer", "comp_networkedAvionics", "comp_multiplyRedundantFlightComputer", "comp_distributedAvionicsBus", "comp_softwareDefinedFlightControl", "comp_interoperableAvionicsStandard", "comp_commercialOffTheShelfAvionics" };
        /// <summary>
        /// Hardware mass factor per rung. It falls along the ladder, and ApplyTier picks the lowest
        /// value among researched rungs.
        /// </summary>
        private static float[] _ladMass =
            { 87.99f, 87.99f, 69.712f, 59.13f, 50.153f, 42.54f, 36.082f, 30.605f, 25.959f, 22.018f, 18.675f, 15.84f, 13.436f, 11.396f };
        private static float[] _ladPower =
            { 56.415f, 56.415f, 47.851f, 40.587f, 34.426f, 29.2f, 24.767f, 21.007f, 17.818f, 15.113f, 12.819f, 10.873f, 9.222f, 7.822f };
        /// <summary>
        /// Unlike mass and power, the cost factor rises through the middle rungs before it falls.
        /// </summary>
        private static float[] _ladCost =
            { 48.12f, 48.12f, 51.56f, 54.13f, 56.84f, 59.68f, 62.67f, 65.8f, 58.85f, 47.08f, 37.67f, 30.13f, 24.11f, 19.29f };
        /// <summary>
        /// Unguided core per rung: mass in kg (divided by 1000 to get tonnes), power in watts, cost
        /// in funds, and density in t/m³.
        /// </summary>
        private static float[] _ladScMass =
            { 48f, 33f, 17f, 4f, 1.5f, 1f, 0.81f, 0.73f, 0.66f, 0.59f, 0.53f, 0.48f, 0.43f, 0.39f };
        private static float[] _ladScPower =
            { 100f, 50f, 25f, 0.15f, 0.1f, 0.09f, 0.081f, 0.073f, 0.066f, 0.059f, 0.053f, 0.048f, 0.043f, 0.039f };
        private static float[] _ladScCost =
            { 3f, 6f, 8f, 10f, 12f, 12f, 12f, 12f, 10f, 9f, 8.1f, 7.3f, 6.6f, 5.9f };
        private static float[] _ladScDensity =
            { 3.35f, 2.4f, 1.4f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f, 0.5f };
        /// <summary>
        /// Axial thrust for the unguided core is allowed from rung 6 onward.
        /// </summary>
        private static bool[] _ladScAxial =
            { false, false, false, false, false, false, true, true, true, true, true, true, true, true };
        /// <summary>
        /// The science container is kept from rung 4 onward. Below that, OnStartFinished removes it
        /// in flight.
        /// </summary>
        private static bool[] _ladHasSci =
            { false, false, false, false, true, true, true, true, true, true, true, true, true, true };
        /// <summary>
        /// kOS disk size, cost per unit, mass per unit and EC per instruction, per rung.
        /// </summary>
        private static float[] _ladKosDisk =
            { 500f, 500f, 500f, 500f, 500f, 5120f, 10240f, 20480f, 51200f, 102400f, 204800f, 307200f, 409600f, 512000f };
        private static float[] _ladKosCostFactor =
            { 0.1f, 0.1f, 0.1f, 0.1f, 0.1f, 0.01f, 0.005f, 0.0025f, 0.001f, 0.0005f, 0.00025f, 0.0001f, 0.0001f, 0.0001f };
        private static float[] _ladKosMassFactor =
            { 0.0001f, 0.0001f, 0.0001f, 0.0001f, 0.0001f, 0.0000005f, 0.0000002f, 0.0000001f, 0.00000005f, 0.000000005f, 0.000000002f, 0.000000001f, 0.0000000005f, 0.0000000002f };
        private static float[] _ladKosEcPerInstr =
            { 0.000001f, 0.000001f, 0.000004f, 0.000002f, 0.000001f, 0.0000004f, 0.0000002f, 0.0000001f, 0.00000008f, 0.00000004f, 0.00000001f, 0.00000001f, 0.00000001f, 0.00000001f };

        /// <summary>
        /// The first four entries equal the unshielded ones, but their shielded tech is empty, so
        /// ApplyShieldedTier never picks them.
        /// </summary>
        private static float[] _ladShMass =
            { 87.99f, 87.99f, 69.712f, 59.13f, 55.168f, 46.794f, 39.69f, 33.665f, 28.554f, 24.22f, 20.543f, 17.424f, 14.779f, 12.536f };
        private static float[] _ladShCost =
            { 48.12f, 48.12f, 51.56f, 54.13f, 85.26f, 89.52f, 94.0f, 98.7f, 88.28f, 70.62f, 56.5f, 45.2f, 36.16f, 28.93f };
        private static string[] _ladShTech =
            { "", "", "", "", "shd_basicAvionics", "shd_interplanetaryAvionics", "shd_digitalGuidanceComputer", "shd_realTimeFlightComputer", "shd_networkedAvionics", "shd_multiplyRedundantFlightComputer", "shd_distributedAvionicsBus", "shd_softwareDefinedFlightControl", "shd_interoperableAvionicsStandard", "shd_commercialOffTheShelfAvionics" };
        /// <summary>
        /// -1 means an unshielded bus cannot shut down at that rung; rungs 9 and above allow a 10%
        /// draw.
        /// </summary>
        private static float[] _ladUnshHibernate =
            { -1f, -1f, -1f, -1f, -1f, -1f, -1f, -1f, -1f, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f };

        public bool GuidanceUnlocked => Researched(guidanceTech);
        /// <summary>
        /// Every condition must hold: alive, researched, guided, not shut down and engaged.
        /// </summary>
        public bool GuidanceActive =>
            !dead && GuidanceUnlocked && guidanceEnabled && !hibernating && guidanceEngaged;
        public bool ScienceCoreMode => !guidanceEnabled;

        /// <summary>
        /// Unguided spin-stabilization: alive, unguided, allowed by the current tier and not shut
        /// down.
        /// </summary>
        public bool AxialActive => !dead && ScienceCoreMode && _scAllowAxial && !hibernating;

        /// <summary>
        /// Unguided hardware uses the tier's science-core density when that density is positive.
        /// </summary>
        private float EffectiveDensity() =>
            (!guidanceEnabled && _scDensity > 0f) ? _scDensity : avionicsDensity;

        public string GuidanceTech => guidanceTech;

        public bool CanHibernate {
            // An unguided or dead core can never shut down. A shielded bus needs any researched
            // shielded rung; an unshielded bus needs a positive ladder factor.
            get { if (dead || !guidanceEnabled) return false;
                return shieldedEnabled ? _bestShieldedIdx >= 0 : _unshHibernateFactor > 0f; }
        }
        // the hibernation factor the core actually runs at right now
        public float CurrentHibernateFactor {
            // Falls back to the ladder's unshielded factor, which is -1 when shutdown is not
            // allowed.
            get { return (shieldedEnabled && _bestShieldedIdx >= 0)
                ? hibernationFactor : _unshHibernateFactor; }
        }

        private bool Asleep => guidanceEnabled && CanHibernate && (hibernating || _onRails);

        private static bool KerbalismPresent { get {
            // Evaluated once per session and cached in the static field.
            if (!_kerbalismPresent.HasValue) _kerbalismPresent = AxeKerbalism.Present;
            return _kerbalismPresent.Value; } }

        // No game yet, or sandbox: everything counts as researched.
        private static bool Researched(string tech)
        {
            // Outside sandbox and a missing game, only the Available state counts; any other state
            // means not researched.
            if (string.IsNullOrEmpty(tech)) return true;
            if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.Mode == Game.Modes.SANDBOX)
                return true;
            return ResearchAndDevelopment.GetTechnologyState(tech) == RDTech.State.Available;
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);
            // With no TIER nodes, the ladders already in the static arrays (in-code or from an
            // earlier load) stay in use.
            ConfigNode[] ladder = node == null ? null : node.GetNodes("TIER");
            if (ladder == null || ladder.Length == 0) return;

            // Each TIER is validated independently; a node that fails is dropped
            // whole, so all ladder arrays stay in the same index space.
            int dropped = 0;
            // One list per ladder array. Each accepted tier appends exactly once to every list, so
            // the indices stay aligned.
            List<string> aTech = new List<string>();
            List<float> aMass = new List<float>(), aPower = new List<float>();
            List<float> aCost = new List<float>(), aScMass = new List<float>();
            List<float> aScPower = new List<float>(), aScCost = new List<float>();
            List<float> aScDensity = new List<float>();
            List<bool> aScAxial = new List<bool>(), aHasSci = new List<bool>();
            List<float> aKosDisk = new List<float>(), aKosCost = new List<float>();
            List<float> aKosMass = new List<float>(), aKosInstr = new List<float>();
            List<float> aShMass = new List<float>(), aShCost = new List<float>();
            List<string> aShTech = new List<string>();
            List<float> aUnshHib = new List<float>();
            foreach (ConfigNode n in ladder)
            {
                // A tier without a tech id cannot be gated and is dropped.
                string tech = n.GetValue("tech");
                if (string.IsNullOrEmpty(tech))
                {
                    dropped++;
                    continue;
                }

                // The five required factors start at 0, so a missing key fails the positivity
                // check below.
                float fMass = 0f, fPower = 0f, fScMass = 0f, fScPower = 0f, fScDensity = 0f;
                bool scAxial = false;
                n.TryGetValue("massFactor", ref fMass);
                n.TryGetValue("powerFactor", ref fPower);
                n.TryGetValue("scMassFactor", ref fScMass);
                n.TryGetValue("scPowerFactor", ref fScPower);
                n.TryGetValue("scDensity", ref fScDensity);
                n.TryGetValue("scAllowAxial", ref scAxial);

                if (fMass <= 0f || fPower <= 0f || fScMass <= 0f
                    || fScPower <= 0f || fScDensity <= 0f)
                { dropped++; continue; }

                aTech.Add(tech); aMass.Add(fMass); aPower.Add(fPower);
                aScMass.Add(fScMass); aScPower.Add(fScPower);
                aScDensity.Add(fScDensity); aScAxial.Add(scAxial);

                // Optional fields default to 0; a shielded mass factor of 0 marks a rung with no
                // shielded variant.
                float fCost = 0f;
                float fScCost = 0f;
                float fKosDisk = 0f, fKosCost = 0f, fKosMass = 0f, fKosInstr = 0f;
                float fShMassFactor = 0f, fShCostFactor = 0f;
                // absent = -1 = cannot shut down
                float fUnshHib = -1f;
                bool hasSci = false;
                n.TryGetValue("costFactor", ref fCost);
                n.TryGetValue("scCostFactor", ref fScCost);
                n.TryGetValue("hasScienceContainer", ref hasSci);
                n.TryGetValue("kosDiskSpace", ref fKosDisk);
                n.TryGetValue("kosSpaceCostFactor", ref fKosCost);
                n.TryGetValue("kosSpaceMassFactor", ref fKosMass);
                n.TryGetValue("kosECPerInstruction", ref fKosInstr);
                n.TryGetValue("shMassFactor", ref fShMassFactor);
                n.TryGetValue("shCostFactor", ref fShCostFactor);
                n.TryGetValue("unshHibernateFactor", ref fUnshHib);
                // A missing shield tech becomes an empty string, and ApplyShieldedTier skips that
                // rung.
                string fShTech = n.GetValue("shTech") ?? "";

                aCost.Add(fCost); aScCost.Add(fScCost);
                aHasSci.Add(hasSci);
                aKosDisk.Add(fKosDisk);
                aKosCost.Add(fKosCost);
                aKosMass.Add(fKosMass);
                aKosInstr.Add(fKosInstr);
                aShMass.Add(fShMassFactor); aShCost.Add(fShCostFactor);
                aShTech.Add(fShTech);
                aUnshHib.Add(fUnshHib);
            }

            // If every node was dropped, the arrays are left untouched and the previous ladder
            // stays in use.
            if (aTech.Count == 0)
            {
                Debug.LogError($"[AXE][Avionics] {ladder.Length} TIER node(s) present but NONE parsed -- "
                    + "using the in-code fallback ladder. The config is being ignored. "
                    + "Most likely cause: more than one 'key = value' on a line (KSP keeps only the "
                    + "first). See design/Tree/AxeAvionicsCore.cfg and build_tree.py's config format gate.");
                return;
            }
            if (dropped > 0)
                Debug.LogWarning($"[AXE][Avionics] {dropped} of {ladder.Length} TIER node(s) were incomplete "
                    + "and dropped; the ladder is running on the remaining "
                    + $"{aTech.Count}. Every tier needs massFactor/powerFactor/scMassFactor/scPowerFactor/scDensity.");
            // Swapped in only after the whole ladder has parsed, so no array is ever left partly
            // replaced.
            _ladTech = aTech.ToArray();
            _ladMass = aMass.ToArray(); _ladPower = aPower.ToArray();
            _ladCost = aCost.ToArray();
            _ladScMass = aScMass.ToArray(); _ladScPower = aScPower.ToArray();
            _ladScCost = aScCost.ToArray(); _ladScDensity = aScDensity.ToArray();
            _ladScAxial = aScAxial.ToArray(); _ladHasSci = aHasSci.ToArray();
            _ladKosDisk = aKosDisk.ToArray(); _ladKosCostFactor = aKosCost.ToArray();
            _ladKosMassFactor = aKosMass.ToArray(); _ladKosEcPerInstr = aKosInstr.ToArray();
            _ladShMass = aShMass.ToArray(); _ladShCost = aShCost.ToArray();
            _ladShTech = aShTech.ToArray();
            _ladUnshHibernate = aUnshHib.ToArray();
        }

        // the saved wattage is what the background handler charges, so it is
        // written as the on-rails (timewarp) draw
        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);
            // The third argument creates the key if it is missing. This overwrites the live value
            // that KSPField persistence has just written.
            node.SetValue("currentWatts", ComputeWatts(true), true);
        }

        public override void OnStartFinished(StartState state)
        {
            // A core killed before the save loses its command module again on each load.
            if (dead) AxeAvionicsKill.DisableModuleCommand(part);
            // The command EC handle and the reflection bridge must be resolved before ApplyTier,
            // because ApplyKosTier needs the kOS handles.
            _commandEC = FindCommandEC();
            ResolveTankBridge();
            ApplyTier();
            ApplyShieldedTier();
            if (HighLogic.LoadedSceneIsEditor)
            {
                GameEvents.onEditorShipModified.Add(OnShipModified);
                GameEvents.onEditorShipCrewModified.Add(OnCrewModified);
                // Editor start-up is deferred by one frame; see EditorFirstFrameSetup.
                StartCoroutine(EditorFirstFrameSetup());
            }
            else
            {
                _cachedVolume = ReadProceduralVolume();
                // The mass is persisted; it is recomputed only when it is not positive, using the
                // persisted hardware volume.
                if (avionicsMass <= 0f) UpdateHardwareMass();
                StartCoroutine(FlightRestoreBatteryVolume());
                GameEvents.onStageActivate.Add(OnStage);
                GameEvents.onPartCouple.Add(OnCouple);
                GameEvents.onVesselGoOnRails.Add(GoOnRails);
                GameEvents.onVesselGoOffRails.Add(GoOffRails);
                // Tiers below the science rung remove any science container module from the part
                // in flight.
                if (!_hasScienceContainer)
                {
                    ModuleScienceContainer container = part.FindModuleImplementing<ModuleScienceContainer>();
                    if (container != null) part.RemoveModule(container);
                }
            }
            UpdateRate();
            SetGui();
        }

        private IEnumerator EditorFirstFrameSetup()
        {
            // Waits one frame so the volume read and the floor enforcement run after the same
            // frame's other start-up work, then runs the same chain as OnShipModified, minus the
            // tier re-selection.
            yield return null;
            _cachedVolume = ReadProceduralVolume();
            EnforceBoxFloor();
            RecomputeSplit(_cachedVolume);
            UpdateHardwareMass();
            PushBatteryToTank();
            UpdateRate();
            SetGui();
        }

        private void OnDestroy()
        {
            // Removes both the editor handlers and the flight handlers, whichever set was added,
            // so a destroyed module gets no callbacks.
            GameEvents.onEditorShipModified.Remove(OnShipModified);
            GameEvents.onEditorShipCrewModified.Remove(OnCrewModified);
            GameEvents.onStageActivate.Remove(OnStage);
            GameEvents.onPartCouple.Remove(OnCouple);
            GameEvents.onVesselGoOnRails.Remove(GoOnRails);
            GameEvents.onVesselGoOffRails.Remove(GoOffRails);
        }

        private void OnShipModified(ShipConstruct ship)
        {
            if (!HighLogic.LoadedSceneIsEditor) return;
            // Re-selects tiers on every ship change, so newly available research shows up in the
            // editor. The steps after it feed each other: volume, floor, split, mass, tank, rate.
            ApplyTier();
            ApplyShieldedTier();
            _cachedVolume = ReadProceduralVolume();
            EnforceBoxFloor();
            RecomputeSplit(_cachedVolume);
            UpdateHardwareMass();
            PushBatteryToTank();
            UpdateRate();
        }

        private void OnCrewModified(VesselCrewManifest manifest)
        {
            // Crew changes can switch ShouldLock's crewed-pod bypass, which the authority display
            // reads.
            if (HighLogic.LoadedSceneIsEditor) UpdateRate();
        }

        [KSPEvent]
        public void OnPartVolumeChanged(BaseEventDetails data)
        {
            // Flight ignores volume events. The guard skips the event this module sends from
            // SendVolumeChangedEvent.
            if (!HighLogic.LoadedSceneIsEditor || _sendingVolume) return;
            float newVolume;
            // The sender may store the volume as a double or as a float; both are tried, and the
            // event is ignored if neither reads.
            try { newVolume = (float)data.Get<double>("newTotalVolume"); }
            catch
            {
                try { newVolume = data.Get<float>("newTotalVolume"); }
                catch { return; }
            }
            if (newVolume <= 0f) return;
            bool changed = !Mathf.Approximately(newVolume, _cachedVolume);
            if (changed)
            {
                _cachedVolume = newVolume;
                EnforceBoxFloor();
                RecomputeSplit(_cachedVolume);
                UpdateHardwareMass();
            }
            // Pushed even when the total is unchanged, so the tank module ends on the battery
            // share rather than on the volume carried by the incoming event.
            PushBatteryToTank();
            if (changed) UpdateRate();
        }

        private void OnStage(int stage)
        {
            // Staging changes vessel dry mass, so the draw is recomputed on every stage event,
            // even when no debris check starts.
            UpdateRate();
            if (!setToDebrisOnStage || _debrisCheckRunning) return;
            // The check starts only while this part is still on the active vessel, which is the
            // vessel that is about to lose it.
            if (!FlightGlobals.ready || vessel == null || vessel != FlightGlobals.ActiveVessel) return;
            StartCoroutine(CheckRenameDebris());
        }

        // After staging, once this part ends up on a separate, idle vessel whose
        // command parts all allow it, mark that vessel as debris.
        private IEnumerator CheckRenameDebris()
        {
            _debrisCheckRunning = true;
            try
            {
                // Polls once a second for up to 10 tries. Tries spent while the part is still on
                // the active vessel or in pre-launch are used up without effect; if all 10 pass,
                // the vessel stays unchanged.
                for (int tries = 0; tries < DebrisCheckTries; tries++)
                {
                    yield return new WaitForSeconds(1f);
                    if (part == null) yield break;
                    Vessel v = part.vessel;
                    if (v == null) yield break;
                    if (!FlightGlobals.ready || FlightGlobals.ActiveVessel == null || !v.loaded
                        || v.parts.Count == 0 || v == FlightGlobals.ActiveVessel
                        || v.situation == Vessel.Situations.PRELAUNCH)
                        continue;
                    // A command part that carries this module with the flag off stops the check
                    // without marking. Command parts without this module do not block it.
                    foreach (Part p in v.Parts)
                    {
                        if (p.FindModuleImplementing<ModuleCommand>() == null) continue;
                        ModuleAxeAvionics other = p.FindModuleImplementing<ModuleAxeAvionics>();
                        if (other != null && !other.setToDebrisOnStage) yield break;
                    }
                    v.vesselType = VesselType.Debris;
                    yield break;
                }
            }
            finally
            {
                // Runs on every yield break and on normal exit, so a later staging can start a
                // fresh check.
                _debrisCheckRunning = false;
            }
        }

        private void GoOnRails(Vessel v) => RailChange(v, true);
        private void GoOffRails(Vessel v) => RailChange(v, false);

        private void RailChange(Vessel v, bool onRails)
        {
            // Rail events fire for every vessel, so only this module's own vessel changes the
            // flag.
            if (vessel != v) return;
            _onRails = onRails;
            UpdateRate();
        }

        private void Update()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            // Throttled to one pass per second of game time; OnCouple resets the threshold to
            // force the next pass.
            if (Time.time < _nextFlightRecalc) return;
            _nextFlightRecalc = Time.time + 1f;
            EvaluateAutoGuidance();
            UpdateRate();
        }

        private ModuleResource FindCommandEC()
        {
            // Returns the first EC input of the command module, or null when the part has no
            // command module or no EC input.
            ModuleCommand command = part.FindModuleImplementing<ModuleCommand>();
            List<ModuleResource> inputs = command?.resHandler?.inputResources;
            if (inputs == null) return null;
            foreach (ModuleResource res in inputs)
                if (res != null && res.id == PartResourceLibrary.ElectricityHashcode) return res;
            return null;
        }

        // Tank, procedural shape and kOS modules are found by type name and
        // driven through reflection so none of those mods is a hard dependency.
        private void ResolveTankBridge()
        {
            // Modules are matched by exact class name, and only the first match of each name is
            // kept.
            const BindingFlags Flat = BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy;
            foreach (PartModule pm in part.Modules)
            {
                Type type = pm.GetType();
                string typeName = type.Name;
                if (_rfPM == null && typeName == "ModuleFuelTanks")
                {
                    _rfPM = pm;
                    _rfCalcMass = type.GetMethod("CalculateMass", BindingFlags.Instance | BindingFlags.Public);
                    _rfMassField = type.GetField("mass", Flat);
                }
                else if (_procPM == null && typeName == "ProceduralPart")
                {
                    _procPM = pm;
                    _procVolumeProp = type.GetProperty("Volume", Flat);
                    _procMinVolumeField = type.GetField("volumeMin", Flat);
                    _procCurShapeProp = type.GetProperty("CurrentShape", Flat);
                    _procSeekVolumeMethod = type.GetMethod("SeekVolume", BindingFlags.Instance | BindingFlags.Public);
                }
                else if (_rotPM == null && typeName == "ModuleROTank")
                {
                    _rotPM = pm;
                    _rotVolumeProp = type.GetProperty("Volume", Flat);
                }
                else if (_kosPM == null && typeName == "kOSProcessor")
                {
                    _kosPM = pm;
                    _kosDiskSpaceField = type.GetField("diskSpace", Flat);
                    _kosBaseDiskSpaceField = type.GetField("baseDiskSpace", Flat);
                    _kosDiskSpaceCostFactorField = type.GetField("diskSpaceCostFactor", Flat);
                    _kosDiskSpaceMassFactorField = type.GetField("diskSpaceMassFactor", Flat);
                    _kosEcPerInstructionField = type.GetField("ECPerInstruction", Flat);
                }
            }
        }

        private void ApplyKosTier()
        {
            if (_kosPM == null) return;
            try
            {
                int disk = Mathf.RoundToInt(_kosDiskSpace);
                _kosBaseDiskSpaceField?.SetValue(_kosPM, disk);
                // The base disk size is always set, but the current disk is only raised to it and
                // never shrunk.
                if (_kosDiskSpaceField != null && (int)_kosDiskSpaceField.GetValue(_kosPM) < disk)
                    _kosDiskSpaceField.SetValue(_kosPM, disk);
                _kosDiskSpaceCostFactorField?.SetValue(_kosPM, _kosSpaceCostFactor);
                _kosDiskSpaceMassFactorField?.SetValue(_kosPM, _kosSpaceMassFactor);
                _kosEcPerInstructionField?.SetValue(_kosPM, _kosEcPerInstruction);
            }
            catch { }
        }

        private float ReadProceduralVolume()
        {
            // A procedural part takes priority over the ROTank module; with neither, or a failed
            // read, the cached volume is returned.
            PartModule pm = _procPM ?? _rotPM;
            PropertyInfo prop = _procPM != null ? _procVolumeProp : _rotVolumeProp;
            if (pm == null || prop == null) return _cachedVolume;
            try { return Convert.ToSingle(prop.GetValue(pm, null)); }
            catch { return _cachedVolume; }
        }

        // Keeps the procedural box at least large enough for the reserved battery
        // (and the fixed unguided hardware).
        private void EnforceBoxFloor()
        {
            // Guided floor: 0.003 m³. Unguided floor with rung 1: 33 / 1000 / 2.4 = 0.01375 m³
            // plus 0.0015 m³, giving 0.01525 m³.
            if (!HighLogic.LoadedSceneIsEditor || _enforcingFloor) return;
            if (_procPM == null || _procMinVolumeField == null) return;
            float floor = (guidanceEnabled ? 0f : FixedUnguidedHwVolume()) + EnduranceFloorVolume();
            _enforcingFloor = true;
            try
            {
                _procMinVolumeField.SetValue(_procPM, floor);
                // Asks the current shape to recompute its dimension limits so the new minimum
                // volume takes effect.
                object shape = _procCurShapeProp?.GetValue(_procPM, null);
                if (shape != null)
                    shape.GetType().GetMethod("AdjustDimensionBounds",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.FlattenHierarchy)
                        ?.Invoke(shape, Array.Empty<object>());
                // The box is resized only when it is more than 0.1 L below the floor; afterwards
                // the volume is re-read, because the shape may not land exactly on the target.
                if (_procSeekVolumeMethod != null && floor - _cachedVolume > 0.0001f)
                {
                    SeekVolume(floor);
                    _cachedVolume = ReadProceduralVolume();
                }
            }
            catch { }
            finally { _enforcingFloor = false; }
        }

        private void SeekVolume(float targetVolume)
        {
            try
            {
                // Supports both a one-parameter and a two-parameter SeekVolume signature; the
                // second argument is passed as 1.
                object[] args = _procSeekVolumeMethod.GetParameters().Length == 1
                    ? new object[] { targetVolume }
                    : new object[] { targetVolume, 1 };
                _procSeekVolumeMethod.Invoke(_procPM, args);
            }
            catch { }
        }

        // best researched tier = the lightest hardware among researched rungs
        private void ApplyTier()
        {
            // Rung 0 is the starting choice whether or not it is researched. Ties on mass go to
            // the later rung (<=). Example with the in-code ladder: research through
            // gnc_earlyAvionics selects rung 3, with mass factor 59.13 and power factor 40.587.
            int best = 0;
            for (int i = 1; i < _ladTech.Length; i++)
                if (Researched(_ladTech[i]) && _ladMass[i] <= _ladMass[best]) best = i;
            _massFactor = _ladMass[best];
            _powerFactor = _ladPower[best];
            _costFactor = _ladCost[best];
            _scMassFactor = _ladScMass[best];
            _scPowerFactor = _ladScPower[best];
            _scCostFactor = _ladScCost[best];
            _scDensity = _ladScDensity[best];
            _scAllowAxial = _ladScAxial[best];
            _hasScienceContainer = _ladHasSci[best];
            _kosDiskSpace = _ladKosDisk[best];
            _kosSpaceCostFactor = _ladKosCostFactor[best];
            _kosSpaceMassFactor = _ladKosMassFactor[best];
            _kosEcPerInstruction = _ladKosEcPerInstr[best];
            _unshHibernateFactor = _ladUnshHibernate[best];
            ApplyKosTier();
        }

        private void ApplyShieldedTier()
        {
            // -1 means no researched shielded rung. Rungs with a non-positive mass factor or an
            // empty tech are skipped; among the rest, the lightest wins, with ties going to the
            // later rung.
            int best = -1;
            for (int i = 0; i < _ladTech.Length; i++)
            {
                if (_ladShMass[i] <= 0f) continue;
                string tech = (_ladShTech != null && i < _ladShTech.Length) ? _ladShTech[i] : null;
                if (string.IsNullOrEmpty(tech) || !Researched(tech)) continue;
                if (best == -1 || _ladShMass[i] <= _ladShMass[best]) best = i;
            }
            _bestShieldedIdx = best;
            if (best >= 0)
            {
                _shMassFactor = _ladShMass[best];
                _shCostFactor = _ladShCost[best];
            }
        }

        /// <summary>
        /// Diagnostic summary of the shielded rungs that are eligible to be chosen. With the
        /// in-code ladder it lists 10 of them, indices 4 to 13.
        /// </summary>
        internal static string ShieldedLadderReport()
        {
            var indices = new System.Collections.Generic.List<string>();
            for (int i = 0; i < _ladShTech.Length && i < _ladShMass.Length; i++)
                if (_ladShMass[i] > 0f && !string.IsNullOrEmpty(_ladShTech[i]))
                    indices.Add(i + ":" + _ladShTech[i]);
            return "shieldedTiers=" + indices.Count + " gates=[" + string.Join(", ", indices.ToArray()) + "]";
        }

        internal static string HibernateLadderReport()
        {
            int unsh = -1; float unshFactor = 0f;
            // Finds the first rung with a positive unshielded shutdown factor and the first
            // eligible shielded rung. The "expect" values in the text match the in-code ladder (9
            // and 4).
            for (int i = 0; i < _ladUnshHibernate.Length; i++) if (_ladUnshHibernate[i] > 0f) { unsh = i; unshFactor = _ladUnshHibernate[i]; break; }
            int sh = -1;
            for (int j = 0; j < _ladShTech.Length && j < _ladShMass.Length; j++)
                if (_ladShMass[j] > 0f && !string.IsNullOrEmpty(_ladShTech[j])) { sh = j; break; }
            string unshTech = (unsh >= 0 && unsh < _ladTech.Length) ? _ladTech[unsh] : "none";
            string gnTech = (sh >= 0 && sh < _ladShTech.Length)  ? _ladShTech[sh]  : "none";
            return $"shutdownStarts unshielded={unsh} (expect 9, {unshTech}) depth={unshFactor.ToString("0.###")} "
                + $"| shielded={sh} (expect 4, {gnTech}) "
                + "| scienceCore=never";
        }

        // the player's shielded choice plus a researched shielded tier
        public bool ShieldedActive => shieldedEnabled && _bestShieldedIdx >= 0;

        private float ThermalArea()
        {
            float volume = _cachedVolume > 0f ? _cachedVolume : hwVolume + battVolume;
            if (!(volume > 0f)) return 0f;
            return 6f * Mathf.Pow(volume, 0.6666667f);
        }

        private float ResolveThermalK() => ResolveThermalK(ShieldedActive, thermalKStandard, thermalKDeepSpace);

        // best researched MLI coefficient for the bus kind, never above the base value
        public static float ResolveThermalK(bool deepSpace, float kStandard, float kDeepSpace)
        {
            // The base is the deep-space value when deepSpace is true; a researched MLI entry
            // replaces it only when it is lower, so the result never exceeds the base.
            float k = deepSpace ? kDeepSpace : kStandard;
            float[] ladder = deepSpace ? _mliK : _mliKStandard;
            for (int i = 0; i < _mliTech.Length; i++)
                if (Researched(_mliTech[i]) && ladder[i] < k) k = ladder[i];
            return k;
        }

        public static double HeliocentricDistance(CelestialBody body)
        {
            CelestialBody sun = Planetarium.fetch?.Sun;
            // Returns 0 for a null body or the sun itself. Otherwise it walks up at most 16
            // parents to the body that orbits the sun and returns that body's semi-major axis, not
            // its current distance.
            if (body == null || sun == null || body == sun) return 0d;
            CelestialBody cur = body;
            for (int depth = 0; depth < 16 && cur.referenceBody != null && cur.referenceBody != sun; depth++)
                cur = cur.referenceBody;
            if (cur?.orbit == null) return 0d;
            return cur.orbit.semiMajorAxis;
        }

        private static double SkyFraction(double bodyRadius, double distFromCentre)
        {
            // Fraction of the whole sky a sphere covers: half of (1 − cos of its angular radius).
            // At twice the radius: 0.5 × (1 − √0.75) ≈ 0.067. At or inside the surface, half the
            // sky counts as covered.
            if (bodyRadius <= 0d || distFromCentre <= bodyRadius) return 0.5;
            double ratio = bodyRadius / distFromCentre;
            return 0.5 * (1d - Math.Sqrt(1d - ratio * ratio));
        }

        // fraction of the radiator's setpoint loss that is not covered by sunlight,
        // planetary IR or atmospheric coupling, clamped to [0, 1]
        public static float ThermalDeficit(double sunDist, double sunlitFraction, CelestialBody body,
            double distFromBodyCentre, float irFrac, float setpointK)
        {
            // Solar input is normalized to the home body's orbit. In full sun at twice the home
            // distance with no nearby body, solar = 0.25 and the deficit is 0.75. Without a home
            // orbit, or at zero distance, the deficit is 0.
            if (Planetarium.fetch?.Home?.orbit == null) return 0f;
            double homeSma = Planetarium.fetch.Home.orbit.semiMajorAxis;
            if (homeSma <= 0d || sunDist <= 0d) return 0f;
            sunlitFraction = Math.Max(0d, Math.Min(1d, sunlitFraction));
            double solar = sunlitFraction * homeSma * homeSma / (sunDist * sunDist);
            double ir = 0d;
            if (body != null && body != Planetarium.fetch.Sun && distFromBodyCentre > 0d)
            {
                double bodySun = HeliocentricDistance(body);
                // If the parent lookup fails, the vessel's own sun distance stands in for the
                // body's.
                if (bodySun <= 0d) bodySun = sunDist;
                if (bodySun > 0d)
                    ir = SkyFraction(body.Radius, distFromBodyCentre) * irFrac * (homeSma * homeSma / (bodySun * bodySun));
            }
            double deficit = 1d - solar - ir;
            if (body != null && setpointK > 0f && distFromBodyCentre > 0d)
            {
                double altitude = distFromBodyCentre - body.Radius;
                double coupling = AtmosphericCoupling(body, altitude);
                if (coupling > 0d)
                {
                    double ratio = body.GetTemperature(altitude) / setpointK;
                    // The deficit against the air is 1 − (T_air / setpoint)^4, clamped to [0, 1];
                    // air at the setpoint gives 0. The radiative deficit is then blended towards
                    // that value in proportion to the coupling.
                    double airDeficit = Math.Max(0d, Math.Min(1d, 1d - ratio * ratio * ratio * ratio));
                    deficit += (airDeficit - deficit) * coupling;
                }
            }
            if (deficit <= 0d) return 0f;
            if (deficit >= 1d) return 1f;
            return (float)deficit;
        }

        public static double AtmosphericCoupling(CelestialBody body, double altitude)
        {
            // Outside the atmosphere, or on an airless body, the coupling is 0. Negative altitude
            // is treated as sea level.
            if (body == null || !body.atmosphere) return 0d;
            if (altitude < 0d) altitude = 0d;
            if (altitude > body.atmosphereDepth) return 0d;
            double density = body.GetDensity(body.GetPressure(altitude), body.GetTemperature(altitude));
            if (!(density > 0d)) return 0d;
            // The three branches meet: at density 0.0625 both give a leak of 0.5, and at 0.25 both
            // give 0.25. Example: density 0.01 gives a leak of 1 − 0.316 = 0.684 and a coupling of
            // 0.316.
            double leak = density < 0.0625 ? 1d - Math.Sqrt(Math.Sqrt(density))
                : density < 0.25 ? 0.75 - Math.Sqrt(density)
                : 0.0625 / density;
            if (leak <= 0d) return 1d;
            if (leak >= 1d) return 0d;
            return 1d - leak;
        }

        // orbit-averaged sunlit fraction for a circular orbit of the vessel's SMA
        public static double SunlitFraction(Vessel v)
        {
            // Computed from the orbit's semi-major axis and the sun's angle to the orbit plane,
            // not from the vessel's actual position. Orbiting the sun, or at or below the surface
            // radius, returns full sun.
            Orbit orbit = v?.orbit;
            CelestialBody body = v?.mainBody;
            CelestialBody sun = Planetarium.fetch?.Sun;
            if (orbit == null || body == null || sun == null || body == sun) return 1d;
            double sma = orbit.semiMajorAxis;
            double radius = body.Radius;
            if (sma <= radius || radius <= 0d) return 1d;
            double ratio = radius / sma;
            double sinBeta = 1d;
            Vector3d normal = orbit.GetOrbitNormal().xzy;
            if (normal.sqrMagnitude > 0d)
            {
                Vector3d toSun = sun.position - body.position;
                if (toSun.sqrMagnitude > 0d)
                {
                    // This cosine against the orbit normal is the sine of the sun's angle to the
                    // orbit plane. Once it reaches R / a, the shadow never crosses the orbit.
                    double cosAngle = Vector3d.Dot(normal.normalized, toSun.normalized);
                    if (Math.Abs(cosAngle) >= ratio) return 1d;
                    sinBeta = Math.Sqrt(Math.Max(0d, 1d - cosAngle * cosAngle));
                }
            }
            if (sinBeta <= 0d) return 1d;
            // Example: the sun in the orbit plane with a = 2R gives x = √3R / 2R ≈ 0.866 and acos
            // = π/6, so 1/6 of the orbit is in shadow and the sunlit fraction is 0.833.
            double x = Math.Sqrt(Math.Max(0d, sma * sma - radius * radius)) / (sma * sinBeta);
            if (x >= 1d) return 1d;
            if (x < -1d) x = -1d;
            return 1d - Math.Acos(x) / Math.PI;
        }

        public static bool InShadow(Vessel v)
        {
            CelestialBody sun = Planetarium.fetch?.Sun;
            CelestialBody body = v?.mainBody;
            if (sun == null || body == null || body == sun) return false;
            // Cylindrical shadow test: the vessel is shadowed when the body lies between it and
            // the sun and the body centre is less than one radius from the sun line.
            Vector3d pos = v.GetWorldPos3D();
            Vector3d toSun = sun.position - pos;
            Vector3d toBody = body.position - pos;
            double sunDist = toSun.magnitude;
            double bodyDist = toBody.magnitude;
            if (sunDist <= 0d || bodyDist <= 0d) return false;
            Vector3d sunDir = toSun / sunDist;
            double along = Vector3d.Dot(toBody, sunDir);
            if (along <= 0d) return false;
            return (toBody - sunDir * along).magnitude < body.Radius;
        }

        public static float VesselDeficit(Vessel v, float irFrac, float setpointK)
        {
            if (v == null || Planetarium.fetch?.Sun == null) return 0f;
            // Uses the instantaneous shadow state (0 or 1), not the orbit average from
            // SunlitFraction.
            Vector3d pos = v.GetWorldPos3D();
            double sunDist = (pos - Planetarium.fetch.Sun.position).magnitude;
            double bodyDist = v.mainBody != null ? (pos - v.mainBody.position).magnitude : 0d;
            return ThermalDeficit(sunDist, InShadow(v) ? 0d : 1d, v.mainBody, bodyDist, irFrac, setpointK);
        }

        // advances the bus temperature towards its equilibrium; returns the heater
        // watts needed to hold tMin once the bus would fall below it
        public static float StepThermal(float deficit, float area, float k, double massKg, float specHeat,
            float tSet, float tMin, double dt, ref double tRef)
        {
            // Zero area, a zero coefficient or a zero setpoint means no heat exchange: the
            // temperature snaps to the setpoint and no heater is needed.
            if (area <= 0f || k <= 0f || tSet <= 0f)
            {
                tRef = tSet;
                return 0f;
            }
            if (tRef <= 0d) tRef = tSet;
            float conductance = k * area;
            // Equilibrium is tSet × (1 − deficit)^0.25. The relaxation time is heat capacity over
            // the linearized conductance 4kA / tSet, and the temperature moves by 1 − e^(−dt/τ) of
            // the gap each step.
            double tEq = tSet * Math.Pow(Math.Max(0d, 1d - deficit), 0.25);
            double heatCapacity = Math.Max(1d, massKg) * Math.Max(1d, specHeat);
            double linear = 4d * conductance / tSet;
            double tau = linear > 0d ? heatCapacity / linear : 0d;
            double blend = (tau > 0d && dt > 0d) ? 1d - Math.Exp(-dt / tau) : 1d;
            tRef = tRef + (tEq - tRef) * blend;
            if (tRef >= tMin) return 0f;
            tRef = tMin;
            // Heater power holds tMin against the remaining loss. With deficit 1, k = 42 and area
            // 1.5 m²: 63 × (273/293)^4 ≈ 63 × 0.754 ≈ 47.5 W.
            float watts = conductance * (Mathf.Pow(tMin / tSet, 4f) - Mathf.Max(0f, 1f - deficit));
            return watts > 0f ? watts : 0f;
        }

        /// <summary>
        /// Only a live, guided core with an active shielded bus grants a SAS level.
        /// </summary>
        public bool ProvidesAttitudeReference => !dead && guidanceEnabled && ShieldedActive;
        private void ApplyAttitudeReference()
        {
            // The SAS module is cached on first use; a part without one is left untouched.
            if (_sas == null) _sas = part.FindModuleImplementing<ModuleSAS>();
            if (_sas != null) _sas.targetSASServiceLevel = ProvidesAttitudeReference ? fullSasLevel : 0;
        }

        public bool ShieldedUnlocked => _bestShieldedIdx >= 0;

        /// <summary>
        /// Each of these picks the shielded value while ShieldedActive holds, and the standard
        /// value otherwise.
        /// </summary>
        private float EffectiveMassFactor() => ShieldedActive ? _shMassFactor : _massFactor;
        private float EffectiveCostFactor() => ShieldedActive ? _shCostFactor : _costFactor;
        private float EffectiveMassConstant() => ShieldedActive ? shMassConstant : massConstant;
        private float EffectiveCostConstant() => ShieldedActive ? shCostConstant : costConstant;
        private float EffectivePowerConstant() => ShieldedActive ? shPowerConstant : powerConstant;

        private float FixedUnguidedHwVolume() =>
            EffectiveDensity() > 0f ? (_scMassFactor / 1000f) / EffectiveDensity() : 0f;

        // Default stays 75/25, but an explicit ratio passes straight through.
        private void RecomputeSplit(float v)
        {
            // growth of the box beyond the committed total goes to the free share
            float upsize = hasExplicitSplit ? Mathf.Max(0f, v - desiredTotalVolume) : 0f;
            // Unguided cores have fixed hardware, and the battery takes the requested share plus
            // any growth, up to the remaining volume. Example of the explicit guided case:
            // requested battery 0.02, hardware 0.05, committed total 0.1, box now 0.12; growth
            // 0.02 goes to hardware, giving 0.02 / 0.07, with 0.03 left empty.
            if (!guidanceEnabled)
            {
                hwVolume = FixedUnguidedHwVolume();
                battVolume = hasExplicitSplit
                    ? Mathf.Min(desiredBattVolume + upsize, Mathf.Max(0f, v - hwVolume))
                    : Mathf.Max(0f, v - hwVolume);
            }
            else if (!hasExplicitSplit)
            {
                // Default guided split: a 0.1 m³ box gives 0.025 m³ of battery and 0.075 m³ of
                // hardware.
                battVolume = 0.25f * v;
                hwVolume = 0.75f * v;
            }
            else
            {
                battVolume = Mathf.Min(desiredBattVolume, v);
                hwVolume = Mathf.Min(desiredHwVolume + upsize, Mathf.Max(0f, v - battVolume));
            }
            // Floors beat the player's ask.
            battVolume = Mathf.Max(battVolume, EnduranceFloorVolume());
            // After the floor is applied, the battery is capped at the box and the hardware is
            // trimmed to what remains, so their sum never exceeds v.
            battVolume = Mathf.Min(battVolume, v);
            hwVolume = Mathf.Max(0f, Mathf.Min(hwVolume, v - battVolume));
        }

        private float EnduranceFloorVolume() => guidanceEnabled ? GuidedReservedVolume : UnguidedReservedVolume;

        private void UpdateHardwareMass()
        {
            if (guidanceEnabled)
            {
                // Mass in tonnes is turned into kilograms before the inverse polynomial.
                avionicsMass = hwVolume * EffectiveDensity();
                float shieldingDeficit = avionicsMass;
                if (ShieldedActive)
                {
                    // fixed-point: shielding mass depends on the hardware mass it encloses
                    for (int sweep = 0; sweep < 4; sweep++)
                        shieldingDeficit = avionicsMass
                            - Mathf.Pow(shieldingDeficit, 0.6666667f) * shieldingMassFactor;
                    shieldingDeficit = Mathf.Max(0f, shieldingDeficit);
                }
                // Unshielded example: 0.5 t of hardware is 500 kg, 500 / 87.99 − 0.96 = 4.72, and
                // 4.72^(1/0.46172) ≈ 28.9 t of capacity. The cost is then (4.72 + 3.034) × 48.12 ≈
                // 373.
                capacityTons = GetInversePolynomial(
                    shieldingDeficit * 1000f, massExponent, EffectiveMassConstant(), EffectiveMassFactor());
                avionicsCost = Poly(capacityTons, costExponent, EffectiveCostConstant(), EffectiveCostFactor());
            }
            else
            {
                // Unguided cores use the tier's fixed mass and cost regardless of box size, and
                // have no capacity.
                avionicsMass = _scMassFactor / 1000f;
                avionicsCost = _scCostFactor;
                capacityTons = 0f;
            }
        }

        private void PushBatteryToTank()
        {
            // The editor only. The tank module is resized to the battery share through the same
            // volume event it listens for, then its mass is recalculated.
            if (!HighLogic.LoadedSceneIsEditor || _rfPM == null) return;
            SendVolumeChangedEvent(battVolume);
            try { _rfCalcMass?.Invoke(_rfPM, null); } catch { }
        }

        // Two frames into flight, put the battery volume back on the tank and
        // restore the stored charge, clamped into the new maximum.
        private IEnumerator FlightRestoreBatteryVolume()
        {
            // Waits two frames before restoring the battery volume on the tank.
            yield return null;
            yield return null;
            RestoreBatteryVolume();
        }

        private void RestoreBatteryVolume()
        {
            if (!HighLogic.LoadedSceneIsFlight || _rfPM == null || battVolume <= 0f) return;
            // The stored charge is captured before resizing because the resize can change the
            // amount. Afterwards the charge is clamped to the new maximum.
            PartResource ec = FindEcResource();
            double stored = ec != null ? ec.amount : -1d;
            SendVolumeChangedEvent(battVolume);
            try { _rfCalcMass?.Invoke(_rfPM, null); } catch { }
            ec = FindEcResource();
            if (ec != null && stored >= 0d) ec.amount = Math.Min(stored, ec.maxAmount);
            // Mass and readouts are refreshed, and the vessel is told it changed, so totals pick
            // up the resized tank.
            part.UpdateMass();
            UpdateMassReadouts();
            if (vessel != null)
                GameEvents.onVesselWasModified.Fire(vessel);
        }

        private PartResource FindEcResource()
        {
            if (part.Resources == null) return null;
            for (int i = 0; i < part.Resources.Count; i++)
                if (part.Resources[i]?.resourceName == EcName) return part.Resources[i];
            return null;
        }

        private void SendVolumeChangedEvent(double newVolume)
        {
            // The event carries the tank volume name and the new volume as a double; the guard
            // flag is cleared in finally even if a receiver throws.
            BaseEventDetails data = new BaseEventDetails(BaseEventDetails.Sender.USER);
            data.Set<string>("volName", "Tankage");
            data.Set<double>("newTotalVolume", newVolume);
            _sendingVolume = true;
            try { part.SendEvent("OnPartVolumeChanged", data, 0); }
            finally { _sendingVolume = false; }
        }

        public void LiveUpdateSplit(float battVolumeM3, float hwVolumeM3)
        {
            // Live drag preview: the battery is clamped to at least the floor and at most the box,
            // and the hardware gets what remains. It does not set hasExplicitSplit;
            // CommitAllocationDrag does that when the drag ends.
            float total = _cachedVolume;
            if (total <= 0f) return;
            desiredBattVolume = Mathf.Max(0f, battVolumeM3);
            desiredHwVolume = Mathf.Max(0f, hwVolumeM3);
            float floor = EnduranceFloorVolume();
            battVolume = Mathf.Clamp(Mathf.Max(desiredBattVolume, floor), 0f, total);
            hwVolume = Mathf.Clamp(desiredHwVolume, 0f, total - battVolume);
            UpdateHardwareMass();
            PushBatteryToTank();
            UpdateRate();
        }

        public void CommitAllocationDrag()
        {
            // Stores the current box as the committed total, so later growth goes to the free
            // share in RecomputeSplit.
            hasExplicitSplit = true;
            desiredTotalVolume = _cachedVolume;
            // Symmetry counterparts copy the split, but each keeps its own cached volume as its
            // committed total.
            foreach (Part clone in part.symmetryCounterparts)
            {
                ModuleAxeAvionics sym = clone.FindModuleImplementing<ModuleAxeAvionics>();
                if (sym == null) continue;
                sym.battVolume = battVolume;
                sym.hwVolume = hwVolume;
                sym.desiredBattVolume = desiredBattVolume;
                sym.desiredHwVolume = desiredHwVolume;
                sym.desiredTotalVolume = sym._cachedVolume;
                sym.hasExplicitSplit = true;
            }
            // Firing ship-modified runs OnShipModified on every instance, which rebuilds the split
            // from the committed values.
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch?.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        public void ResetAllocationToDefault()
        {
            // Clears the flag on this part and its counterparts; the ship-modified event then
            // recomputes the default split.
            foreach (Part clone in part.symmetryCounterparts)
            {
                ModuleAxeAvionics sym = clone.FindModuleImplementing<ModuleAxeAvionics>();
                if (sym != null) sym.hasExplicitSplit = false;
            }
            hasExplicitSplit = false;
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch?.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
        }

        public float CachedVolumeLiters => _cachedVolume * 1000f;
        public float FixedUnguidedHwVolumeLiters => FixedUnguidedHwVolume() * 1000f;

        private float VesselMassTons()
        {
            // Editor mass excludes the launch-clamp mass reported by the helper.
            if (HighLogic.LoadedSceneIsEditor)
                return EditorLogic.fetch?.ship == null ? 0f
                    : EditorLogic.fetch.ship.GetTotalMass()
                      - AxeControlLockerUtils.ClampMassTons(EditorLogic.fetch.ship.parts);
            if (vessel == null) return 0f;
            return (float)vessel.totalMass;
        }

        private float VesselDryMassTons()
        {
            float dryMass = 0f;
            // Sums the helper's dry mass over all parts of the editor ship or of the flight
            // vessel; with no part list, the result is 0.
            List<Part> parts = HighLogic.LoadedSceneIsEditor ? EditorLogic.fetch?.ship?.parts : vessel?.parts;
            if (parts == null) return 0f;
            for (int i = 0; i < parts.Count; i++)
            {
                Part candidate = parts[i];
                if (candidate == null) continue;
                dryMass += AxeControlLockerUtils.PartDryMassTons(candidate);
            }
            return dryMass;
        }

        /// <summary>
        /// Forward polynomial: (value^exponent + constant) × factor.
        /// </summary>
        private static float Poly(float value, float exponent, float constant, float factor) =>
            (Mathf.Pow(value, exponent) + constant) * factor;

        /// <summary>
        /// Solves (x^e + c) × f = value for x = (value / f − c)^(1/e). When value / f &lt; c, the
        /// power gives NaN, which is returned as 0 and read as a box too small for the tier.
        /// </summary>
        private static float GetInversePolynomial(float value, float exponent, float constant, float factor)
        {
            if (factor <= 0f) return 0f;
            float x = Mathf.Pow(value / factor - constant, 1f / exponent);
            return (float.IsNaN(x) || float.IsInfinity(x)) ? 0f : x;
        }

        private float EffectiveCapacityTons()
        {
            List<Part> parts = HighLogic.LoadedSceneIsEditor
                ? EditorLogic.fetch?.ship?.parts : vessel?.parts;
            if (parts == null) return capacityTons;
            // The vessel's capacity is the largest single rating, not the sum. It counts guided,
            // researched, live, awake and engaged cores, plus fixed avionics parts.
            float best = 0f;
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                if (p == null) continue;
                ModuleAxeAvionics m = p.FindModuleImplementing<ModuleAxeAvionics>();
                if (m != null && m.GuidanceActive)
                    best = Mathf.Max(best, m.capacityTons);
                ModuleAxeFixedAvionics f = p.FindModuleImplementing<ModuleAxeFixedAvionics>();
                if (f != null) best = Mathf.Max(best, f.CapacityTons);
            }
            return best;
        }

        private void UpdateAuthorityDisplay()
        {
            _overloaded = false; _bypassed = false;
            // Unguided cores have no capacity, so only the editor ratio lines are refreshed.
            if (ScienceCoreMode) {
                authorityDisplay = "n/a — unguided";
                UpdateEditorRatios();
                return;
            }
            // flight: the active vessel's controller already computed the noise this frame
            float noise;
            if (HighLogic.LoadedSceneIsFlight
                && AxeAvionicsController.Instance != null
                && vessel != null && vessel.isActiveVessel)
                noise = AxeAvionicsController.Instance.ControlNoise;
            else
            {
                float cap = EffectiveCapacityTons(), dry = VesselMassTons();
                // With no capacity but positive mass, the noise is full (1). With no mass, it is
                // 0. Otherwise the helper maps the mass-to-capacity ratio to noise.
                noise = (cap <= 0f || dry <= 0f) ? (dry > 0f ? 1f : 0f) : AxeControlLockerUtils.NoiseFor(dry / cap);
                AxeControlLockerUtils.ShouldLock(
                    HighLogic.LoadedSceneIsEditor ? EditorLogic.fetch?.ship?.parts : vessel?.parts,
                    out _, out _, out _, out _bypassed);
                // A crewed pod reported by ShouldLock overrides the noise to 0.
                if (_bypassed) noise = 0f;
            }
            _overloaded = noise > 0f;
            authorityDisplay = _bypassed ? "clean — crewed pod has control" : AxeControlLockerUtils.DescribePenalty(noise);
            // In flight, over capacity while the control locker is not armed reads as clean.
            if (noise > 0f && HighLogic.LoadedSceneIsFlight && !AxeControlLockerUtils.Armed)
                authorityDisplay = "over capacity — clean while nothing is commanded";
            if (_overloaded) authorityDisplay = AxeControlLockerUtils.Alarm(authorityDisplay);
            UpdateEditorRatios();
        }

        private void UpdateEditorRatios()
        {
            if (!HighLogic.LoadedSceneIsEditor) return;
            float cap = EffectiveCapacityTons();
            // Without capacity, or for an unguided core, both ratio lines read "n/a".
            if (cap <= 0f || ScienceCoreMode) { vesselRatioDisplay = fullTankDisplay = "n/a"; return; }
            List<Part> parts = EditorLogic.fetch?.ship?.parts;
            float dry = VesselMassTons(), full = AxeControlLockerUtils.FullTankMassTons(parts);
            vesselRatioDisplay = AxeControlLockerUtils.Verdict(dry, cap, cap, _bypassed);
            // A second verdict is shown only when full tanks weigh more than 10 kg over the
            // current mass.
            fullTankDisplay = full > dry + 0.01f ? AxeControlLockerUtils.Verdict(full, cap, cap, _bypassed) : "same as configured";
        }

        private float ComputeBaseWatts()
        {
            return TierWatts();
        }

        private float TierWatts()
        {
            // An unguided core draws the tier's fixed wattage.
            if (!guidanceEnabled) return _scPowerFactor;

            // Example: 10 t dry gives 10^0.57853 ≈ 3.789, (3.789 + 1.035) × 56.415 ≈ 272 W. An
            // empty vessel draws 0.
            float dry = VesselDryMassTons();
            if (dry <= 0f) return 0f;
            return Poly(dry, powerExponent, EffectivePowerConstant(), _powerFactor);
        }

        // While shut down or on rails, a core that can hibernate draws only its
        // hibernation fraction; thermal upkeep is always added.
        private float ComputeWatts() => ComputeWatts(_onRails);

        private float ComputeWatts(bool onRails)
        {
            // A dead core draws nothing, not even the heater.
            if (dead) return 0f;
            float thermal = thermalWatts;
            // Example: the 272 W core above, shielded and shut down, draws 272 × 0.05 ≈ 13.6 W
            // plus the heater.
            if (guidanceEnabled && CanHibernate && (hibernating || onRails))
                return TierWatts() * CurrentHibernateFactor + thermal;
            return ComputeBaseWatts() + thermal;
        }

        private void UpdateRate()
        {
            // The SAS level and the thermal coefficient are refreshed first. In the editor, the
            // as-built coefficient follows current research on every pass.
            ApplyAttitudeReference();
            if (HighLogic.LoadedSceneIsEditor) asBuiltThermalK = ResolveThermalK();
            // The editor brings a part's mass up to date only after the frame; the readouts below
            // need it now, right after a change.
            if (HighLogic.LoadedSceneIsEditor) part.UpdateMass();

            if (_thermal == null)
                _thermal = part.FindModuleImplementing<ModuleAxeThermal>();
            if (_thermal != null)
            {
                // The thermal module gets the box's area and coefficient and reports back the
                // heater watts, which are added to the draw below.
                _thermal.area = ThermalArea();
                _thermal.SetBusThermal(asBuiltThermalK > 0 ? asBuiltThermalK : ResolveThermalK(), 0f);
                thermalWatts = _thermal.thermalWatts;
            }
            else
            {
                thermalWatts = 0;
            }

            thermalWattsDeepSpace = (asBuiltThermalK > 0 ? asBuiltThermalK : ResolveThermalK())
                                  * (_thermal != null ? _thermal.CurrentArea() : 0f)
                                  * Mathf.Pow(minK / setpointK, 4f);

            // The editor always shows the full awake draw; flight applies the shutdown and
            // on-rails reduction.
            currentWatts = HighLogic.LoadedSceneIsEditor ? ComputeBaseWatts() + thermalWatts : ComputeWatts();
            // Runs before SetGui because the capacity text reads the overload flag set here.
            UpdateAuthorityDisplay();

            // The draw passed to Kerbalism leaves out the heater watts. The command module rate
            // below includes them.
            _ecConsumption = new KeyValuePair<string, double>(EcName, -(currentWatts - thermalWatts) / 1000d);
            // with Kerbalism the draw goes through ResourceUpdate instead
            if (_commandEC != null)
                _commandEC.rate = KerbalismPresent ? 0f : currentWatts / 1000f;

            UpdateAllocationSummary();
            UpdateMassReadouts();
            SetGui();
        }

        private void UpdateAllocationSummary()
        {
            // Free volume is what the box holds beyond battery and hardware, floored at 0.
            float freeVolume = Mathf.Max(0f, _cachedVolume - battVolume - hwVolume);
            allocationSummary = $"{battVolume * 1000:F0} L batt / {hwVolume * 1000:F0} L hw / {freeVolume * 1000:F0} L empty";
        }

        private void UpdateMassReadouts()
        {
            // Total part mass is dry mass plus resources, and the battery line mirrors the tank
            // module.
            float dry = AxeControlLockerUtils.PartDryMassTons(part);
            float resources = part.GetResourceMass();
            batteryMass = ReadTankMass();
            totalPartMass = dry + resources;
        }

        private float ReadTankMass()
        {
            // Reads the tank module's mass field; 0 when there is no tank module, no field, or the
            // conversion fails.
            if (_rfPM == null || _rfMassField == null) return 0f;
            try { return Convert.ToSingle(_rfMassField.GetValue(_rfPM)); } catch { return 0f; }
        }

        // ---------------- PAW: manual override ----------------
        [KSPEvent(guiActive = true, guiActiveEditor = true,
                  guiName = "Disengage Guidance", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public void ToggleGuidanceEngaged() => SetEngaged(!guidanceEngaged, manual: true);

        /// <summary>
        /// Action group bindings set the state one way; the PAW button toggles it.
        /// </summary>
        [KSPAction("Engage Guidance")]
        public void EngageAction(KSPActionParam param) => SetEngaged(true, manual: true);
        [KSPAction("Disengage Guidance")]
        public void DisengageAction(KSPActionParam param) => SetEngaged(false, manual: true);

        private void SetEngaged(bool value, bool manual)
        {
            // A request that does not change the state returns before any announcement or event.
            if (value == guidanceEngaged) return;
            guidanceEngaged = value;
            if (HighLogic.LoadedSceneIsFlight)
            {
                // In flight, manual and automatic disengages get different messages; the automatic
                // one reports the vessel mass against the rating.
                float m = VesselMassTons();
                if (value)
                    AxeAvionicsController.Announce(m > capacityTons && capacityTons > 0f
                        ? "Guidance engaged over capacity — control will be unreliable."
                        : "Vessel within rating. Guidance engaged.");
                else if (manual)
                    AxeAvionicsController.Announce("Guidance disengaged — attitude control lost, staging and throttle retained.");
                else
                    AxeAvionicsController.Announce(string.Format(
                        "Docked mass {0:N1} t exceeds {1:N1} t rating. Guidance disengaged — attitude locked.",
                        m, capacityTons));
            }
            // Firing the editor or vessel event lets other modules recompute; UpdateRate then
            // refreshes this module's draw and text.
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch?.ship != null)
            {
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            }
            else if (vessel != null)
            {
                GameEvents.onVesselWasModified.Fire(vessel);
            }
            UpdateRate();
        }

        // Auto guidance: engages whenever the vessel is within capacity, but only
        // disengages for overload right after a coupling.
        private void EvaluateAutoGuidance()
        {
            // Auto mode only works in flight, on a guided core with a positive rating, and with a
            // positive vessel mass.
            if (!autoGuidance || !HighLogic.LoadedSceneIsFlight || ScienceCoreMode) return;
            if (capacityTons <= 0f) return;
            float m = VesselMassTons();
            if (m <= 0f) return;
            // Re-engages whenever the mass fits the rating. It disengages only inside a
            // post-coupling window, and closes that window, so a coupling causes at most one
            // automatic disengage.
            if (!guidanceEngaged && m <= capacityTons) SetEngaged(true, manual: false);
            else if (guidanceEngaged && CoupleWindowOpen && m > capacityTons)
            { SetEngaged(false, manual: false); _coupleWindowUntil = -1f; }
        }

        // Coupling opens a short window so the new mass is seen a frame or two
        // after the onPartCouple event.
        private bool CoupleWindowOpen => _coupleWindowUntil > 0f && Time.unscaledTime <= _coupleWindowUntil;
        private void OnCouple(GameEvents.FromToAction<Part, Part> _)
        {
            // Opens a 3-second window measured in unscaled time, so time warp does not shorten it,
            // and forces a recalculation on the next Update.
            _coupleWindowUntil = Time.unscaledTime + CoupleWindowSec;
            _nextFlightRecalc = 0f;
        }

        private void SetGui()
        {
            // Event, action and field lookups use the method and field names as strings, so
            // renaming a member requires renaming it here too.
            BaseEvent toggleGuidance = Events["ToggleGuidance"];
            toggleGuidance.guiActive = false;
            toggleGuidance.guiActiveEditor = true;
            toggleGuidance.guiName = guidanceEnabled ? "Switch to Unguided" : "Switch to Guided";

            BaseEvent toggleShieldingGui = Events["ToggleShielding"];
            toggleShieldingGui.guiActive = false;
            toggleShieldingGui.guiActiveEditor = guidanceEnabled && ShieldedUnlocked;
            toggleShieldingGui.guiName = shieldedEnabled ? "Switch to Standard Bus" : "Switch to Deep-Space Bus";

            BaseEvent gui = Events["ToggleGuidanceEngaged"];
            gui.guiName = guidanceEngaged ? "Disengage Guidance" : "Engage Guidance";
            gui.guiActive = gui.guiActiveEditor = !ScienceCoreMode && !dead;

            BaseField autoGuidanceField = Fields["autoGuidance"];
            autoGuidanceField.guiActive = autoGuidanceField.guiActiveEditor = !ScienceCoreMode && !dead;

            BaseEvent killEvent = Events["KillEvent"];
            killEvent.guiActive = killEvent.active = canPermaDisable && !dead;

            Actions["KillAction"].active = canPermaDisable && !dead;
            Fields["dead"].guiActive = dead;

            BaseEvent hibEvent = Events["ToggleHibernation"];
            hibEvent.guiActive = CanHibernate;
            hibEvent.guiActiveEditor = CanHibernate;
            hibEvent.active = CanHibernate;
            hibEvent.guiName = hibernating ? "Activate Avionics" : "Shutdown Avionics";
            Actions["HibernateAction"].active = CanHibernate;
            // In flight, only the action that changes the state is offered; the editor offers
            // both.
            Actions["ShutdownAction"].active = CanHibernate && (!hibernating || HighLogic.LoadedSceneIsEditor);
            Actions["ActivateAction"].active = CanHibernate && (hibernating || HighLogic.LoadedSceneIsEditor);

            // Precedence: dead, unguided, shut down, then the rating. Zero capacity on a live,
            // guided, awake core reads as a box too small for the tier and is shown as an alarm.
            capacityDisplay = dead ? "none — permanently disabled"
                : ScienceCoreMode ? "n/a — unguided"
                : hibernating ? "none — shut down"
                : capacityTons > 0f
                ? (_overloaded ? string.Format("{0:N2} t — vessel {1:N2} t", capacityTons, VesselMassTons()) : string.Format("{0:N2} t", capacityTons))
                : "none — box too small for this tier";
            if (_overloaded || (!dead && !ScienceCoreMode && !hibernating && capacityTons <= 0f))
                capacityDisplay = AxeControlLockerUtils.Alarm(capacityDisplay);
            // Order of checks: dead, shut down, unguided (with or without axial thrust), guidance
            // not researched, then shielded or unshielded.
            guidanceStatus = dead ? "permanently disabled — no command, no control, no power"
                : hibernating ? "shut down — no guidance, out of the steerable-mass budget"
                : ScienceCoreMode ? (_scAllowAxial
                    ? "Unguided — axial thrust only (spin-stabilized)" : "Unguided — no steering")
                : !GuidanceUnlocked ? "Guided — guidance not yet researched (dumb)"
                : shieldedEnabled ? "Guided — Shielded — guidance active"
                : "Guided — Unshielded — guidance active";
        }

        /// <summary>
        /// Editor only. The ship-modified event reruns the tier, floor, split, mass and draw chain,
        /// because the density, fixed hardware and floor all change with the model.
        /// </summary>
        [KSPEvent(guiActive = false, guiActiveEditor = true,
                  guiName = "Switch to Unguided", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public void ToggleGuidance()
        {
            guidanceEnabled = !guidanceEnabled;
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch?.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            else UpdateRate();

            SetGui();
        }

        /// <summary>
        /// Ignored unless the core is guided and a shielded rung is researched; shielding changes
        /// the mass, cost, power constants and thermal base.
        /// </summary>
        [KSPEvent(guiActive = false, guiActiveEditor = true,
                  guiName = "Switch to Deep-Space Bus", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public void ToggleShielding()
        {
            if (!guidanceEnabled || !ShieldedUnlocked) return;
            shieldedEnabled = !shieldedEnabled;
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch?.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            else UpdateRate();

            SetGui();
        }

        /// <summary>
        /// Ignored while CanHibernate is false. Waking and shutting down both notify the vessel so
        /// the control budget is recomputed.
        /// </summary>
        [KSPEvent(guiActive = true, guiActiveEditor = true, guiName = "Shutdown Avionics",
                  groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public void ToggleHibernation()
        {
            if (!CanHibernate) return;
            hibernating = !hibernating;
            if (HighLogic.LoadedSceneIsEditor && EditorLogic.fetch?.ship != null)
                GameEvents.onEditorShipModified.Fire(EditorLogic.fetch.ship);
            else UpdateRate();

            if (vessel != null)
                GameEvents.onVesselWasModified.Fire(vessel);

            SetGui();
        }

        [KSPAction("Toggle Avionics")]
        public void HibernateAction(KSPActionParam _) => ToggleHibernation();

        // One-way shutdown/wake pair for action groups.
        [KSPAction("Shutdown Avionics")]
        public void ShutdownAction(KSPActionParam _) { if (!hibernating) ToggleHibernation(); }
        /// <summary>
        /// Both one-way actions call the toggle only when it would move towards the named state.
        /// </summary>
        [KSPAction("Activate Avionics")]
        public void ActivateAction(KSPActionParam _) { if (hibernating) ToggleHibernation(); }

        /// <summary>
        /// The PAW event asks for confirmation through AxeAvionicsKill before calling Kill.
        /// </summary>
        [KSPEvent(guiActive = true, guiActiveEditor = false,
                  guiName = "Disable Avionics permanently", groupName = PAWGroup, groupDisplayName = GroupDisplay)]
        public void KillEvent()
        {
            if (!canPermaDisable || dead || BlockedByCrew()) return;
            AxeAvionicsKill.ConfirmKill(new Callback(Kill));
        }

        /// <summary>
        /// The action group path skips the confirmation dialog, but keeps the crew and eligibility
        /// checks.
        /// </summary>
        [KSPAction("Disable Avionics permanently")]
        public void KillAction(KSPActionParam _)
        {
            if (!canPermaDisable || dead || BlockedByCrew()) return;
            Kill();
        }

        // a crewed part cannot be killed; say so instead of ignoring the click
        private bool BlockedByCrew()
        {
            // A part with any crew refuses, and a screen message explains why.
            if ((part.protoModuleCrew?.Count ?? 0) == 0) return false;
            ScreenMessages.PostScreenMessage("Cannot permanently disable avionics while crewed");
            return true;
        }

        private void Kill()
        {
            // The flag is set before the command module is disabled and the antenna check runs, so
            // the last-core test sees this core as dead.
            dead = true;
            AxeAvionicsKill.DisableModuleCommand(part);
            AxeAvionicsKill.KillAntennasIfLastAvionicsDead(vessel);
            UpdateRate();
            if (vessel != null)
                GameEvents.onVesselWasModified.Fire(vessel);
            AxeAvionicsController.Announce("Avionics permanently disabled.");
        }

        /// <summary>
        /// Mass and cost come entirely from this module's fields, and the FIXED change mode means
        /// they do not vary with staging situation.
        /// </summary>
        public float GetModuleMass(float defaultMass, ModifierStagingSituation sit) => avionicsMass;

        public ModifierChangeWhen GetModuleMassChangeWhen() => ModifierChangeWhen.FIXED;
        public float GetModuleCost(float defaultCost, ModifierStagingSituation sit) => avionicsCost;
        public ModifierChangeWhen GetModuleCostChangeWhen() => ModifierChangeWhen.FIXED;

        public override string GetInfo() =>
            "Unified avionics core: command, guidance, electric power, science storage and flight computer.\n\n"
            + "<b>Model</b> (chosen in the VAB, fixed at launch):\n"
            + "• <b>Guided</b> — full 3-axis control; size the box's hardware segment for the vessel mass you want to steer (shown as Capacity). Going over capacity doesn't lock control, it costs a smoothly rising power penalty instead. Needs the guidance tech to steer; until then the craft flies dumb.\n"
            + "• <b>Unguided</b> — no steering, but a fraction of the mass and almost no power; from improved avionics it permits axial-thrust spin-stabilization.\n\n"
            + "<b>Shielded</b> (Guided only, unlocked later): its own heavier/pricier hardware ladder, in exchange for being able to shut down from its own first tier, and more deeply — Unshielded only earns a shallower shutdown late in the ladder.\n\n"
            + "A crewed pod or a separate probe core always restores full control regardless of model.\n\n"
            + "<b>Power draw</b> runs live off the vehicle's <i>dry</i> mass, drawn through the vessel's normal electric charge system — an empty battery loses control the same way it would for any uncrewed probe. Draw auto-drops during timewarp for any core that can shut down.\n\n"
            + "<b>Shutdown Avionics</b> (in the VAB or in flight, once the ladder unlocks it): powers the unit down to a fraction of its draw and takes it out of the vessel's steerable-mass budget entirely — it stops steering, stops counting, and stops being charged for overload. Command, staging and throttle keep working. Build an upper stage's avionics shut down and switch it on after separation, or bind it to a staging action group.\n\n"
            + "<b>Battery/hardware/empty split</b>: drag the bar in the Avionics Core PAW section to divide the box's volume between battery and hardware; the rest is legitimately unused.\n\n"
            + "<b>Set to Debris</b>: mark a stage's avionics so, once it separates, an otherwise-idle spent stage doesn't clutter the tracking station.\n\n"
            + "<b>Science storage</b> is unlocked from Basic Avionics on; earlier tiers are pure sequencers with no onboard data storage.";

        // Kerbalism planner
        public string PlannerUpdate(List<KeyValuePair<string, double>> resources, CelestialBody body, Dictionary<string, double> environment)
        {
            // The planner uses the awake base draw, with no heater and no shutdown reduction.
            resources.Add(new KeyValuePair<string, double>(EcName, -ComputeBaseWatts() / 1000d));
            return "avionics";
        }

        public string ResourceUpdate(Dictionary<string, double> availableResources, List<KeyValuePair<string, double>> resourceChangeRequest)
        {
            // Hands Kerbalism the consumption pair built in the last UpdateRate.
            resourceChangeRequest.Add(_ecConsumption);
            return "avionics";
        }

        // Unloaded vessels: charge the saved draw, minus thermal upkeep.
        public static string BackgroundUpdate(Vessel v, ProtoPartSnapshot partSnapshot,
            ProtoPartModuleSnapshot moduleSnapshot, PartModule protoPartModule, Part protoPart,
            Dictionary<string, double> availableResources, List<KeyValuePair<string, double>> resourceChangeRequest,
            double elapsed_s)
        {
            // Reads the saved on-rails draw and heater watts from the snapshot. Missing keys count
            // as 0, and no request is added unless the difference is positive.
            if (availableResources.ContainsKey(EcName))
            {
                float watts = 0f;
                if (!moduleSnapshot.moduleValues.TryGetValue("currentWatts", ref watts)) watts = 0f;
                float thermal = 0f;
                moduleSnapshot.moduleValues.TryGetValue("thermalWatts", ref thermal);
                double draw = watts - thermal;
                if (draw > 0d)
                    resourceChangeRequest.Add(new KeyValuePair<string, double>(EcName, -draw / 1000d));
            }
            return "avionics";
        }
    }
}
