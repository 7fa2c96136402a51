/*
 * Tests that flight events, watched marks and recoveries bring the anchor's lines, by firing game
 * events or setting vessel fields and then stepping the engine a frame at a time while reading the
 * caption. The helpers below keep the step and the reading together: Says waits for one caption,
 * and Watch records every caption with the times it came and was last seen, so the tests can check
 * order and the gaps between lines. Most tests first bring him on the air with AltN and wait for
 * the welcome, because lines are only heard once he is live. The gap, spell and chatter rows are
 * set before AltN, so the timings checked later follow from them.
 */
using System.Collections.Generic;
using System.Linq;
using Keystone;
using KerbalNews;
using UnityEngine;
using Xunit;

public class EventsTests
{
    /// <summary>
    /// The captions of the filler lines; a quiet spell must be filled by one of these.
    /// </summary>
    static readonly string[] Programme = { "quiet", "joke", "fact", "studio", "mail", "ad" };

    /// <summary>
    /// Passes only if Play.Until returns the caption it waited for, meaning that line came within
    /// the given seconds (8 by default).
    /// </summary>
    static void Says(string ev, float within = 8f) { Assert.Equal(Play.Of(ev), Play.Until(Play.Of(ev), within)); }

    static void Becomes(Vessel v, Vessel.Situations from, Vessel.Situations to)
    {
        // The situation is set before the event fires, so anything reading the vessel during the
        // event already sees the new situation.
        v.situation = to;
        GameEvents.onVesselSituationChange.Fire(new GameEvents.HostedFromToAction<Vessel, Vessel.Situations>(v, from, to));
    }

    static void Science(float amount) { GameEvents.OnScienceRecieved.Fire(amount, new ScienceSubject(), null, false); }

    // The captions shown over the time, each with when it came and when it was last seen.
    static List<(string Text, float From, float To)> Watch(float seconds)
    {
        // A caption that stays from frame to frame only moves the To of its entry, while a new
        // caption, or the same one after a frame with none, starts a new entry. For example, a
        // caption seen from 1.0 s to 4.0 s gives one entry (text, 1.0, 4.0).
        var seen = new List<(string Text, float From, float To)>();
        string last = null;
        for (float t = 0; t < seconds; t += Play.Frame)
        {
            Engine.Step(Play.Frame);
            var now = Play.Caption;
            // Time.time is read after the step, so From and To are the times of frames on which
            // the caption was shown.
            if (now != null && now != last) seen.Add((now, Time.time, Time.time));
            else if (now != null) seen[^1] = (now, seen[^1].From, Time.time);
            last = now;
        }
        return seen;
    }

    static string[] Heard(float seconds) { return Watch(seconds).Select(s => s.Text).ToArray(); }

    // A flight in the air with him on it, his welcome said.
    static Vessel OnAir()
    {
        var v = Play.Flight();
        v.situation = Vessel.Situations.FLYING;
        // A gap of half a second keeps each test from waiting long between lines.
        Play.Row<Slider>("gap").Value = 0.5f;
        Play.AltN();
        Says("welcome");
        // Four seconds after the welcome, so the lines that follow do not queue behind it.
        Play.Run(4f);
        return v;
    }

    [Fact]
    public void EachEventOfTheFlightGivesALineOfItsKind()
    {
        // The vessel starts at the runway, so its pad line is the runway one.
        var v = Play.Flight("Runway");
        Play.Row<Slider>("gap").Value = 0.5f;
        Play.AltN();
        Says("welcome");
        Says("runway");
        // The launch fires while the vessel is still on the runway; once it is flying, the takeoff
        // line is expected.
        GameEvents.onLaunch.Fire(new EventReport());
        v.situation = Vessel.Situations.FLYING;
        Says("takeoff");
        // Three seconds after the takeoff, so the staging below is not a staging just after
        // launch, which says nothing.
        Play.Run(3f);
        var part = new Part();
        var events = new (System.Action Fire, string Line)[]
        {
            (() => GameEvents.onStageSeparation.Fire(new EventReport()), "staging"),
            (() => Becomes(v, Vessel.Situations.SUB_ORBITAL, Vessel.Situations.ORBITING), "orbit"),
            (() => GameEvents.onCrash.Fire(new EventReport()), "crash"),
            (() => GameEvents.onCrewOnEva.Fire(new GameEvents.FromToAction<Part, Part>(part, new Part())), "eva"),
            (() => GameEvents.onPartCouple.Fire(new GameEvents.FromToAction<Part, Part>(part, new Part())), "dock"),
            (() => GameEvents.onDominantBodyChange.Fire(new GameEvents.FromToAction<CelestialBody, CelestialBody>(Play.Home, Play.Moon)), "newworld"),
            (() => GameEvents.onFlagPlant.Fire(v), "flag"),
            (() => Science(5f), "science"),
            (() => Becomes(v, Vessel.Situations.FLYING, Vessel.Situations.SPLASHED), "splashdown"),
            (() => Becomes(v, Vessel.Situations.FLYING, Vessel.Situations.LANDED), "touchdown"),
            (() => { v.mainBody = Play.Moon; Becomes(v, Vessel.Situations.SUB_ORBITAL, Vessel.Situations.LANDED); }, "landedaway"),
        };
        // Each event is followed by its own line before the next one fires, so no line waits
        // behind another.
        foreach (var e in events)
        {
            e.Fire();
            Says(e.Line);
        }
    }

    [Fact]
    public void BigLinesGoFirstAfterTheLeastGapAndStaleLinesAreDropped()
    {
        var v = Play.Flight();
        // An eight second gap makes lines queue, so the test can see which one goes first and
        // which grow stale.
        Play.Row<Slider>("gap").Value = 8f;
        Play.AltN();
        Says("welcome");
        // The pad line waits behind the welcome, and goes once the vessel is off the pad.
        v.situation = Vessel.Situations.FLYING;
        Play.Run(12f);
        // Eva before the staging, which would come 11 s after it was wanted.
        GameEvents.onStageSeparation.Fire(new EventReport());
        GameEvents.onCrewOnEva.Fire(new GameEvents.FromToAction<Part, Part>(null, null));
        // Within 16 s only the eva is heard; the staging, which would have come 11 s after its
        // event, is dropped.
        Assert.Equal(new[] { Play.Of("eva") }, Heard(16f));
        // Dock at once, the flag 8 s after it; a new world would come after 20 s.
        GameEvents.onPartCouple.Fire(new GameEvents.FromToAction<Part, Part>(null, null));
        GameEvents.onFlagPlant.Fire(v);
        GameEvents.onDominantBodyChange.Fire(new GameEvents.FromToAction<CelestialBody, CelestialBody>(Play.Home, Play.Moon));
        var seen = Watch(40f);
        Assert.Equal(new[] { Play.Of("dock"), Play.Of("flag") }, seen.Select(s => s.Text));
        // The flag starts between 8 and 8.2 s after the dock's caption was last seen, which is the
        // gap plus at most a frame or so.
        Assert.InRange(seen[1].From - seen[0].To, 8f, 8.2f);
    }

    [Fact]
    public void RepeatsAndSmallThingsSayNothing()
    {
        // The launch here fires while he is already live over a flying vessel.
        var v = OnAir();
        // Staging within 3 s of the launch, and science of no amount.
        GameEvents.onLaunch.Fire(new EventReport());
        Says("liftoff");
        Play.Run(1f);
        GameEvents.onStageSeparation.Fire(new EventReport());
        Science(0f);
        // Only the liftoff is heard; the staging one second later and the zero science say
        // nothing.
        Assert.Equal(new[] { Play.Of("liftoff") }, Heard(8f));

        // A crash reported twice, another vessel's orbit, and settling from the pad.
        GameEvents.onCrash.Fire(new EventReport());
        Says("crash");
        // The splashdown crash comes 3 s after the crash and counts as the same crash.
        Play.Run(3f);
        GameEvents.onCrashSplashdown.Fire(new EventReport());
        // A new Vessel is not the flight's vessel, so its orbit says nothing.
        Becomes(new Vessel { mainBody = Play.Home }, Vessel.Situations.SUB_ORBITAL, Vessel.Situations.ORBITING);
        // PRELAUNCH to LANDED is the vessel settling, not a touchdown.
        Becomes(v, Vessel.Situations.PRELAUNCH, Vessel.Situations.LANDED);
        Assert.Equal(new[] { Play.Of("crash") }, Heard(8f));

        // Science under 30 s after the last.
        Science(1f);
        Says("science");
        Play.Run(4f);
        Science(1f);
        // The second science comes 4 s after the first line plus the wait for it, well under 30 s,
        // so it is not said.
        Assert.Empty(Heard(8f));
        // A crash 10 s after the last one is a new one.
        GameEvents.onCrash.Fire(new EventReport());
        Says("crash");
    }

    [Fact]
    public void EachWatchedMarkIsSaidOnceUntilItClears()
    {
        var v = OnAir();
        // 11000 m and Mach 1.1 pass both the height and the supersonic marks at once, and both
        // lines are expected in turn.
        v.altitude = 11000;
        v.mach = 1.1;
        Says("height");
        Says("supersonic");
        v.altitude = 71000;
        Says("space");
        // Once at 71000 m only the space line is heard; height and supersonic are not said again
        // while their marks stay passed.
        Assert.Equal(new[] { Play.Of("space") }, Heard(8f));
        // Going down under the marks clears them, so climbing back says height and supersonic
        // again.
        v.altitude = 4000;
        v.mach = 0.5;
        Play.Run(1f);
        v.altitude = 11000;
        v.mach = 1.1;
        Says("height");
        Says("supersonic");

        // At 50000 m, falling at 100 m/s and moving at 2000 m/s and Mach 5, the vessel is
        // re-entering.
        v.altitude = 50000;
        v.verticalSpeed = -100;
        v.mach = 5;
        v.srfSpeed = 2000;
        Says("reentry");

        var engine = new ModuleEngines();
        var chute = new ModuleParachute();
        var tank = new Part();
        // The tank holds 5 of 100 units, which is 5 percent.
        tank.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = 5, maxAmount = 100 });
        tank.Modules.Add(engine);
        tank.Modules.Add(chute);
        v.parts.Add(tank);
        // With the engine not yet firing, the low fuel is not said.
        Assert.DoesNotContain(Play.Of("lowfuel"), Heard(6f));
        engine.EngineIgnited = true;
        engine.finalThrust = 100;
        Says("lowfuel");
        chute.deploymentState = ModuleParachute.deploymentStates.DEPLOYED;
        Says("chutes");
        Assert.Equal(new[] { Play.Of("chutes") }, Heard(6f));
        // Stowing the chute clears the mark, so the semi-deployed state counts as a new
        // deployment.
        chute.deploymentState = ModuleParachute.deploymentStates.STOWED;
        Play.Run(1f);
        chute.deploymentState = ModuleParachute.deploymentStates.SEMIDEPLOYED;
        Says("chutes");

        try
        {
            // Sunrise only after a night in space.
            Planetarium.fetch.Sun = new CelestialBody { bodyName = "Sun", position = new Vector3d(0, 1e10, 0) };
            v.situation = Vessel.Situations.ORBITING;
            v.altitude = 80000;
            // No sunrise is expected before there has been a night.
            Assert.DoesNotContain(Play.Of("sunrise"), Heard(2f));
            Planetarium.fetch.Sun.position = new Vector3d(0, -1e10, 0);
            Assert.DoesNotContain(Play.Of("sunrise"), Heard(2f));
            Planetarium.fetch.Sun.position = new Vector3d(0, 1e10, 0);
            Says("sunrise");
        }
        finally { Planetarium.fetch.Sun = null; }
    }

    [Fact]
    public void AQuietSpellIsFilledAndTheChatterSetsHowMuchHeSays()
    {
        var v = Play.Flight();
        v.situation = Vessel.Situations.FLYING;
        // A 20 s spell, with no events, means the silence after the welcome must be filled once 20
        // s have passed.
        Play.Row<Slider>("spell").Value = 20f;
        Play.AltN();
        var seen = Watch(30f);
        Assert.Equal(new[] { Play.Of("welcome") }, seen.Take(1).Select(s => s.Text));
        Assert.Equal(2, seen.Count);
        Assert.Contains(seen[1].Text, Programme.Select(Play.Of));
        // The filler begins 20 to 20.2 s after the welcome was last seen.
        Assert.InRange(seen[1].From - seen[0].To, 20f, 20.2f);

        // Chatty: half the gap, half the spell.
        Play.Run(1f);
        // Chatter index 2 is the chatty setting.
        Play.Row<Choice>("chatter").Index = 2;
        GameEvents.onCrewOnEva.Fire(new GameEvents.FromToAction<Part, Part>(null, null));
        GameEvents.onPartCouple.Fire(new GameEvents.FromToAction<Part, Part>(null, null));
        seen = Watch(20f);
        Assert.Equal(new[] { Play.Of("eva"), Play.Of("dock") }, seen.Take(2).Select(s => s.Text));
        // Eva and dock come 1.5 to 1.7 s apart, which is the halved gap.
        Assert.InRange(seen[1].From - seen[0].To, 1.5f, 1.7f);
        Assert.Equal(3, seen.Count);
        // The filler comes after 10 s, half of the 20 s spell.
        Assert.InRange(seen[2].From - seen[1].To, 10f, 10.2f);

        // Only the big moments: no small line and no filler.
        Play.Run(4f);
        // Chatter index 0 keeps only the big moments, so the staging and any filler are dropped
        // within 30 s while the orbit is still said.
        Play.Row<Choice>("chatter").Index = 0;
        GameEvents.onStageSeparation.Fire(new EventReport());
        Becomes(v, Vessel.Situations.SUB_ORBITAL, Vessel.Situations.ORBITING);
        Assert.Equal(new[] { Play.Of("orbit") }, Heard(30f));
    }

    [Fact]
    public void ARecoveryOnTheAirIsSaidAtTheSpaceCentre()
    {
        Play.Flight();
        Play.AltN();
        Play.Until(Play.Of("welcome"));
        FlightGlobals.Recover();
        // The recovery is held for the space centre, and Afterwards.Said reports that.
        Assert.Equal("waiting for the space centre: recovered", Afterwards.Said);
        // Steps up to 300 frames until the recovered line is drawn with its KNN prefix.
        for (int i = 0; i < 300 && !Play.Labels.Contains("KNN: " + Play.Of("recovered")); i++) Engine.Step(Play.Frame);
        Assert.Contains("KNN: " + Play.Of("recovered"), Play.Labels);
        Play.Run(5f);
        // Five seconds later the line has been said.
        Assert.Equal("said recovered", Afterwards.Said);
    }

    [Fact]
    public void ARecoveryGivesUpAfterAMinuteOrAtTheMainMenu()
    {
        // Off the air, or another vessel: nothing for afterwards.
        Play.Flight();
        // Afterwards.Said is set first, so any change shows that something was held for
        // afterwards.
        Afterwards.Said = "nothing yet";
        // He is not on the air here, so this recovery holds nothing.
        FlightGlobals.Recover();
        Play.Flight();
        Play.AltN();
        Play.Run(1f);
        // A new Vessel is not the active vessel, so its recovery holds nothing either.
        GameEvents.OnVesselRecoveryRequested.Fire(new Vessel());
        Assert.Equal("nothing yet", Afterwards.Said);

        // The space centre never comes.
        GameEvents.OnVesselRecoveryRequested.Fire(FlightGlobals.ActiveVessel);
        // After 59 s it is still waiting; by 60.5 s it has given up.
        Play.Run(59f);
        Assert.Equal("waiting for the space centre: recovered", Afterwards.Said);
        Play.Run(1.5f);
        Assert.Equal("given up: recovered", Afterwards.Said);

        Play.Flight();
        Play.AltN();
        Play.Run(1f);
        GameEvents.OnVesselRecoveryRequested.Fire(FlightGlobals.ActiveVessel);
        // Loading the main menu gives up a waiting recovery within one frame.
        HighLogic.LoadScene(GameScenes.MAINMENU);
        Engine.Step(Play.Frame);
        Assert.Equal("given up: recovered", Afterwards.Said);
    }
}
