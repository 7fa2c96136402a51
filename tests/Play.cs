// The game's part in the tests: one game started with the plug-in, a PluginData folder of the tests'
// own made once, flights loaded with a vessel the test makes, and the player's keys and clicks.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Keystone;
using KerbalNews;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Play
{
    public const float Frame = 1f / 30f;
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "kerbal-news-tests-" + Environment.ProcessId) + "/";
    public static readonly string Folder = Root + "GameData/KerbalNews/PluginData/";
    public static readonly CelestialBody Home = new CelestialBody { bodyName = "Kerbin", isHomeWorld = true, atmosphere = true, atmosphereDepth = 70000, Radius = 600000 };
    public static readonly CelestialBody Moon = new CelestialBody { bodyName = "Mun", Radius = 200000, position = new Vector3d(0, 0, 12000000) };

    // One line an event, its id the event's name, and a comment, a blank and a short row that are
    // not lines.
    static Play()
    {
        Directory.CreateDirectory(Folder + "Lines");
        var events = "welcome pad runway liftoff takeoff staging touchdown landedaway splashdown orbit crash eva dock newworld flag science recovered height space supersonic reentry lowfuel chutes sunrise warp night coast rover cruise quiet joke fact studio mail ad signoff".Split(' ');
        File.WriteAllLines(Folder + "lines.txt", new[] { "# event, id, text", "", "pad\tonly two fields" }
            .Concat(events.Select(e => e + "\t" + e + "\tThe " + e + " [pause]  line.")));
        KSPUtil.ApplicationRootPath = Root;
        FlightGlobals.Bodies.Add(Home);
        FlightGlobals.Bodies.Add(Moon);
        HighLogic.StartGame(typeof(News).Assembly);
    }

    public static Mod Page { get { return Kit.Find("Kerbal News"); } }
    public static T Row<T>(string key) where T : Row { return (T)Page.Row(key); }

    // A new flight with the vessel on the pad, the channel's settings back as installed and on, and
    // his box down.
    public static Vessel Flight(string landedAt = "LaunchPad")
    {
        Row<Toggle>("on").Value = false;
        HighLogic.LoadScene(GameScenes.MAINMENU);
        Engine.Run(0.2f, Frame);
        foreach (var slider in Page.Rows.OfType<Slider>()) slider.Value = slider.Key switch { "size" => 0.28f, "static" => 0.7f, "grow" => 0.45f, "spell" => 90f, "gap" => 3f, _ => 0.9f };
        Row<Choice>("corner").Index = 0;
        Row<Choice>("chatter").Index = 1;
        Row<Toggle>("captions").Value = true;
        GameSettings.VOICE_VOLUME = 1f;
        TimeWarp.CurrentRate = 1f;
        ScreenMessages.Posted.Clear();
        FlightGlobals.ActiveVessel = new Vessel { vesselName = "Tester", landedAt = landedAt, mainBody = Home, worldPosition = new Vector3d(0, 600000, 0) };
        HighLogic.LoadScene(GameScenes.FLIGHT);
        // A frame with the channel off forgets a box left up by the last flight.
        Engine.Step(Frame);
        Row<Toggle>("on").Value = true;
        return FlightGlobals.ActiveVessel;
    }

    public static void AltN()
    {
        Engine.Hold(KeyCode.LeftAlt);
        Engine.Press(KeyCode.N);
        Engine.Step(Frame);
        Engine.Release(KeyCode.LeftAlt);
        // The newsroom's models are read on a worker thread: frames of no length give it the real
        // time that the game's frames would.
        for (var t = Stopwatch.StartNew(); Studio.Said == "being made (1 of 4)" && t.ElapsedMilliseconds < 10000;)
        {
            Thread.Sleep(1);
            Engine.Step(0f);
        }
    }

    // This flight's news, and its newsroom.
    public static News News { get { return Engine.Roots.Select(g => g.GetComponent<News>()).FirstOrDefault(n => n != null); } }
    public static Studio Studio { get { return (Studio)Field(News, "studio"); } }
    public static object Field(object o, string name) { return o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o); }

    public static void Run(float seconds) { Engine.Run(seconds, Frame); }

    // Runs until the caption shows, and gives it; null if it has not within the time.
    public static string Until(string caption, float seconds = 30f)
    {
        for (float t = 0; t < seconds; t += Frame)
        {
            if (Caption == caption) return caption;
            Engine.Step(Frame);
        }
        return null;
    }

    // What the last frame drew.
    public static string[] Labels { get { return GUI.Drawn.Where(d => d.Text != null).Select(d => d.Text).ToArray(); } }
    public static GUI.Drawing Drawn(string text) { return GUI.Drawn.LastOrDefault(d => d.Text == text || d.Texture == text); }

    // The caption at the foot of the screen: a label that is not one of the channel's own names.
    public static string Caption { get { return Labels.FirstOrDefault(l => l != "LIVE" && !l.StartsWith("KNN") && !l.StartsWith("KERBAL NEWS")); } }

    // A line's caption, as the tests' lines.txt writes it.
    public static string Of(string ev) { return "The " + ev + " line."; }
}
