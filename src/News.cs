using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Keystone;
using KSP.UI;
using KSP.UI.Dialogs;
using KSP.UI.Screens.Flight;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace KerbalNews
{
    // A news channel for the flight: a kerbal anchor at his desk talks over
    // what is going on, with what he says written at the bottom of the screen.
    // Alt+N (Option+N on a Mac) brings his window up in a corner of the screen
    // and takes it down again, and the button in the window's corner puts him
    // on the whole screen, with the flight beside him.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed partial class News : MonoBehaviour
    {
        public const string Version = "0.1.0";

        private static Keystone.Mod mod;
        internal static Keystone.Toggle On, Captions;
        internal static Keystone.Choice Corner, Chatter;
        internal static Keystone.Slider Size, Loudness, StaticFor, GrowFor, SpellAfter, LeastGap;

        private Show show;
        private float clock, frameStep, onAt;
        private bool signingOff;
        private float whole, aside, busyUntil, hover;
        private bool hidUI, burning;
        private const float ClearTime = 0.35f;
        private const float FoldTime = 0.3f;
        private const float AsideTime = 0.9f;
        private const float BusyHold = 7f;
        private Live live;
        private Texture2D noise;
        private Color32[] noiseDots;
        private static bool windowWanted;
        private Studio studio;
        private AudioSource voice;
        private Line speaking;
        private float speakingUntil;
        private bool voiceStarted;
        private AudioClip clipNow;
        private float mouth, bright;
        private Guid marksFor;
        private float chutesLookAt, fuelLookAt;
        private static News instance;
        private GUIStyle bannerStyle, smallStyle, captionStyle, tagStyle;
        private static bool letteringReady;

        // A slider's value, or the installed value where there is no slider.
        internal static float Of(Slider slider, float installed)
        {
            // With no slider the installed value is returned, so a setting the page never
            // registered still has its default: StaticTime falls back to 0.7 s, as on the slider.
            return slider == null ? installed : slider;
        }

        // Switches the settings page between its advanced and its simple
        // face for the rows that follow; where that cannot be done, the rows
        // are shown as they are.
        private static void Fine(bool fine)
        {
            // Any exception from switching faces is swallowed, so a Keystone without advanced and
            // simple faces still gets every row, just all on one page.
            try {
                if (fine) Advanced(mod);
                else Simple(mod);
            } catch (Exception) { }
        }

        /// <summary>
        /// Kept out of line so that a call Keystone cannot take fails inside this small method,
        /// where the catch in Fine can reach it, and not while Fine itself is compiled.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Advanced(Keystone.Mod page) { page.Advanced(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Simple(Keystone.Mod page) { page.Simple(); }

        // The lengths of its few moves, seconds: how long he stays on the
        // static before the picture clears, and how long growing to the
        // whole screen takes.
        private static float StaticTime { get { return Of(StaticFor, 0.7f); } }
        private static float GrowTime { get { return Of(GrowFor, 0.45f); } }

        // His settings, registered with Keystone once.
        public static void Setup()
        {
            // Registering twice would add the rows again; the lookup by name checks that the page
            // this class holds is still the one Keystone has, so a new flight scene reuses it.
            if (mod != null && Kit.Find("Kerbal News") == mod) return;
            mod = Kit.Register("Kerbal News", Version, "A news channel in flight: a kerbal anchor at his desk talks over what your flight does, from a small window in a corner of the screen or on the whole screen with the flight beside him. Switch the channel on here, then Alt+N (Option+N on a Mac) brings its window up and takes it down.");
            On = mod.Toggle("on", "News channel", false,
                "On: the channel is ready, nothing shown yet. Alt+N (Option+N on a Mac) brings the anchor's window up in its corner, with static first, and takes it down again; over the window, the button at its top right puts him on the whole screen.");
            Corner = mod.Choice("corner", "His box",
                0, new[] { "bottom right", "bottom left", "top right", "top left" },
                "Which corner of the screen the anchor's box is in.");
            Size = mod.Slider("size", "Box size", 0.28f, 0.15f, 0.5f, "", 2, "How wide his box is, as a share of the screen's width.");
            // His movement, on the advanced face.
            Fine(true);
            StaticFor = mod.Slider("static", "The static as he comes on", 0.7f, 0.2f, 3f, " s", 2, "How long his box shows a television's static before his picture clears.");
            GrowFor = mod.Slider("grow", "Growing to the whole screen takes", 0.45f, 0.1f, 2f, " s", 2, "How long his box takes to grow to the whole screen, and to go back.");
            Fine(false);
            Chatter = mod.Choice("chatter", "How much he talks",
                1, new[] { "only the big moments", "normal", "chatty" },
                "Only the big moments: lift-off, orbit, a landing, a crash and the like. Chatty: more, and sooner after the last line.");
            // His pauses between his lines, on the advanced face.
            Fine(true);
            SpellAfter = mod.Slider("spell", "A quiet spell filled after", 90f, 20f, 600f, " s", 0, "How long he lets the flight go by without a word before he fills the quiet with something of his own: a joke, a fact, the mail. Chatty: half of it.");
            LeastGap = mod.Slider("gap", "The least time between his lines", 3f, 0.5f, 20f, " s", 1, "However much there is to say, no line of his begins sooner than this after the last. Chatty: half of it.");
            Fine(false);
            Loudness = mod.Slider("loudness", "Voice", 0.9f, 0f, 1f, "", 2, "How loud the anchor is (the game's own voice volume applies as well).");
            Captions = mod.Toggle("captions", "Captions", true, "What he says, written at the bottom of the screen.");
        }

        private void Awake()
        {
            instance = this;
            Setup();
            studio = new Studio();
            GameObject voices = new GameObject("KerbalNewsVoice");
            voices.transform.SetParent(transform, false);
            voice = voices.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 0f;
            voice.loop = false;
            voice.priority = 10;
            live = new Live();
            Lines.Read();
        }

        private void Start()
        {
            // KSP's own news: the things the anchor is there for.
            GameEvents.onLaunch.Add(Launched);
            GameEvents.onStageSeparation.Add(Staged);
            GameEvents.onVesselSituationChange.Add(Situation);
            GameEvents.onCrash.Add(Crashed);
            GameEvents.onCrashSplashdown.Add(Crashed);
            GameEvents.onCrewOnEva.Add(Outside);
            GameEvents.onPartCouple.Add(Docked);
            GameEvents.onDominantBodyChange.Add(NewWorld);
            GameEvents.onFlagPlant.Add(Flag);
            GameEvents.OnScienceRecieved.Add(Science);
            GameEvents.OnVesselRecoveryRequested.Add(Recovering);
        }

        private void OnDestroy()
        {
            GameEvents.onLaunch.Remove(Launched);
            GameEvents.onStageSeparation.Remove(Staged);
            GameEvents.onVesselSituationChange.Remove(Situation);
            GameEvents.onCrash.Remove(Crashed);
            GameEvents.onCrashSplashdown.Remove(Crashed);
            GameEvents.onCrewOnEva.Remove(Outside);
            GameEvents.onPartCouple.Remove(Docked);
            GameEvents.onDominantBodyChange.Remove(NewWorld);
            GameEvents.onFlagPlant.Remove(Flag);
            GameEvents.OnScienceRecieved.Remove(Science);
            GameEvents.OnVesselRecoveryRequested.Remove(Recovering);
            RestoreUI();
            if (live != null) live.Destroy();
            if (studio != null) studio.Destroy();
            if (clipNow != null) Destroy(clipNow);
            if (noise != null) Destroy(noise);
            if (instance == this) instance = null;
        }

        // The events that are his: each asks for a line of its kind.

        private static bool Ours(Vessel v) { return v != null && v == FlightGlobals.ActiveVessel; }

        private void Launched(EventReport report)
        {
            launchedAt = Time.time;
            bool runway = FlightGlobals.ActiveVessel != null
                && (FlightGlobals.ActiveVessel.landedAt ?? "").IndexOf("Runway", StringComparison.OrdinalIgnoreCase) >= 0;
            Want(runway && Lines.Has("takeoff") ? "takeoff" : "liftoff", big: true);
        }

        private void Staged(EventReport report)
        {
            // Staging right after a launch is the launch.
            if (Time.time - launchedAt < 3f || Time.time - stageSaidAt < 12f) return;
            stageSaidAt = Time.time;
            Want("staging");
        }

        private void Situation(GameEvents.HostedFromToAction<Vessel, Vessel.Situations> change)
        {
            if (!Ours(change.host)) return;
            // Landing and splashing down only count coming from flight or a suborbital arc; a
            // vessel settling from PRELAUNCH says nothing.
            bool wasFlying = change.from == Vessel.Situations.FLYING || change.from == Vessel.Situations.SUB_ORBITAL;
            switch (change.to) {
                case Vessel.Situations.LANDED:
                    if (!wasFlying) break;
                    bool away = change.host.mainBody != null && change.host.mainBody != FlightGlobals.GetHomeBody();
                    Want(away && Lines.Has("landedaway") ? "landedaway" : "touchdown", big: true);
                    break;
                case Vessel.Situations.SPLASHED:
                    if (wasFlying) Want(Lines.Has("splashdown") ? "splashdown" : "touchdown", big: true);
                    break;
                case Vessel.Situations.ORBITING:
                    Want("orbit", big: true);
                    break;
            }
        }

        private void Crashed(EventReport report)
        {
            // One crash, one line, however KSP reports it now and then again.
            if (Time.time - crashSaidAt < 10f) return;
            crashSaidAt = Time.time;
            Want("crash", big: true);
        }

        private void Outside(GameEvents.FromToAction<Part, Part> action) { Want("eva", big: true); }

        private void Docked(GameEvents.FromToAction<Part, Part> action) { Want("dock", big: true); }

        private void NewWorld(GameEvents.FromToAction<CelestialBody, CelestialBody> action) { Want("newworld", big: true); }

        private void Flag(Vessel vessel) { Want("flag", big: true); }

        private void Science(float amount, ScienceSubject subject, ProtoVessel from, bool reverse)
        {
            // Science lines are at least 30 s apart, and zero or negative amounts say nothing.
            if (amount <= 0f || Time.time - scienceSaidAt < 30f) return;
            scienceSaidAt = Time.time;
            Want("science");
        }

        // A recovered flight: a last line, said after the flight is over.
        private void Recovering(Vessel vessel)
        {
            // Only for the active vessel while the window is up and not folding; the line is
            // handed to Afterwards since this flight scene is about to end.
            if (!Ours(vessel) || show == Show.Off || offAt >= 0f) return;
            Line line = Lines.Pick("recovered");
            if (line != null) Afterwards.Say(line);
        }

        // One thing for the anchor to be going to say, queued until he is
        // free to say it (a new one of the same kind replaces the old one).
        private void Want(string ev, bool big = false)
        {
            if (show == Show.Off || signingOff) return;
            // Filler and welcome do not count as events, so they neither keep the flight beside
            // him nor look eventful.
            if (!Filler(ev) && ev != "welcome") eventAt = clock;
            if (!Lines.Has(ev)) return;
            // Only the big moments: nothing else.
            if (!big && (int)Chatter == 0) return;
            // A new line for the same thing covers the old one.
            waiting.RemoveAll(w => w.Event == ev);
            waiting.Add(new Wanted { Event = ev, Big = big, At = Time.time });
        }

        // One watch on the flight: the moments with the altitude and the
        // speed in them, and - once in a while - the filler.
        private void Watch()
        {
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null) return;
            // The one-time marks belong to a vessel: switching vessels clears them.
            if (v.id != marksFor) { marks.Clear(); marksFor = v.id; }
            bool air = v.situation == Vessel.Situations.FLYING || v.situation == Vessel.Situations.SUB_ORBITAL;
            // Each of these a line the first time each comes up on a flight,
            // once (a descent below, and a climb back above, may come again).
            if (air && v.altitude > 10000 && marks.Add("height")) Want("height");
            if (air && v.mainBody != null && v.mainBody.atmosphere && v.altitude > v.mainBody.atmosphereDepth && marks.Add("space")) Want("space");
            // Height clears below 5 km, so a later climb past 10 km is said again; the 5 km gap
            // keeps it from repeating while hovering around 10 km.
            if (v.altitude < 5000) marks.Remove("height");
            if (air && v.mach > 1.02 && marks.Add("supersonic")) Want("supersonic");
            if (v.mach < 0.8) marks.Remove("supersonic");
            // A reentry needs all of these at once: inside the atmosphere, falling faster than 50
            // m/s, above Mach 4 and over 1000 m/s at the surface; it clears only climbing above 30
            // km.
            if (v.mainBody != null && v.mainBody.atmosphere && v.altitude < v.mainBody.atmosphereDepth && v.verticalSpeed < -50 && v.mach > 4 && v.srfSpeed > 1000 && marks.Add("reentry")) Want("reentry", big: true);
            if (v.verticalSpeed > 0 && v.altitude > 30000) marks.Remove("reentry");
            // Low on fuel with the engines burning.
            if (Time.time >= fuelLookAt) {
                // Fuel and engines are counted once a second, not every frame, since every part is
                // walked.
                fuelLookAt = Time.time + 1f;
                double amount = 0, max = 0;
                burning = false;
                foreach (Part part in v.parts) {
                    foreach (PartResource resource in part.Resources) {
                        if (resource.resourceName == "LiquidFuel" || resource.resourceName == "SolidFuel" || resource.resourceName == "MonoPropellant") {
                            amount += resource.amount;
                            max += resource.maxAmount;
                        }
                    }
                    var engine = part.FindModuleImplementing<ModuleEngines>();
                    if (engine != null && engine.EngineIgnited && engine.finalThrust > 0f) burning = true;
                }
                // No tanks counts as full, so a vessel without fuel never gets the low-fuel line.
                double fraction = max > 0 ? amount / max : 1.0;
                // Below 10% it is said once; above 20% it can be said again.
                if (burning && fraction < 0.1 && fraction > 0 && marks.Add("lowfuel")) Want("lowfuel");
                if (fraction > 0.2) marks.Remove("lowfuel");
            }
            if (Time.time >= chutesLookAt) {
                // Chutes are checked twice a second; the mark clears when none is open, so a
                // second deployment is said again.
                chutesLookAt = Time.time + 0.5f;
                bool deployed = false;
                foreach (Part part in v.parts) {
                    var chute = part.FindModuleImplementing<ModuleParachute>();
                    if (chute != null && (chute.deploymentState == ModuleParachute.deploymentStates.SEMIDEPLOYED || chute.deploymentState == ModuleParachute.deploymentStates.DEPLOYED)) { deployed = true; break; }
                }
                if (deployed && marks.Add("chutes")) Want("chutes", big: true);
                if (!deployed) marks.Remove("chutes");
            }
            // Sunrise, from space.
            bool lit = Lit(v);
            bool space = (v.situation == Vessel.Situations.ORBITING || v.situation == Vessel.Situations.ESCAPING || v.situation == Vessel.Situations.SUB_ORBITAL) && v.altitude > 20000;
            if (!lit && space) marks.Add("night");
            // Sunrise only after this vessel has been seen in the dark, and only from space (above
            // 20 km): marks.Remove is true only when night was marked.
            if (lit && marks.Remove("night") && space) Want("sunrise");
            // Filler: time enough, nothing being said and nothing waiting.
            float spellAfter = Of(SpellAfter, 90f);
            // Chatter 2, chatty, fills the quiet after half the time: 45 s with the 90 s default.
            float spellFor = (int)Chatter == 2 ? spellAfter * 0.5f : spellAfter;
            // Chatter 0 never fills the quiet, and filler only comes with nothing said and nothing
            // waiting.
            if ((int)Chatter > 0 && speaking == null && Time.time - lastSaid > spellFor && waiting.Count == 0) Want(Spell(v, lit));
        }

        // What the quiet gets filled with, sometimes the more particular
        // thing the flight is doing (a warp, the night side, coasting, a
        // rover, a cruise) before the anchor's own programme.
        private string Spell(Vessel v, bool lit)
        {
            bool orbit = v.situation == Vessel.Situations.ORBITING || v.situation == Vessel.Situations.ESCAPING || v.situation == Vessel.Situations.SUB_ORBITAL;
            bool low = v.situation == Vessel.Situations.FLYING;
            string particular = null;
            if (TimeWarp.CurrentRate > 1.5f) particular = "warp";
            else if (!lit && (orbit || low)) particular = "night";
            else if (orbit && !burning) particular = "coast";
            else if (v.situation == Vessel.Situations.LANDED && v.srfSpeed > 2 && Wheeled(v)) particular = "rover";
            else if (low && Math.Abs(v.verticalSpeed) < 15 && v.srfSpeed > 40 && v.heightFromTerrain > 300) particular = "cruise";
            // Half the time, when the flight is doing something particular, the filler is about
            // it.
            if (particular != null && Lines.Has(particular) && UnityEngine.Random.value < 0.5f) return particular;
            // The anchor's own programme, weighted.
            float total = 0f;
            foreach (float w in studioWeights) total += w;
            // A weighted pick: with weights totalling 9.7, "quiet" is picked with 3/9.7, about
            // 31%. A kind without lines is skipped and its share falls through to the end, so
            // "quiet" comes back.
            float pick = UnityEngine.Random.value * total;
            for (int i = 0; i < studioKinds.Length; i++) {
                if (pick < studioWeights[i] && Lines.Has(studioKinds[i])) return studioKinds[i];
                pick -= studioWeights[i];
            }
            return "quiet";
        }

        // Whether an event fills the quiet: one of the particular things Spell picks, or the
        // anchor's own programme.
        private static bool Filler(string ev)
        {
            return ev == "warp" || ev == "night" || ev == "coast" || ev == "rover" || ev == "cruise" || Array.IndexOf(studioKinds, ev) >= 0;
        }

        // Lit by the sun: the sun above the horizon as seen from the
        // vessel's height over the body.
        private static bool Lit(Vessel v)
        {
            CelestialBody sun = Planetarium.fetch != null ? Planetarium.fetch.Sun : null;
            if (sun == null || v.mainBody == null || v.mainBody == sun) return true;
            Vector3d position = v.GetWorldPos3D();
            Vector3d up = (position - v.mainBody.position).normalized;
            Vector3d toSun = (sun.position - position).normalized;
            double radius = v.mainBody.Radius;
            // The angle the horizon sits below level from this height: at an altitude equal to the
            // radius, acos(1/2) is 60 degrees.
            double below = Math.Acos(radius / (radius + Math.Max(0, v.altitude)));
            // The sun is up when it is above that lowered horizon; on the sun itself, or with no
            // sun, everything counts as lit.
            return Vector3d.Dot(up, toSun) > -Math.Sin(below);
        }

        // Any wheel that is not a landing leg.
        private static bool Wheeled(Vessel v)
        {
            foreach (Part part in v.parts) {
                var wheel = part.FindModuleImplementing<ModuleWheelBase>();
                if (wheel != null && wheel.wheelType != WheelType.LEG) return true;
            }
            return false;
        }

        // How much the anchor's own work costs, logged when a frame's costs
        // more than a flight can afford.
        private static readonly Stopwatch ownWork = new Stopwatch();
        private static void Slow(string what, EventType? type = null)
        {
            double ms = ownWork.Elapsed.TotalMilliseconds;
            // Only frames of more than 30 ms of his own work are logged.
            if (ms > 30)
                Debug.Log("[Kerbal News] " + what + (type.HasValue ? " (" + type + ")" : "")
                    + " took " + ms.ToString("F0", CultureInfo.InvariantCulture) + " ms (frame " + Time.frameCount
                    + ", " + GC.CollectionCount(0) + " collections so far)");
        }

        private void Update() { ownWork.Reset(); ownWork.Start(); Tick(); Slow("its work this frame"); }
        private void Tick()
        {
            // One step of the channel's own clock per frame, capped at 0.1 s, so a long hitch does
            // not skip the static or the growing; when frames are captured at a fixed rate, each
            // frame counts 1/rate, e.g. 1/30 s at 30.
            frameStep = Time.captureFramerate > 0 ? 1f / Time.captureFramerate : Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // clock runs on unscaled time, so time warp and the pause menu do not speed up or stop
            // the window's moves; the talking, by contrast, is timed with Time.time.
            clock += frameStep;
            // The keyboard: Alt+N (Option+N on a Mac).
            if (On && !letteringReady) ReadyLettering();
            if (On && GameSettings.MODIFIER_KEY.GetKey()
                && Input.GetKeyDown(KeyCode.N)) Key();
            if (!On) windowWanted = false;
            bool wanted = On && windowWanted;
            // A window already on its way down is shut FoldTime after offAt, the length of the
            // fold drawn in Draw.
            if (show != Show.Off && offAt >= 0f && clock - offAt > FoldTime) Close();
            if (wanted && show == Show.Off) Open();
            else if (!wanted && show != Show.Off && offAt < 0f) { offAt = clock; RestoreUI(); }   // going: the game's interface with him
            if (show == Show.Off) return;
            // While the studio is not built, each frame does one more build step.
            if (!studio.Built) {
                // Built over a few frames, with the static still going.
                if (studio.BuildStep()) studio.Drawing = true;
                // A failed build: the channel goes off.
                else if (studio.Failed) { CouldNotBuild(); return; }
                // Not built yet: the static holds until it is.
                else if (clock - onAt > StaticTime - 0.05f) onAt = clock - (StaticTime - 0.05f);
            }
            studio.KeepSunOff();
            // whole goes 0 to 1 in GrowTime seconds: with the 0.45 s default and 60 frames a
            // second, about 0.037 a frame.
            whole = Mathf.MoveTowards(whole, show == Show.Whole ? 1f : 0f, frameStep / GrowTime);
            // Each eventful frame pushes the end of the busy spell BusyHold (7 s) on, so the
            // flight stays beside him until 7 s after the last event.
            if (show == Show.Whole && Eventful()) busyUntil = clock + BusyHold;
            // The flight only comes in beside him once he fills the screen, never while he is
            // still growing.
            bool asideWanted = show == Show.Whole && whole >= 1f && clock < busyUntil;
            aside = Mathf.MoveTowards(aside, asideWanted ? 1f : 0f, frameStep / AsideTime);
            studio.Aside(Mathf.SmoothStep(0f, 1f, aside));
            studio.Wider(Mathf.SmoothStep(0f, 1f, whole));
            // The flight's own picture is kept going only while it is on screen and no game dialog
            // is over it.
            live.Keep(aside > 0f && !GameOnTop());
            Watch();
            // He says nothing until the static has run out.
            if (clock - onAt > StaticTime) Speak();
        }

        // Alt+N: the window up; while he is on the air, his signing-off line
        // first (where there is one) and the window down after it.
        private void Key()
        {
            if (!On) return;
            // Only while he is on the air, past the static and its ClearTime of clearing, and not
            // going already: a second Alt+N during the signing-off line, or with no signoff line,
            // falls through and takes the window down at once.
            if (windowWanted && !signingOff && show != Show.Off && offAt < 0f
                && clock - onAt > StaticTime + ClearTime && Lines.Has("signoff")) {
                signingOff = true;
                // Anything waiting or being said gives way to the signing-off line; Speak takes
                // the window down when it ends.
                waiting.Clear();
                voice.Stop();
                speaking = null;
                Say("signoff");
                return;
            }
            windowWanted = !windowWanted;
            signingOff = false;
        }

        private void CouldNotBuild()
        {
            ScreenMessages.PostScreenMessage("Kerbal News: the newsroom could not be built (" + studio.Said + ")", 6f);
            windowWanted = false;
            // The setting is switched off too, so Tick does not try to open it again on the next
            // frame.
            On.Value = false;
            Close();
        }

        private void Open()
        {
            // A studio that failed before is torn down first, so opening again starts a fresh
            // build.
            if (studio.Failed) studio.Destroy();
            studio.Drawing = true;
            show = Show.Small;
            onAt = clock;
            offAt = -1f;
            // Every open starts small, with nothing beside him and nothing left over from the last
            // time on the air.
            whole = aside = 0f;
            busyUntil = 0f;
            waiting.Clear();
            Want("welcome", big: true);
            Vessel v = FlightGlobals.ActiveVessel;
            if (v != null && v.situation == Vessel.Situations.PRELAUNCH)
                Want((v.landedAt ?? "").IndexOf("Runway", StringComparison.OrdinalIgnoreCase) >= 0 && Lines.Has("runway") ? "runway" : "pad", big: true);
        }

        private void Close()
        {
            show = Show.Off;
            offAt = -1f;
            whole = aside = hover = 0f;
            studio.Drawing = false;
            studio.Aside(0f);
            studio.Wider(0f);
            live.Keep(false);
            RestoreUI();
            voice.Stop();
            speaking = null;
            signingOff = false;
            waiting.Clear();
            mouth = bright = 0f;
        }

        // Putting him on the whole screen, and back. The game's interface is
        // put away the way the game does it itself (GameEvents.onHideUI, and
        // onShowUI on the way back).
        private void GoWhole()
        {
            // Only from the small window, and not while it is folding.
            if (show != Show.Small || offAt >= 0f) return;
            show = Show.Whole;
            UIMasterController master = UIMasterController.Instance;
            // hidUI records that the interface was put away by him, so RestoreUI only brings back
            // what he hid, not what the player hid with F2.
            if (master != null && master.IsUIShowing) {
                hidUI = true;
                try { GameEvents.onHideUI.Fire(); }
                catch (Exception e) { Debug.LogWarning("[Kerbal News] putting the game's interface away: " + e.Message); }
            }
        }

        private void GoSmall()
        {
            if (show != Show.Whole) return;
            show = Show.Small;
            RestoreUI();
        }

        // The game's interface back, once, if it was put away by him and is
        // not showing already.
        private void RestoreUI()
        {
            if (!hidUI) return;
            hidUI = false;
            UIMasterController master = UIMasterController.Instance;
            // Cleared before the check, so a player who has brought the interface back already
            // gets no second onShowUI.
            if (master == null || master.IsUIShowing) return;
            try { GameEvents.onShowUI.Fire(); }
            catch (Exception e) { Debug.LogWarning("[Kerbal News] bringing the game's interface back: " + e.Message); }
        }

        // Whether something is happening that the flight should be shown
        // beside him for.
        private bool Eventful()
        {
            // Any event in the last second of the channel's clock counts, even one with no line of
            // its own: Want records eventAt before it checks for lines.
            if (clock - eventAt < 1f) return true;
            // Lines about a real event keep the flight beside him while they last; the welcome,
            // the filler and the sign-off do not.
            if (speaking != null && speaking.Event != "welcome" && !Filler(speaking.Event) && speaking.Event != "signoff") return true;
            Vessel v = FlightGlobals.ActiveVessel;
            return burning && v != null && v.situation != Vessel.Situations.PRELAUNCH;
        }

        // The game's own screens, over the flight: his whole-screen mode
        // goes behind them.
        private static bool GameOnTop()
        {
            try {
                if (PauseMenu.exists && PauseMenu.isOpen) return true;
                if (FlightResultsDialog.isDisplaying) return true;
                // Any exception counts as nothing on top, so the window keeps drawing.
                return PopupDialog.CheckForOpenDialogs();
            } catch (Exception) { return false; }
        }

        // Going on the air: the line he is saying finished first, then the
        // next one waiting, the big ones before the rest.
        private void Speak()
        {
            if (speaking != null) {
                // A line is over when its sound stops, or, if no sound has started, when its
                // estimated time is up.
                if (!(voiceStarted ? !voice.isPlaying : Time.time > speakingUntil)) return;
                speaking = null;
                // lastSaid is taken from the end of a line, so LeastGap and the quiet spell count
                // from when he stopped talking.
                lastSaid = Time.time;
                studio.Mood(0.15f);
                if (signingOff) {
                    // The signing-off line is done: off the air, window down.
                    signingOff = false;
                    windowWanted = false;
                    return;
                }
            }
            // A line that has waited too long, and a pad line once the
            // flight is something else.
            waiting.RemoveAll(w => Time.time - w.At > (w.Big ? 20f : 8f));
            Vessel v = FlightGlobals.ActiveVessel;
            if (v == null || v.situation != Vessel.Situations.PRELAUNCH)
                waiting.RemoveAll(w => w.Event == "pad" || w.Event == "runway");
            if (waiting.Count == 0) return;
            // The least time between his lines, halved when he is chatty.
            float gap = Of(LeastGap, 3f);
            float clear = (int)Chatter == 2 ? gap * 0.5f : gap;
            if (Time.time - lastSaid < clear) return;
            // The first big line waiting goes first; otherwise the oldest, since Want adds to the
            // end.
            Wanted pick = waiting.Find(w => w.Big) ?? waiting[0];
            waiting.Remove(pick);
            Say(pick.Event);
        }

        private bool Say(string ev)
        {
            // A line named for the event comes first; otherwise one is picked from the event's
            // lines.
            Line line = Lines.Named(ev) ?? Lines.Pick(ev);
            if (line == null) return false;
            speaking = line;
            voiceStarted = false;
            studio.Mood(MoodOf(line.Event));
            // The caption's time without a voice: 2.5 s plus 0.065 s a character, e.g. 60
            // characters give 6.4 s.
            speakingUntil = Time.time + 2.5f + 0.065f * line.Caption.Length;
            string path = Lines.SoundOf(line);
            if (path != null) StartCoroutine(Lines.Load(path, clip => {
                // A clip that arrives after its line has been replaced or cut off is thrown away,
                // not played over the next one.
                if (clip == null || speaking != line) {
                    if (clip != null) Destroy(clip);
                    return;
                }
                // Only one loaded clip is kept; the last is destroyed when a new one plays.
                if (clipNow != null) Destroy(clipNow);
                clipNow = clip;
                voice.clip = clip;
                // The game's voice volume scales his loudness; at zero he is silent.
                voice.volume = Loudness * Mathf.Clamp01(GameSettings.VOICE_VOLUME);
                voice.Play();
                voiceStarted = true;
            }));
            return true;
        }

        private static float MoodOf(string ev)
        {
            switch (ev) {
                case "liftoff": case "orbit": case "space": case "touchdown": case "landedaway": case "splashdown": case "dock": case "flag": return 0.75f;
                case "science": case "welcome": case "staging": case "eva": case "chutes": case "height": case "newworld": return 0.4f;
                case "crash": return -0.9f;
                case "reentry": case "lowfuel": return -0.35f;
                case "joke": return 0.6f;
                case "sunrise": case "mail": case "studio": case "ad": return 0.35f;
                default: return 0.15f;
            }
        }

        // The lips work to what the voice is saying: how loud it is now, and
        // how high. Nothing to hear, nothing to move.
        private void LateUpdate()
        {
            if (show == Show.Off || studio == null) return;
            float level = 0f, pitch = 0f;
            AudioClip clip = voice.clip;
            // The clip must be longer than the sample window, or nothing is read and the lips stay
            // shut.
            if (voice.isPlaying && clip != null && clip.samples > samples.Length) {
                // The read is clamped to keep the window of samples inside the clip.
                int offset = Mathf.Clamp(voice.timeSamples, 0, clip.samples - samples.Length / Mathf.Max(1, clip.channels) - 1);
                if (clip.GetData(samples, offset)) {
                    double sum = 0;
                    int crossings = 0;
                    for (int i = 0; i < samples.Length; i++) {
                        sum += samples[i] * samples[i];
                        if (i > 0 && (samples[i] >= 0) != (samples[i - 1] >= 0)) crossings++;
                    }
                    // Shut while nothing audible is being said.
                    level = Mathf.Clamp01(((float)Math.Sqrt(sum / samples.Length) - 0.015f) * 7f);
                    // Sign changes give a rough pitch: 1400 crossings a second reads as zero, 2800
                    // and up as 1, none as -1.
                    pitch = Mathf.Clamp(((float)crossings * clip.frequency * Mathf.Max(1, clip.channels) / samples.Length - 1400f) / 1400f, -1f, 1f);
                }
            }
            // Opens faster than it shuts.
            float speed = level > mouth ? 30f : 14f;
            mouth = Mathf.MoveTowards(mouth, level, speed * Time.unscaledDeltaTime);
            // The brightness only follows the pitch while there is sound to hear; otherwise it
            // settles back to zero.
            bright = Mathf.MoveTowards(bright, level > 0.05f ? pitch : 0f, 6f * Time.unscaledDeltaTime);
            studio.Mouth(mouth, bright);
        }

        // His window's own lettering, made ready before its first frame:
        // every glyph the window spells, in Unity's built-in Arial, in both
        // faces it uses, at the sizes the styles below are sized to.
        private static void ReadyLettering()
        {
            if (letteringReady) return;
            // Set first, so a missing font is not looked for again every frame.
            letteringReady = true;
            Stopwatch work = Stopwatch.StartNew();
            Font face = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (face == null) return;
            string letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 .,:;!?'\"-()·";
            int tall = Screen.height;
            // The sizes are the ones Styles uses, so the glyphs asked for are the glyphs drawn.
            foreach (int size in new[] { Mathf.Max(14, tall / 30), Mathf.Max(11, tall / 55) })
                face.RequestCharactersInTexture(letters, size, FontStyle.Bold);
            face.RequestCharactersInTexture(letters, Mathf.Max(13, tall / 42), FontStyle.Normal);
            Debug.Log("[Kerbal News] the window's lettering made ready in " + work.Elapsed.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture) + " ms");
        }

        private void Styles()
        {
            int tall = Mathf.Max(14, Screen.height / 30);
            int small = Mathf.Max(11, Screen.height / 55);
            // The styles are rebuilt only when the screen height changes the banner's size.
            if (bannerStyle != null && bannerStyle.fontSize == tall) return;
            bannerStyle = new GUIStyle(GUI.skin.label) { fontSize = tall, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
            smallStyle = new GUIStyle(GUI.skin.label) { fontSize = small, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, normal = { textColor = Color.white } };
            tagStyle = new GUIStyle(GUI.skin.label) { fontSize = small, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            captionStyle = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(13, Screen.height / 42), alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = Color.white } };
        }

        // His window, in the corner that was set, over the game.
        private Rect Box()
        {
            float width = Screen.width * Size;
            // The box is 16:9: at 1920 wide with Size 0.28, 537.6 by 302.4.
            float height = width * 9f / 16f;
            float inset = Mathf.Max(Screen.width * 0.045f, 56f);
            float top = Screen.height * 0.11f;
            // The bottom corners sit 24% of the screen's height up from the bottom, the top ones
            // 11% down from the top.
            float above = Screen.height * 0.24f;
            switch ((int)Corner) {
                case 1: return new Rect(inset, Screen.height - above - height, width, height);   // bottom left
                case 2: return new Rect(Screen.width - inset - width, top, width, height);       // top right
                case 3: return new Rect(inset, top, width, height);                              // top left
                default: return new Rect(Screen.width - inset - width, Screen.height - above - height, width, height);
            }
        }

        // A rectangle between his window's and the screen: the way in and
        // out of his whole-screen mode.
        private static Rect Between(Rect from, Rect to, float t)
        {
            return new Rect(Mathf.Lerp(from.x, to.x, t), Mathf.Lerp(from.y, to.y, t), Mathf.Lerp(from.width, to.width, t), Mathf.Lerp(from.height, to.height, t));
        }

        // A square of one plain colour.
        internal static void Fill(Rect r, Color c)
        {
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, c, 0, 0);
        }

        private void OnGUI() { EventType seen = Event.current.type; ownWork.Reset(); ownWork.Start(); Draw(); Slow("its drawing", seen); }
        private void Draw()
        {
            if (show == Show.Off || studio == null) return;
            Event e = Event.current;
            Rect box = Box();
            Rect screen = new Rect(0, 0, Screen.width, Screen.height);
            float t = Mathf.SmoothStep(0f, 1f, whole);
            // Growing or whole, he goes behind the game's own screens.
            if (t > 0f && GameOnTop()) return;
            float age = clock - onAt;
            bool onAir = offAt < 0f && age > StaticTime;
            // The corner buttons: growing (small only) and taking it back
            // (whole only).
            Rect grow = GrowButton(box);
            Rect shrink = ShrinkButton();
            // Clicks only count once he is live; a click on the grow button needs the mouse over
            // the box long enough for it to show (hover above 0.5).
            if (e.type == EventType.MouseDown && e.button == 0 && onAir) {
                if (show == Show.Small && whole <= 0f && hover > 0.5f && grow.Contains(e.mousePosition)) { GoWhole(); e.Use(); return; }
                if (show == Show.Whole && whole >= 1f && shrink.Contains(e.mousePosition)) { GoSmall(); e.Use(); }
                return;
            }
            // Everything below draws, so only on Repaint.
            if (e.type != EventType.Repaint) return;
            Styles();
            bool over = show == Show.Small && whole <= 0f && onAir && box.Contains(e.mousePosition);
            hover = Mathf.MoveTowards(hover, over ? 1f : 0f, frameStep / 0.15f);
            // His window: on his static at first, and - in his whole-screen
            // mode - growing to the screen as it goes, his border with it.
            Rect picture = Between(box, screen, t);
            // While folding nothing else is drawn.
            if (offAt >= 0f) { Fold(picture, Mathf.Clamp01((clock - offAt) / FoldTime)); return; }
            // The gold border fades out as he grows.
            if (t < 1f) Fill(new Rect(picture.x - 3, picture.y - 3, picture.width + 6, picture.height + 6), new Color(0.85f, 0.6f, 0.1f, 1f - t));
            if (studio.Picture != null) GUI.DrawTexture(picture, studio.Picture, ScaleMode.ScaleAndCrop, false);
            else Fill(picture, Color.black);
            if (age < StaticTime + ClearTime) Static(picture, age);
            string watching = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.GetDisplayName() : "";
            // The flight, beside him while something is happening.
            if (aside > 0f && t >= 1f) Beside(Inset(aside), aside);
            // "LIVE" from the channel, and its name, across the screen in his
            // whole-screen mode.
            float banner = Mathf.Clamp01((t - 0.6f) / 0.4f);
            float nameBar = Mathf.Clamp01(1f - t * 3f);
            if (banner > 0f) {
                float height = Screen.height * 0.09f;
                Fill(new Rect(0, Screen.height * 0.74f, Screen.width, height), new Color(0.03f, 0.07f, 0.18f, 0.88f * banner));
                Fill(new Rect(0, Screen.height * 0.74f, Screen.width, 3), new Color(0.85f, 0.6f, 0.1f, banner));
                Fill(new Rect(Screen.width * 0.04f, Screen.height * 0.74f + height * 0.22f, height * 1.2f, height * 0.56f), new Color(0.8f, 0.1f, 0.1f, banner));
                GUI.color = new Color(1f, 1f, 1f, banner);
                GUI.Label(new Rect(Screen.width * 0.04f, Screen.height * 0.74f + height * 0.22f, height * 1.2f, height * 0.56f), "LIVE", tagStyle);
                GUI.Label(new Rect(Screen.width * 0.04f + height * 1.5f, Screen.height * 0.74f, Screen.width * 0.6f, height), "KERBAL NEWS NETWORK" + (watching.Length > 0 ? "   ·   " + watching : ""), bannerStyle);
                GUI.color = Color.white;
            }
            // The small box's own "LIVE" and name, at the foot of the box.
            if (nameBar > 0f) {
                float height = Mathf.Max(18f, picture.height * 0.13f);
                Rect bar = new Rect(picture.x - 3, picture.yMax + 3, picture.width + 6, height);
                Fill(bar, new Color(0.03f, 0.07f, 0.18f, 0.9f * nameBar));
                Fill(new Rect(bar.x + 6, bar.y + height * 0.15f, height * 1.5f, height * 0.7f), new Color(0.8f, 0.1f, 0.1f, nameBar));
                GUI.color = new Color(1f, 1f, 1f, nameBar);
                GUI.Label(new Rect(bar.x + 6, bar.y + height * 0.15f, height * 1.5f, height * 0.7f), "LIVE", tagStyle);
                GUI.Label(new Rect(bar.x + 12 + height * 1.5f, bar.y, bar.width - height * 1.5f - 16, height), "KNN" + (watching.Length > 0 ? " · " + watching : ""), smallStyle);
                GUI.color = Color.white;
            }
            if (Captions && speaking != null && age > StaticTime) {
                float width = Screen.width * 0.56f;
                Rect words = new Rect((Screen.width - width) * 0.5f, Screen.height * (t > 0.5f ? 0.84f : 0.66f), width, Screen.height * 0.08f);
                // Clear of his box while it is small.
                if (t <= 0.5f) words = Aside(words, box);
                captionText.text = speaking.Caption;
                float height = captionStyle.CalcHeight(captionText, words.width) + 8f;
                // Captions taller than their place grow up and down from its middle.
                if (height > words.height) words = new Rect(words.x, words.y - (height - words.height) * 0.5f, words.width, height);
                Fill(words, new Color(0f, 0f, 0f, 0.55f));
                GUI.Label(words, captionText, captionStyle);
            }
            if (hover > 0f && t <= 0f) Button(grow, outward: true, a: hover * (grow.Contains(e.mousePosition) ? 1f : 0.75f));
            if (t >= 1f) Button(shrink, outward: false, a: shrink.Contains(e.mousePosition) ? 1f : 0.7f);
        }

        // The captions moved aside, where they would run over his box and
        // its name bar, to the side of the screen away from him.
        private static Rect Aside(Rect caption, Rect box)
        {
            float gap = 12f;
            float barHeight = Mathf.Max(18f, box.height * 0.13f) + 6f;
            Rect him = new Rect(box.x - 3 - gap, box.y - 3 - gap, box.width + 6 + gap * 2, box.height + 6 + barHeight + gap * 2);
            // Captions clear of his box and its bar are left where they are.
            if (!caption.Overlaps(him)) return caption;
            float room = Screen.width * 0.3f;
            float inset = Mathf.Max(Screen.width * 0.045f, 56f);
            if (box.center.x > Screen.width * 0.5f) {
                float left = him.x;
                // Boxes on the right push the captions left: they end where the box begins and
                // begin no further left than the inset, keeping at least 30% of the screen's width
                // where possible.
                float start = Mathf.Max(inset, Mathf.Min(caption.x, left - room));
                return new Rect(start, caption.y, Mathf.Max(0f, left - start), caption.height);
            }
            float from = him.xMax;
            // Boxes on the left push them right, to no further than the inset from the right-hand
            // edge.
            float to = Mathf.Min(Screen.width - inset, Mathf.Max(caption.xMax, from + room));
            return new Rect(from, caption.y, Mathf.Max(0f, to - from), caption.height);
        }

        // The corner buttons: growing at the top right of his box, taking
        // it back at the top right of the screen.
        private static Rect GrowButton(Rect box)
        {
            // The grow button is 17% of the box's height, held between 22 and 44 pixels.
            float side = Mathf.Clamp(box.height * 0.17f, 22f, 44f);
            return new Rect(box.xMax - side - 6, box.y + 6, side, side);
        }

        private static Rect ShrinkButton()
        {
            float side = Mathf.Clamp(Screen.height * 0.036f, 26f, 52f);
            float inset = Mathf.Max(10f, Screen.height * 0.025f);
            return new Rect(Screen.width - side - inset, inset, side, side);
        }

        // A button: four corner marks, turned outward or inward.
        private static void Button(Rect b, bool outward, float a)
        {
            Fill(b, new Color(0.02f, 0.04f, 0.1f, 0.72f * a));
            float arm = b.width * 0.22f;
            float reach = b.width * 0.2f;
            float thick = Mathf.Max(2f, Mathf.Round(b.width * 0.08f));
            Color mark = new Color(1f, 1f, 1f, a);
            float left = b.x + arm, top = b.y + arm, right = b.xMax - arm, bottom = b.yMax - arm;
            if (outward) {
                Bracket(left, top, 1, 1, reach, thick, mark);
                Bracket(right, top, -1, 1, reach, thick, mark);
                Bracket(left, bottom, 1, -1, reach, thick, mark);
                Bracket(right, bottom, -1, -1, reach, thick, mark);
            } else {
                // Inward marks start a reach in, so the corners point into the middle.
                Bracket(left + reach, top + reach, -1, -1, reach, thick, mark);
                Bracket(right - reach, top + reach, 1, -1, reach, thick, mark);
                Bracket(left + reach, bottom - reach, -1, 1, reach, thick, mark);
                Bracket(right - reach, bottom - reach, 1, 1, reach, thick, mark);
            }
        }

        private static void Bracket(float x, float y, int dx, int dy, float len, float th, Color c)
        {
            // dx and dy give the way each arm runs from the corner; a negative one draws back from
            // x or y.
            Fill(new Rect(dx > 0 ? x : x - len, dy > 0 ? y : y - th, len, th), c);
            Fill(new Rect(dx > 0 ? x : x - th, dy > 0 ? y : y - len, th, len), c);
        }

        // The flight's box on the right-hand side of the screen, growing
        // out from its middle.
        private static Rect Inset(float a)
        {
            float width = Screen.width * 0.5f;
            float height = width * 9f / 16f;
            float grow = Mathf.SmoothStep(0f, 1f, a);
            // The flight's box is half the screen wide, 16:9, its right edge at 95.5% of the width
            // and its middle at 40% of the height.
            Rect full = new Rect(Screen.width * 0.955f - width, Screen.height * 0.4f - height * 0.5f, width, height);
            return new Rect(full.center.x - width * grow * 0.5f, full.center.y - height * grow * 0.5f, width * grow, height * grow);
        }

        // The flight growing out beside the anchor, under a "LIVE" of its
        // own.
        private void Beside(Rect box, float a)
        {
            Fill(new Rect(box.x - 3, box.y - 3, box.width + 6, box.height + 6), new Color(0.85f, 0.6f, 0.1f, Mathf.Clamp01(a * 3f)));
            Texture flight = live.Picture;
            if (flight != null) GUI.DrawTexture(box, flight, ScaleMode.ScaleAndCrop, false);
            else Fill(box, new Color(0.02f, 0.03f, 0.06f));
            if (a < 0.7f) return;
            float tagShown = Mathf.Clamp01((a - 0.7f) / 0.3f);
            float height = Mathf.Max(18f, box.height * 0.075f);
            Rect tag = new Rect(box.x + height * 0.4f, box.y + height * 0.4f, height * 1.9f, height);
            Fill(tag, new Color(0.8f, 0.1f, 0.1f, tagShown));
            GUI.color = new Color(1f, 1f, 1f, tagShown);
            GUI.Label(tag, "LIVE", tagStyle);
            GUI.color = Color.white;
        }

        // The television's static, out of the game's own noise picture where
        // there is one and out of our own otherwise, opening from a line
        // across the middle and fading as the picture clears.
        private void Static(Rect r, float since)
        {
            // The static opens from a line to the full picture in its first 0.12 s.
            float opening = Mathf.SmoothStep(0f, 1f, since / 0.12f);
            // And fades over the ClearTime after StaticTime.
            float clearing = 1f - Mathf.Clamp01((since - StaticTime) / ClearTime);
            float slice = Mathf.Max(2f, r.height * opening);
            Rect sliver = new Rect(r.x, r.center.y - slice * 0.5f, r.width, slice);
            if (opening < 1f) Fill(r, Color.black);
            GUI.color = new Color(1f, 1f, 1f, clearing);
            Texture image = GameStatic();
            // A third of the game's picture is drawn, taking the next of three frames ten times a
            // second.
            if (image != null) GUI.DrawTextureWithTexCoords(sliver, image, new Rect((int)(clock * 10f) % 3 / 3f, 2f / 3, 1f / 3, 1f / 3), false);
            else GUI.DrawTexture(sliver, Noise(), ScaleMode.StretchToFill, false);
            GUI.color = Color.white;
            Fill(new Rect(sliver.x, sliver.y + (since * 1.4f % 1f) * sliver.height, sliver.width, Mathf.Max(2f, sliver.height * 0.07f)), new Color(1f, 1f, 1f, 0.14f * clearing));
            if (opening < 1f) Fill(sliver, new Color(1f, 1f, 1f, 0.6f * (1f - opening)));
        }

        // Switching off: his picture shutting to a line across its middle,
        // and then the line shrinking to nothing.
        private void Fold(Rect r, float t)
        {
            // For the first 60% of the fold the picture shuts to a line; for the rest, the line
            // shrinks across.
            if (t < 0.6f) {
                float shut = 1f - Mathf.SmoothStep(0f, 1f, t / 0.6f);
                float slice = Mathf.Max(2f, r.height * shut);
                Rect sliver = new Rect(r.x, r.center.y - slice * 0.5f, r.width, slice);
                if (studio.Picture != null) GUI.DrawTexture(sliver, studio.Picture, ScaleMode.StretchToFill, false);
                else Fill(sliver, Color.black);
                Fill(sliver, new Color(1f, 1f, 1f, 0.85f * (1f - shut)));
                return;
            }
            float closed = 1f - Mathf.SmoothStep(0f, 1f, (t - 0.6f) / 0.4f);
            float bar = Mathf.Max(2f, r.width * closed);
            // The line is never less than 2 pixels wide while it shrinks.
            Fill(new Rect(r.center.x - bar * 0.5f, r.center.y - 1f, bar, 2f), new Color(1f, 1f, 1f, 0.3f + 0.7f * closed));
        }

        // The game's own noise picture, from the crew portraits' prefab.
        private static Texture gameStatic;
        private static Texture GameStatic()
        {
            if (gameStatic == null) {
                try {
                    KerbalPortraitGallery gallery = KerbalPortraitGallery.Instance;
                    if (gallery != null && gallery.portraitPrefab != null) gameStatic = gallery.portraitPrefab.overlayImg;
                } catch (Exception) { }
            }
            return gameStatic;
        }

        // Our own noise picture, renewed a few times a second (filtering
        // left off, so the dots stay dots).
        private Texture2D Noise()
        {
            if (noise == null) {
                noise = new Texture2D(160, 90, TextureFormat.RGBA32, false) { name = "Kerbal News: static", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                noiseDots = new Color32[160 * 90];
            }
            // New dots every 0.07 s of the channel's clock, about 14 times a second.
            if (clock - noiseAt >= 0.07f) {
                noiseAt = clock;
                for (int i = 0; i < noiseDots.Length; i++) { byte grey = (byte)grain.Next(256); noiseDots[i] = new Color32(grey, grey, grey, 255); }
                noise.SetPixels32(noiseDots);
                noise.Apply(false);
            }
            return noise;
        }

        /// <summary>
        /// Set well in the past, so nothing looks recent before anything has happened; offAt below
        /// zero means not going.
        /// </summary>
        private float offAt = -1f, eventAt = -100f, noiseAt = -1f;
        private readonly System.Random grain = new System.Random();
        private float lastSaid = -100f;
        private sealed class Wanted
        {
            public string Event;
            public bool Big;
            public float At;
        }
        private enum Show
        {
            Off,
            Small,
            Whole,
        }
        private readonly float[] samples = new float[512];
        private readonly List<Wanted> waiting = new List<Wanted>();
        private readonly HashSet<string> marks = new HashSet<string>();
        private float crashSaidAt = -100f;

        // The filler's own programme, as weights.
        private static readonly string[] studioKinds = { "quiet", "joke", "fact", "studio", "mail", "ad" };
        private static readonly float[] studioWeights = { 3f, 2.5f, 1.5f, 1.2f, 0.8f, 0.7f };
        private float stageSaidAt = -100f, launchedAt = -100f, scienceSaidAt = -100f;
        private readonly GUIContent captionText = new GUIContent();
    }
}
