/*
 * Runs in each editor scene of a career game and adds a toolbar button whose on and off callbacks
 * flip the dev-parts switch. While the switch is off, an exclude filter hides parts that are both
 * experimental and researched-unpaid. While it is on, the filter is lifted and the unpaid parts
 * are marked experimental so they can be placed. On start it applies the saved state, and it
 * listens for part purchases so it can clear the experimental flag of anything bought meanwhile.
 */
using KSP.UI.Screens;

using UnityEngine;

namespace RPAxe.DevParts
{
    /// <summary>
    /// Editor-scene UI for the dev-parts switch: an appbar button; toggling refreshes
    /// the parts list so the dev parts appear/disappear immediately.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, once: false)]
    public class AxeDevPartsEditor : MonoBehaviour
    {
        // Hides the dev parts.
        static readonly EditorPartListFilter<AvailablePart> _hideDevParts =
            new EditorPartListFilter<AvailablePart>(
                "axeDevPartsFilter",
                p => !ResearchAndDevelopment.IsExperimentalPart(p) || !AxeDevParts.IsUnlockedButNotPurchased(p),
                "");
        static Texture2D _icon;
        ApplicationLauncherButton _button;
        /// <summary>
        /// Records whether the filter is registered with the part list, so it is never added or
        /// removed twice.
        /// </summary>
        bool _filterAdded;

        void Start()
        {
            // Outside career games nothing is hooked, so the removals in OnDestroy have nothing to
            // undo.
            if (!AxeDevParts.IsCareer) return;
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            GameEvents.OnPartPurchased.Add(OnPartPurchased);
            // When the launcher is already up the button is added directly; AddButton ignores a
            // second call from the ready event.
            if (ApplicationLauncher.Ready) AddButton();
            // Applies the saved switch on entering the editor, which also re-marks or unmarks the
            // unpaid parts.
            ApplyState(AxeDevParts.Enabled);
        }

        void OnDestroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            GameEvents.OnPartPurchased.Remove(OnPartPurchased);
            RemoveButton();
        }

        // A part that has just been purchased is no longer experimental.
        void OnPartPurchased(AvailablePart ap)
        {
            if (ap == null || !ResearchAndDevelopment.IsExperimentalPart(ap)) return;
            ResearchAndDevelopment.RemoveExperimentalPart(ap);
        }

        void ApplyState(bool on)
        {
            if (on) AxeDevParts.MarkAllUnpaidExperimental();
            else AxeDevParts.UnmarkAllUnpaidExperimental();
            // Dev parts are hidden only while the switch is off.
            SetFilter(!on);
            EditorPartList.Instance?.Refresh();
        }

        void SetFilter(bool hide)
        {
            var epl = EditorPartList.Instance;
            // With no part list yet, the filter is left unchanged and _filterAdded keeps its
            // value.
            if (epl == null) return;
            if (hide && !_filterAdded)
            {
                epl.ExcludeFilters.AddFilter(_hideDevParts);
                _filterAdded = true;
            }
            else if (!hide && _filterAdded)
            {
                epl.ExcludeFilters.RemoveFilter(_hideDevParts);
                _filterAdded = false;
            }
        }

        void AddButton()
        {
            // Guards against a duplicate button when both Start and the ready event call this.
            if (_button != null || ApplicationLauncher.Instance == null) return;
            _button = ApplicationLauncher.Instance.AddModApplication(
                () => Toggle(true),
                () => Toggle(false),
                null, null, null, null,
                ApplicationLauncher.AppScenes.SPH | ApplicationLauncher.AppScenes.VAB,
                Icon());
            // SetTrue(false) shows the button as on without invoking the on-callback, so the saved
            // state is not toggled again.
            if (AxeDevParts.Enabled) _button.SetTrue(false);
        }

        void RemoveButton()
        {
            if (_button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(_button);
            _button = null;
        }

        void Toggle(bool on)
        {
            // A callback that matches the current state does nothing.
            if (on == AxeDevParts.Enabled) return;
            // SetEnabled already marks or unmarks the parts, so only the filter and the list
            // refresh follow here.
            AxeDevParts.SetEnabled(on);
            SetFilter(!on);
            EditorPartList.Instance?.Refresh();
            ScreenMessages.PostScreenMessage(on
                ? "Dev parts ON — unresearched-cost parts can be used; you pay when you launch."
                : "Dev parts OFF — only purchased parts are available.",
                5f, ScreenMessageStyle.UPPER_CENTER);
        }

        // Dashed square outline icon 38x38, drawn in code.
        static Texture2D Icon()
        {
            // The texture is built once and reused for every later button.
            if (_icon != null) return _icon;
            _icon = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            var clear = new Color(0, 0, 0, 0);
            var gold = new Color(0.95f, 0.8f, 0.3f);
            var faint = new Color(0.95f, 0.8f, 0.3f, 0.18f);
            var px = new Color[38 * 38];
            for (int y = 0; y < 38; y++)
                for (int x = 0; x < 38; x++)
                {
                    bool inSquare = x >= 8 && x <= 29 && y >= 8 && y <= 29;
                    bool edge = inSquare && (x == 8 || x == 29 || y == 8 || y == 29);
                    // Dashes run along y on the left and right edges and along x on the top and
                    // bottom. along % 5 < 3 lights three pixels, then leaves two dark: along 10,
                    // 11 and 12 are gold, while 13 and 14 are gaps.
                    int along = (x == 8 || x == 29) ? y : x;
                    bool dash = along % 5 < 3;
                    // Pixels are indexed row by row as y * 38 + x. The square's interior is
                    // translucent gold and everything outside it is transparent.
                    px[y * 38 + x] = (edge && dash) ? gold : (inSquare ? faint : clear);
                }
            _icon.SetPixels(px);
            _icon.Apply();
            return _icon;
        }
    }
}
