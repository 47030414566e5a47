// Stand-in for the ROHeatshields plug-in: a heat shield whose type is chosen in the editor's part
// menu among its PRESETs whose tech is researched; choosing one applies it, and applying it or any
// change of the craft rebuilds the open menu. Called members only.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ROHeatshields
{
    public class ModuleROHeatshield : PartModule
    {
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Heat shield type"), UI_ChooseOption]
        public string heatShieldType = "";

        private ConfigNode[] presets = new ConfigNode[0];

        public override void OnLoad(ConfigNode node)
        {
            if (node.HasNode("PRESET"))
                presets = node.GetNodes("PRESET");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStart(StartState state)
        {
            var choose = (UI_ChooseOption)Fields["heatShieldType"].uiControlEditor;
            choose.options = presets.Where(p => !p.HasValue("techRequired") || ResearchAndDevelopment.GetTechnologyState(p.GetValue("techRequired")) == RDTech.State.Available)
                .Select(p => p.GetValue("name")).ToArray();
            choose.onFieldChanged = (field, old) => ApplyPreset(heatShieldType);
            if (heatShieldType == "")
                heatShieldType = choose.options.FirstOrDefault() ?? "";
            if (HighLogic.LoadedSceneIsEditor)
                GameEvents.onEditorShipModified.Add(OnShipModified);
        }

        private void OnDestroy() => GameEvents.onEditorShipModified.Remove(OnShipModified);

        private void OnShipModified(ShipConstruct ship) => UpdatePAW();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyPreset(string name)
        {
            heatShieldType = name;
            Debug.Log("ROHeatshields: " + part.partInfo.title + " is now " + name);
            UpdatePAW();
        }

        /// <summary>The part's open menu is built again.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdatePAW()
        {
            if (part.PartActionWindow == null)
                return;
            Debug.Log("ROHeatshields: menu of " + part.partInfo.title + " rebuilt");
            UIPartActionWindow.Spawn(part);
        }
    }
}
