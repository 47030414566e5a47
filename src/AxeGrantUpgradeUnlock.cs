/*
 * Marks as unlocked each part upgrade whose required tech has been researched, in career and
 * science sandbox games. An instance starts in every scene and sweeps once the R&D instance
 * exists. It sweeps again on each research event and each time the R&D complex opens.
 */
using System.Collections;
using UnityEngine;

namespace RPAxe
{
    // Marks every part upgrade whose required tech is already researched as unlocked, at startup,
    // after each research and whenever the R&D complex opens.
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class AxeGrantUpgradeUnlock : MonoBehaviour
    {
        private bool _hooked;

        private void Start()
        {
            if (HighLogic.CurrentGame == null) return;
            switch (HighLogic.CurrentGame.Mode)
            {
                case Game.Modes.CAREER:
                case Game.Modes.SCIENCE_SANDBOX:
                    StartCoroutine(SweepWhenReady());
                    GameEvents.OnTechnologyResearched.Add(OnResearched);
                    GameEvents.onGUIRnDComplexSpawn.Add(OnRnDSpawn);
                    // _hooked records the subscription, so that OnDestroy removes handlers only
                    // from instances that added them.
                    _hooked = true;
                    break;
            }
        }

        private void OnDestroy()
        {
            if (!_hooked) return;
            GameEvents.OnTechnologyResearched.Remove(OnResearched);
            GameEvents.onGUIRnDComplexSpawn.Remove(OnRnDSpawn);
        }

        private void OnResearched(GameEvents.HostTargetAction<RDTech, RDTech.OperationResult> data) => Sweep();
        private void OnRnDSpawn() => Sweep();

        private IEnumerator SweepWhenReady()
        {
            // Waits at most 600 frames for the R&D instance. If it is still missing, Sweep returns
            // without doing anything.
            for (int i = 0; i < 600 && ResearchAndDevelopment.Instance == null; i++) yield return null;
            Sweep();
        }

        private static void Sweep()
        {
            if (PartUpgradeManager.Handler == null || ResearchAndDevelopment.Instance == null) return;
            foreach (PartUpgradeHandler.Upgrade upgrade in PartUpgradeManager.Handler)
            {
                if (upgrade == null || string.IsNullOrEmpty(upgrade.techRequired)) continue;
                // Available is the state of a researched node. Upgrades without a techRequired are
                // skipped.
                if (ResearchAndDevelopment.GetTechnologyState(upgrade.techRequired) == RDTech.State.Available)
                    PartUpgradeManager.Handler.SetUnlocked(upgrade.name, true);
            }
        }
    }
}
