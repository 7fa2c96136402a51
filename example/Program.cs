// The game's part of a run, played through the stand-ins: the game starts with the plug-in, the
// player switches the channel on, a flight loads with a vessel on the pad, Alt+N brings the anchor
// up, the vessel launches, and Alt+N takes him down again. What shows on the screen is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Keystone;
using UnityEngine;

// The repository holds GameData/KerbalNews, so it stands where the game's root would.
var root = Directory.GetCurrentDirectory();
while (!Directory.Exists(Path.Combine(root, "GameData", "KerbalNews")) && Path.GetDirectoryName(root) != null) root = Path.GetDirectoryName(root);
KSPUtil.ApplicationRootPath = root + "/";

HighLogic.StartGame(typeof(KerbalNews.News).Assembly);
var page = Kit.Find("Kerbal News");
Console.WriteLine("Settings page \"" + page.Name + "\" " + page.Version + ":");
foreach (var row in page.Rows) Console.WriteLine("  " + row);
((Toggle)page.Row("on")).Value = true;
Console.WriteLine("The player switches the channel on.");

var home = new CelestialBody { bodyName = "Kerbin", isHomeWorld = true, atmosphere = true, atmosphereDepth = 70000, Radius = 600000 };
FlightGlobals.Bodies.Add(home);
FlightGlobals.ActiveVessel = new Vessel { vesselName = "Kerbal X", landedAt = "LaunchPad", mainBody = home, worldPosition = new Vector3d(0, 600000, 0) };
HighLogic.LoadScene(GameScenes.FLIGHT);
Console.WriteLine("A flight loads: Kerbal X on the pad.");

var seen = new HashSet<string>();
var messages = 0;
void Watch(float seconds)
{
    for (float t = 0; t < seconds; t += 1f / 30f)
    {
        Engine.Step(1f / 30f);
        foreach (var drawn in GUI.Drawn.Where(d => d.Text != null && d.Text != "LIVE" && seen.Add(d.Text)))
            Console.WriteLine(string.Format("  {0,6:F1} s  \"{1}\" at {2}", Time.time, drawn.Text, drawn.Rect));
        foreach (var drawn in GUI.Drawn.Where(d => d.Texture == "Kerbal News: the newsroom" && seen.Add(d.Texture)))
            Console.WriteLine(string.Format("  {0,6:F1} s  his box, the newsroom's picture, at {1}", Time.time, drawn.Rect));
        for (; messages < ScreenMessages.Posted.Count; messages++) Console.WriteLine("  screen message: " + ScreenMessages.Posted[messages]);
    }
}

void AltN()
{
    Console.WriteLine(string.Format("{0,8:F1} s  Alt+N", Time.time));
    Engine.Hold(KeyCode.LeftAlt);
    Engine.Press(KeyCode.N);
    Engine.Step(1f / 30f);
    Engine.Release(KeyCode.LeftAlt);
}

AltN();
Watch(12f);
Console.WriteLine(string.Format("{0,8:F1} s  Lift-off", Time.time));
FlightGlobals.ActiveVessel.situation = Vessel.Situations.FLYING;
FlightGlobals.ActiveVessel.landedAt = "";
GameEvents.onLaunch.Fire(new EventReport());
Watch(10f);
AltN();
for (int i = 0; i < 60 * 30 && GUI.Drawn.Count > 0; i++) Watch(1f / 30f);
Console.WriteLine(string.Format("{0,8:F1} s  His box is gone.", Time.time));
