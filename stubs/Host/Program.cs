// The start: plays the game's part for the plug-in, on typed commands from standard input:
//   scene MAINMENU | SPACECENTER | EDITOR [VAB|SPH] | FLIGHT | TRACKSTATION
//   newgame CAREER|SCIENCE_SANDBOX|SANDBOX (the main menu's new game)
//   frames N      key F7      reload (the configs and parts)      research TECHID      save      quit
//   craft FILE (into the editor; a path, or a file of saves/<folder>/Ships/<VAB|SPH>/)      add PARTNAME      launch
//   set altitude|speed|vspeed|situation|lat|lon|body|throttle VALUE (the active vessel)      stage      dock      warp N      revert      recover
//   toolbar N      click TEXT      toggle TEXT      type LABEL=TEXT (in windows)      choose TEXT (in a popup)
//   menu PART      event PART BUTTON (in its menu)      tweak PART FIELD=VALUE      drag N FRACTION (the menu's Nth handle)
//   action NAME (each action of that name, as an action group)
//   facility BUILDING (its management window)      upgrade (its upgrade button)      enter BUILDING      node TECHID      hover TECHID|none      press (a click there)
//   contracts (offered and active)      accept|decline|cancel CONTRACTTYPE
// Arguments: [save folder] (under saves/ of the game's root folder; default "default") and the
// game's own flags (those starting with "-", e.g. -axe-autotest). The game's
// root folder is the nearest folder at or above the current one that holds GameData/RP-AXE.
using System;
using System.IO;
using Host;
using UnityEngine;

string save = Array.Find(args, a => !a.StartsWith("-")) ?? "default";
string root = Directory.GetCurrentDirectory();
while (root != null && !Directory.Exists(Path.Combine(root, "GameData", "RP-AXE")))
    root = Path.GetDirectoryName(root);
if (root == null)
{
    Console.Error.WriteLine("No GameData/RP-AXE folder at or above " + Directory.GetCurrentDirectory());
    return 1;
}

var host = new GameHost(root, save);
host.Start();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0 || words[0].StartsWith("#"))
        continue;
    try
    {
        switch (words[0])
        {
            case "scene":
                host.EnterScene(Enum.Parse<GameScenes>(words[1], true),
                    words.Length > 2 ? Enum.Parse<EditorFacility>(words[2], true) : EditorFacility.VAB);
                break;
            case "newgame": host.NewGame(Enum.Parse<Game.Modes>(words[1], true)); break;
            case "frames": host.RunFrames(int.Parse(words[1])); break;
            case "key": host.PressKey(Enum.Parse<KeyCode>(words[1], true)); host.RunFrames(1); break;
            case "reload": host.Reload(); break;
            case "research": ResearchAndDevelopment.Instance.Research(words[1]); break;
            case "craft":
                string craft = Rest(line);
                host.LoadCraft(File.Exists(craft) ? craft : Path.Combine(root, "saves", save, "Ships", EditorDriver.editorFacility.ToString(), craft));
                break;
            case "add": host.AddPart(words[1]); break;
            case "launch": EditorLogic.fetch.goForLaunch(); host.RunFrames(1); break;
            case "set": host.SetVessel(words[1], words[2]); break;
            case "stage": host.Stage(); host.RunFrames(1); break;
            case "dock": host.Dock(); host.RunFrames(1); break;
            case "switch": host.Switch(); host.RunFrames(1); break;
            case "warp": host.Warp(int.Parse(words[1])); break;
            case "revert": FlightDriver.RevertToLaunch(); host.RunFrames(1); break;
            case "recover": UnityEngine.Object.FindObjectOfType<KSP.UI.Screens.AltimeterSliderButtons>().vesselRecoveryButton.onClick.Invoke(); host.RunFrames(1); break;
            case "toolbar": host.Toolbar(int.Parse(words[1])); host.RunFrames(1); break;
            case "click": GUI.Click(Rest(line)); host.RunFrames(1); break;
            case "toggle": GUI.Toggle(Rest(line)); host.RunFrames(1); break;
            case "type":
                string[] field = Rest(line).Split('=', 2);
                GUI.Type(field[0].Trim(), field[1].Trim());
                host.RunFrames(1);
                break;
            case "choose": host.Choose(Rest(line)); host.RunFrames(1); break;
            case "menu": host.Menu(words[1]); break;
            case "event": host.Event(words[1], Rest(Rest(line))); break;
            case "drag": host.Drag(int.Parse(words[1]), float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture)); break;
            case "tweak":
                string[] setting = Rest(Rest(line)).Split('=', 2);
                host.Tweak(words[1], setting[0].Trim(), setting[1].Trim());
                break;
            case "action": host.Action(Rest(line)); break;
            case "facility": host.Facility(words[1]); break;
            case "upgrade": host.Upgrade(); break;
            case "enter": host.Enter(words[1]); break;
            case "node": host.Node(words[1]); break;
            case "hover": host.Hover(words[1]); break;
            case "press": host.Press(); break;
            case "contracts": host.ListContracts(); break;
            case "accept": host.Contract(Rest(line)).Accept(); host.RunFrames(1); break;
            case "decline": host.Contract(Rest(line)).Decline(); host.RunFrames(1); break;
            case "cancel": host.Contract(Rest(line)).Cancel(); host.RunFrames(1); break;
            case "save": host.Save(); break;
            case "quit": host.Quit(); return 0;
            default: Console.WriteLine("Unknown command: " + line); break;
        }
    }
    catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException || e is FormatException || e is NullReferenceException)
    {
        Console.WriteLine("Cannot do '" + line + "': " + e.Message);
    }
    if (Application.QuitRequested) // the plug-in ended the game (Application.Quit)
        break;
}
host.Quit();
return 0;

static string Rest(string line) => line.Trim().Split(' ', 2)[1].Trim();
