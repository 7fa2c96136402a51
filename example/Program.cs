// The game's part of a run, played through the stand-ins: the game starts with the plug-in, the
// player switches the channel on, a flight loads with a vessel on the pad, Alt+N brings the anchor
// up, the vessel launches, stages and reaches orbit while he is on the whole screen for a while,
// Alt+N signs him off, and after a recovery he has a last word at the space centre. What shows on
// the screen, what he logs and when his voice plays are printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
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
var craft = new Vessel { vesselName = "Kerbal X", landedAt = "LaunchPad", mainBody = home, worldPosition = new Vector3d(0, 600000, 0) };
FlightGlobals.ActiveVessel = craft;
HighLogic.LoadScene(GameScenes.FLIGHT);
Console.WriteLine("A flight loads: Kerbal X on the pad.");

var seen = new HashSet<string>();
int messages = 0, logged = 0;
bool voice = false;
Rect box = default;
void Say(string what) { Console.WriteLine(string.Format("{0,8:F1} s  {1}", Time.time, what)); }

// Frames of 1/30 s, each taking a little real time as the game's do (the newsroom's models are
// read on a worker thread meanwhile).
void Watch(float seconds)
{
    for (float t = 0; t < seconds; t += 1f / 30f)
    {
        Engine.Step(1f / 30f);
        Thread.Sleep(1);
        foreach (var drawn in GUI.Drawn.Where(d => d.Text != null && d.Text != "LIVE" && seen.Add(d.Text)))
            Say("  \"" + drawn.Text + "\" at " + drawn.Rect);
        foreach (var drawn in GUI.Drawn.Where(d => d.Texture == "Kerbal News: the flight" && d.Rect.width >= Screen.width / 2 && seen.Add(d.Texture)))
            Say("  the flight's picture beside him at " + drawn.Rect);
        var picture = GUI.Drawn.FirstOrDefault(d => d.Texture == "Kerbal News: the newsroom");
        if (picture != null) box = picture.Rect;
        if (picture != null && seen.Add(picture.Texture)) Say("  his box, the newsroom's picture, at " + box);
        for (; messages < ScreenMessages.Posted.Count; messages++) Say("  screen message: " + ScreenMessages.Posted[messages]);
        for (; logged < UnityEngine.Debug.Logged.Count; logged++) Say("  log: " + UnityEngine.Debug.Logged[logged]);
        var playing = Engine.Roots.SelectMany(g => g.GetComponentsInChildren<AudioSource>()).FirstOrDefault(s => s.isPlaying);
        if ((playing != null) != voice) Say(playing != null ? "  his voice plays, " + playing.clip.length.ToString("F1") + " s" : "  his voice stops");
        voice = playing != null;
    }
}

void AltN()
{
    Say("Alt+N");
    Engine.Hold(KeyCode.LeftAlt);
    Engine.Press(KeyCode.N);
    Watch(1f / 30f);
    Engine.Release(KeyCode.LeftAlt);
}

void Click(Vector2 at)
{
    Engine.Click(at);
    Watch(1f);
    Say("  his picture now at " + box);
}

void Becomes(Vessel.Situations to)
{
    Say("Kerbal X: " + craft.situation + " to " + to);
    GameEvents.onVesselSituationChange.Fire(new GameEvents.HostedFromToAction<Vessel, Vessel.Situations>(craft, craft.situation, to));
    craft.situation = to;
}

AltN();
Watch(12f);
Say("Lift-off");
craft.landedAt = "";
craft.situation = Vessel.Situations.FLYING;
GameEvents.onLaunch.Fire(new EventReport());
Watch(10f);
Say("The mouse over his box, and a click on the button at its top right");
Engine.Mouse = box.center;
Watch(0.5f);
Click(new Vector2(box.xMax - 20, box.y + 20));
Engine.Mouse = new Vector2(-1, -1);
Say("Staging");
GameEvents.onStageSeparation.Fire(new EventReport());
Watch(12f);
craft.altitude = 80000;
Becomes(Vessel.Situations.SUB_ORBITAL);
Becomes(Vessel.Situations.ORBITING);
Watch(12f);
Say("A click on the button at the screen's top right");
Click(new Vector2(Screen.width - 40, 40));
AltN();
for (int i = 0; i < 60 * 30 && GUI.Drawn.Count > 0; i++) Watch(1f / 30f);
Say("His box is gone.");
AltN();
Watch(8f);
Say("Kerbal X is recovered");
FlightGlobals.Recover();
for (int i = 0; i < 60 * 30 && !Afterwards(); i++) Watch(1f / 30f);
Watch(1f / 30f);
Say("The space centre is quiet again.");

bool Afterwards() { return Engine.Roots.All(g => g.name != "Kerbal News: afterwards"); }
