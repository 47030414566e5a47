/*
 * Permanently disabling an avionics core: the player confirms first; the core takes its part's
 * command module down with it, and when the vessel's last core is dead its antennas go silent too.
 */
using UnityEngine;

namespace RPAxe
{
    internal static class AxeAvionicsKill
    {
        /// <summary>
        /// Only the first button runs onConfirm; Cancel closes the dialog with no effect. Nothing
        /// is disabled here, so the caller does the kill inside the callback.
        /// </summary>
        internal static void ConfirmKill(Callback onConfirm)
        {
            PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                new MultiOptionDialog("AxeAvionicsKill",
                    "This core will never command, control or draw power again. This cannot be undone.",
                    "Disable avionics permanently?", HighLogic.UISkin, new Rect(0.5f, 0.5f, 320, 100),
                    new DialogGUIVerticalLayout(
                        new DialogGUIButton("Disable permanently", onConfirm),
                        new DialogGUIButton("Cancel", () => { }))),
                false, HighLogic.UISkin, true, "");
        }

        internal static void DisableModuleCommand(Part part)
        {
            // A null part, or a part with no ModuleCommand, is left alone. Otherwise both the
            // module's own isEnabled flag and the Unity component's enabled flag are cleared.
            ModuleCommand command = part?.FindModuleImplementing<ModuleCommand>();
            if (command == null) return;
            command.isEnabled = false;
            command.enabled = false;
        }

        internal static void KillAntennasIfLastAvionicsDead(Vessel v)
        {
            if (v == null) return;
            // The first pass returns on any live ModuleAxeAvionics core or any
            // ModuleAxeFixedAvionics part. So antennas go dark only when every core is dead and no
            // fixed avionics exist. A vessel with neither kind also loses its antennas.
            foreach (Part p in v.Parts)
            {
                ModuleAxeAvionics m = p.FindModuleImplementing<ModuleAxeAvionics>();
                if ((m != null && !m.dead) || p.FindModuleImplementing<ModuleAxeFixedAvionics>() != null) return;
            }
            foreach (Part p in v.Parts)
                foreach (ModuleDataTransmitter antenna in p.FindModulesImplementing<ModuleDataTransmitter>())
                {
                    antenna.isEnabled = false;
                    antenna.enabled = false;
                }
        }
    }
}
