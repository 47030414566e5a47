/*
 * On the first main menu load, creates one game object that survives scene loads and carries an
 * AxeTreeRenderHost; the static created flag stops any later Awake from making a second one.
 */
using UnityEngine;
using UnityEngine.UI;

namespace RPAxe.RnD
{
    /// <summary>
    /// Creates the single persistent AxeTreeRenderHost when the main menu first loads.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class AxeTreeRenderBootstrap : MonoBehaviour
    {
        private static bool created;

        private void Awake()
        {
            if (created)
                return;
            created = true;

            var go = new GameObject("RPAxe.AxeTreeRenderHost");
            DontDestroyOnLoad(go);
            go.AddComponent<AxeTreeRenderHost>();
        }
    }
}
