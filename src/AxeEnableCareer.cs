/*
 * On each main-menu start, searches every loaded assembly for a RealismOverhaul main-menu patch
 * type and sets its private static career-override field to true by reflection. If the type or
 * field is missing, or anything throws, the attempt is logged and stops.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace RPAxe
{
    // On the main menu, sets RealismOverhaul's PatchMainMenu._overrideCareer flag by reflection so
    // that Career/Science can be started. Does nothing if RealismOverhaul is absent.
    [KSPAddon(KSPAddon.Startup.MainMenu, false)]
    public class AxeEnableCareer : MonoBehaviour
    {
        private void Start()
        {
            try
            {
                // Assemblies that lack the type give null and are skipped; the first assembly that
                // defines it wins.
                var patchType = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("RealismOverhaul.Harmony.PatchMainMenu"))
                    .FirstOrDefault(t => t != null);

                if (patchType == null)
                {
                    Debug.Log("[AXE] RealismOverhaul main-menu patch not found; career gate left as-is (RO absent?).");
                    return;
                }

                var field = patchType.GetField("_overrideCareer", BindingFlags.Static | BindingFlags.NonPublic);
                if (field == null)
                {
                    Debug.LogWarning("[AXE] RO PatchMainMenu._overrideCareer not found; RO internals changed. Career may stay Sandbox-only.");
                    return;
                }

                // The target instance is null because the field is static.
                field.SetValue(null, true);
                Debug.Log("[AXE] Career/Science enabled: set RealismOverhaul PatchMainMenu._overrideCareer = true.");
            }
            catch (Exception e)
            {
                Debug.LogError("[AXE] Failed to enable Career/Science via RO reflection: " + e);
            }
        }
    }
}
