/*
 * Rewrites the amount and max labels of the editor's resource slider after each UpdateItem. The
 * numbers are formatted by ROUtils.ResourceUnits.PrintAmount, called through reflection. Init runs
 * on the first postfix call and resolves the three private fields and the method. If any of them
 * is missing, _active stays false and every later call returns without touching KSP's text.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RPAxe
{
    // Formats the editor resource readouts (amount and max) with ROUtils'
    // unit-aware ResourceUnits.PrintAmount instead of vanilla's plain number.
    //
    // Soft: ResourceUnits is looked up by name (no ref on compile), every
    // reflection handle is optional, and the postfix does nothing when anything
    // is missing, leaving KSP's own text.
    [HarmonyPatch(typeof(UIPartActionResourceEditor), "UpdateItem")]
    internal static class AxeResourceEditorUnitsFix
    {
        /// <summary>
        /// _init guards against running Init twice. Once _active is false the fix stays off for the
        /// rest of the session.
        /// </summary>
        private static bool _init, _active;
        private static MethodInfo _printAmount;
        private static FieldInfo _fResource, _fAmnt, _fMax;
        private static PropertyInfo _tmpText;

        private static void Init()
        {
            _init = true;
            var t = typeof(UIPartActionResourceEditor);
            const BindingFlags F = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            _fResource = t.GetField("resource", F);
            _fAmnt = t.GetField("resourceAmnt", F);
            _fMax = t.GetField("resourceMax", F);

            var roUtils = AccessTools.TypeByName("ROUtils.ResourceUnits");
            if (roUtils != null)
            {
                // Only the overload with exactly this parameter list (double, int, int, string,
                // bool, bool) is accepted, and any other signature leaves the fix inactive.
                _printAmount = roUtils.GetMethod("PrintAmount", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(double), typeof(int), typeof(int), typeof(string), typeof(bool), typeof(bool) }, null);
            }
            _active = _printAmount != null && _fResource != null && _fAmnt != null && _fMax != null;
            if (!_active) Debug.Log("[AXE] Editor resource-unit fix inactive (ROUtils.ResourceUnits.PrintAmount or PAW fields not found).");
        }

        [HarmonyPostfix]
        internal static void Postfix(UIPartActionResourceEditor __instance)
        {
            if (!_init) Init();
            if (!_active) return;

            // Leaves the labels alone when the field holds no PartResource or the resource has no
            // definition.
            if (!(_fResource.GetValue(__instance) is PartResource r) || r.info == null) return;
            object amntField = _fAmnt.GetValue(__instance);
            object maxField = _fMax.GetValue(__instance);
            if (amntField == null || maxField == null) return;

            // The text property is taken from the amount label's runtime type and reused for the
            // max label. If the property is not found, the whole fix is turned off.
            if (_tmpText == null)
            {
                // the label's `text` property, resolved from its own type
                _tmpText = amntField.GetType().GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                if (_tmpText == null) { _active = false; return; }
            }

            int resID = r.info.id;
            _tmpText.SetValue(amntField, Format(r.amount, resID), null);
            _tmpText.SetValue(maxField, Format(r.maxAmount, resID), null);
        }

        // Two decimals below 100, none from 100 up.
        private static string Format(double amount, int resID)
        {
            // Picks the digits from the value itself. 99.5 is formatted with "F2" and 150 with
            // "F0".
            string digits = (amount < 100.0) ? "F2" : "F0";
            return (string)_printAmount.Invoke(null, new object[] { amount, resID, 3, digits, false, false });
        }
    }
}
