/*
 * Listens for part-action windows created in any editor scene and places one allocation bar inside
 * the AxeAvionics field group of parts that carry ModuleAxeAvionics, or removes a leftover bar
 * when the part has none. Placement waits one frame in a coroutine, then finds the group parent,
 * keeps a bar already bound to the same module and replaces any other bar of that name.
 */
using System.Collections;
using UnityEngine;

namespace RPAxe
{
    /// <summary>
    /// Injects the region-allocation bar DIRECTLY under the AxeAvionics group of a selected
    /// Axe command module, by scanning the part actions window's items for that group.
    /// The bar only shows for an Axe Module; it is inserted on the NEXT frame because the
    /// group headers can be recreated and orphan an immediate lookup.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class AxeAllocationBarHook : MonoBehaviour
    {
        private const string BarName = "AxeAllocationBar";

        private void Start()
        {
            GameEvents.onPartActionUICreate.Add(OnUICreate);
        }

        /// <summary>
        /// Paired with Start so a destroyed hook does not stay registered to the static game event.
        /// </summary>
        private void OnDestroy()
        {
            GameEvents.onPartActionUICreate.Remove(OnUICreate);
        }

        private void OnUICreate(Part p)
        {
            UIPartActionWindow window = p.PartActionWindow;
            if (window == null) return;

            ModuleAxeAvionics axe = p.FindModuleImplementing<ModuleAxeAvionics>();
            // Parts without the module get any stale bar removed and start no coroutine.
            if (axe == null) { RemoveBar(window); return; }
            // InsertNextFrame re-checks that the bar is still attached, so a group-header
            // recreation (which orphans this reference) heals itself instead of leaving no bar.
            StartCoroutine(InsertNextFrame(window, axe));
        }

        private IEnumerator InsertNextFrame(UIPartActionWindow window, ModuleAxeAvionics axe)
        {
            // The group headers are (re)created on the UI's own frame; by the next frame they exist.
            yield return null;
            // Unity's overloaded null check also catches a window destroyed during the waited
            // frame.
            if (window == null) yield break;

            // Falls back to the window's main layout when no AxeAvionics field is listed, so the
            // bar still appears, just not under the group.
            Transform parent = FindGroupParent(window) ?? window.layoutGroup.transform;
            Transform existing = parent.Find(BarName);
            AxeAllocationBarItem existingBar = existing != null ? existing.GetComponent<AxeAllocationBarItem>() : null;
            if (existingBar != null && existingBar.Module == axe) yield break;   // already attached to this module
            if (existing != null) Destroy(existing.gameObject);                  // orphaned — rebuild

            AxeAllocationBarItem.Create(parent, axe, BarName);
        }

        /// <summary>The AxeAvionics group, located through the field items it contains.
        /// Insert under their parent, where the group's own layout lives.</summary>
        private static Transform FindGroupParent(UIPartActionWindow window)
        {
            // The first field item whose group is named AxeAvionics decides the parent.
            foreach (var item in window.ListItems)
            {
                UIPartActionFieldItem field = item as UIPartActionFieldItem;
                if (field != null && field.Field != null && field.Field.group != null
                    && field.Field.group.name == ModuleAxeAvionics.PAWGroup)
                    return field.transform.parent;
            }
            return null;
        }

        /// <summary>Removes a stale bar when the selected part is no Axe Module any more.</summary>
        private static void RemoveBar(UIPartActionWindow window)
        {
            // Looks at the window root first, then at each item's parent, since the bar may sit
            // under either; only the first match is destroyed.
            Transform stale = window.layoutGroup.transform.Find(BarName);
            if (stale == null)
            {
                foreach (var item in window.ListItems)
                {
                    Transform bar = item.transform.parent != null ? item.transform.parent.Find(BarName) : null;
                    if (bar != null) { stale = bar; break; }
                }
            }
            if (stale != null) Destroy(stale.gameObject);
        }
    }
}
