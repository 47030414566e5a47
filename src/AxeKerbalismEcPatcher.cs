/*
 * Installs the AxeKerbalismEc hooks once, on the first main-menu start, under a single Harmony ID.
 * Each target is resolved with AccessTools and handed to the Patch helper on its own, so a missing
 * or unpatchable target loses only its own conversion. The number of successful patches is logged
 * against the eight attempted.
 */
using System;
using System.Reflection;
using HarmonyLib;
using KERBALISM;
using KERBALISM.Planner;
using UnityEngine;

namespace RPAxe
{
    // Kerbalism EC-in-watts, via Harmony patches applied one patch point at a time.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class AxeKerbalismEcPatcher : MonoBehaviour
    {
        private void Start()
        {
            var h = new Harmony("rpaxe.kerbalism.ec");
            var me = typeof(AxeKerbalismEc);
            // The hooks are internal static methods, so GetMethod needs NonPublic as well as
            // Static; without it every lookup returns null and the helper installs nothing for
            // that hook.
            const BindingFlags M = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            int hits = 0;

            // Update and Render_supplies are looked up by string, so a renamed method yields a
            // null target, which Patch logs and counts as zero.
            hits += Patch(h, AccessTools.Method(typeof(SolarPanelFixer), "Update"), null,
                me.GetMethod(nameof(AxeKerbalismEc.SolarPanelFixer_Update_Postfix), M));
            // The explicit parameter types select the two-string overload of Specifics.Add; other
            // overloads stay unpatched. The same applies to the HumanReadableRate and SpacesOnCaps
            // lookups below.
            hits += Patch(h, AccessTools.Method(typeof(Specifics), nameof(Specifics.Add),
                    new Type[] { typeof(string), typeof(string) }),
                me.GetMethod(nameof(AxeKerbalismEc.Specifics_Add_Prefix), M), null);
            // The Analyze postfix and the AddContent prefix work as a pair at run time; the order
            // in which they are patched here does not matter.
            hits += Patch(h, AccessTools.Method(typeof(ResourceSimulator), nameof(ResourceSimulator.Analyze)), null,
                me.GetMethod(nameof(AxeKerbalismEc.ResourceSimulator_Analyze_Postfix), M));
            hits += Patch(h, AccessTools.Method(typeof(Panel), nameof(Panel.AddContent)),
                me.GetMethod(nameof(AxeKerbalismEc.Panel_AddContent_Prefix), M), null);
            hits += Patch(h, AccessTools.Method(typeof(SimulatedResource), nameof(SimulatedResource.Tooltip)),
                me.GetMethod(nameof(AxeKerbalismEc.SimulatedResource_Tooltip_Prefix), M),
                me.GetMethod(nameof(AxeKerbalismEc.SimulatedResource_Tooltip_Postfix), M));
            hits += Patch(h, AccessTools.Method(typeof(Telemetry), "Render_supplies"),
                me.GetMethod(nameof(AxeKerbalismEc.Telemetry_RenderSupplies_Prefix), M),
                me.GetMethod(nameof(AxeKerbalismEc.Telemetry_RenderSupplies_Postfix), M));
            hits += Patch(h, AccessTools.Method(typeof(Lib), nameof(Lib.HumanReadableRate),
                    new Type[] { typeof(double), typeof(string), typeof(string) }),
                me.GetMethod(nameof(AxeKerbalismEc.Lib_HumanReadableRate_Prefix), M), null);
            hits += Patch(h, AccessTools.Method(typeof(Lib), nameof(Lib.SpacesOnCaps),
                    new Type[] { typeof(string) }),
                me.GetMethod(nameof(AxeKerbalismEc.Lib_SpacesOnCaps_Prefix), M), null);

            // Each successful Patch call adds 1, so "8/8" means every target was found and
            // patched.
            Debug.Log($"[AXE] Kerbalism EC-in-watts: {hits}/8 patch point(s) applied.");
        }

        // A patch that no longer matches (method renamed or retyped in an update) degrades its own
        // feature with a logged warning — the rest still apply.
        private static int Patch(Harmony h, MethodBase target, MethodInfo prefix = null, MethodInfo postfix = null)
        {
            // A failed lookup returns before Harmony is touched.
            if (target == null)
            {
                Debug.LogWarning($"[AXE] Kerbalism EC: a target method was not found; skipping.");
                return 0;
            }
            try
            {
                // Only the hooks that are present are wrapped; a null side is passed as null, so
                // Harmony adds just the other.
                h.Patch(target,
                    prefix  != null ? new HarmonyMethod(prefix)  : null,
                    postfix != null ? new HarmonyMethod(postfix) : null);
                return 1;
            }
            catch (Exception e)
            {
                // The failure is logged and swallowed, so the remaining patch points are still
                // tried.
                Debug.LogError($"[AXE] Kerbalism EC patch failed for {target.DeclaringType?.Name}.{target.Name}: {e.Message}");
                return 0;
            }
        }
    }
}
