/*
 * Part module that registers its part with AxeThermoChanger while in flight and unregisters it
 * when destroyed. Its info text marks the part as not rated for reentry.
 */
namespace RPAxe
{
    public class ModuleNonReentryRated : PartModule
    {
        public override void OnStart(StartState state)
        {
          if (HighLogic.LoadedSceneIsFlight)
          {
            AxeThermoChanger.Instance?.RegisterPart(part);
          };
        }

        public override string GetInfo()
        {
          return "Part is not rated for reentry!";
        }

        protected void OnDestroy()
        {
          AxeThermoChanger.Instance?.UnregisterPart(part);
        }
    }
}
