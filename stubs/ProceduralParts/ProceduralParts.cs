// Stand-in for the Procedural Parts plug-in: a part whose volume the player sets in its menu (in
// m³, no shape); each change, and the first one in the editor, is sent to the part's modules as
// OnPartVolumeChanged. Called members only.
using UnityEngine;

namespace ProceduralParts
{
    public class ProceduralPart : PartModule
    {
        [KSPField(isPersistant = true, guiActiveEditor = true, guiName = "Volume", guiUnits = " m³")]
        public float volume = 0.1f;

        /// <summary>The least volume the part may take, in m³.</summary>
        public float volumeMin;

        private float sentVolume = -1f;

        public float Volume => volume;

        public void SeekVolume(float targetVolume, int direction)
        {
            volume = targetVolume;
            Update();
        }

        public void Update()
        {
            if (!HighLogic.LoadedSceneIsEditor || volume == sentVolume)
                return;
            volume = sentVolume = Mathf.Max(volume, volumeMin);
            BaseEventDetails data = new BaseEventDetails(BaseEventDetails.Sender.USER);
            data.Set<string>("volName", "Tankage");
            data.Set<double>("newTotalVolume", volume);
            part.SendEvent("OnPartVolumeChanged", data, 0);
        }
    }
}
