// Stand-in for the game's screens and UI (KSP.UI, KSP.UI.Screens and the global UI classes):
// called members only.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace KSP.UI
{
    public class UIMasterController : MonoBehaviour { }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton : MonoBehaviour { }

    public class RDController : MonoBehaviour { public static RDController Instance; }

    public class RDNode : MonoBehaviour { public RDTech tech; }

    public class RDTechTree : MonoBehaviour { }

    public class EngineersReport : MonoBehaviour { }

    public class KSCFacilityContextMenu : MonoBehaviour { }

    public class EditorPartListFilter<T>
    {
        public string filterName;
        public Func<T, bool> criteria;
        public EditorPartListFilter(string filterName, Func<T, bool> criteria) { this.filterName = filterName; this.criteria = criteria; }
    }
}

namespace Upgradeables
{
    public class UpgradeableObject : MonoBehaviour
    {
        public class UpgradeLevel { public float levelCost; }
        public string id;
        public UpgradeLevel[] UpgradeLevels;
    }

    public class UpgradeableFacility : UpgradeableObject
    {
        public int FacilityLevel;
        public int MaxLevel;
    }
}

namespace CommNet
{
    public class CommNetHome : MonoBehaviour { }
}

public class UIPartActionWindow : MonoBehaviour { public Part part; }

public class UIPartActionResourceEditor : MonoBehaviour { }

public class MainMenu : MonoBehaviour { }

public class FlightState { }

public class VesselCrewManifest { }

public class FlightDriver : MonoBehaviour
{
    /// <summary>Launches the craft file: the host then loads the flight scene.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void StartWithNewLaunch(string fullFilePath, string missionFlagURL, string launchSiteName, VesselCrewManifest manifest)
    {
        Debug.Log("FlightDriver: launching " + fullFilePath + " from " + launchSiteName);
        HighLogic.LoadScene(GameScenes.FLIGHT);
    }
}

public class GameVariables { public static GameVariables Instance; }

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
    public ScreenMessage(string message, float duration, ScreenMessageStyle style) { this.message = message; this.duration = duration; this.style = style; }
}

public enum ScreenMessageStyle { UPPER_LEFT, UPPER_CENTER, UPPER_RIGHT, LOWER_CENTER }

public static class ScreenMessages
{
    public static ScreenMessage PostScreenMessage(ScreenMessage message)
    {
        Console.WriteLine("[SCREEN] " + message.message);
        return message;
    }

    public static ScreenMessage PostScreenMessage(string message, float duration = 5f, ScreenMessageStyle style = ScreenMessageStyle.UPPER_CENTER) =>
        PostScreenMessage(new ScreenMessage(message, duration, style));
}

public class ModuleSAS : PartModule { }

public class ModuleResource
{
    public string name;
    public double rate;
}
