// Stand-in for the game's events (GameEvents): each event keeps its handlers, and Fire calls them in
// the order they were added. The host fires them as the game would.
using System.Collections.Generic;

/// <summary>
/// Each event class keeps its handler delegates in a list. Add appends a handler, and Remove drops
/// its first match. Fire calls the handlers over a copy of that list, so a handler that adds or
/// removes handlers while the event fires changes only later rounds. GameEvents holds one static
/// instance of each event.
/// </summary>
public class EventVoid
{
    public delegate void OnEvent();
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire() { foreach (var h in handlers.ToArray()) h(); }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire(T data) { foreach (var h in handlers.ToArray()) h(data); }
}

public class EventData<T1, T2>
{
    public delegate void OnEvent(T1 first, T2 second);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire(T1 first, T2 second) { foreach (var h in handlers.ToArray()) h(first, second); }
}

public class EventData<T1, T2, T3, T4>
{
    public delegate void OnEvent(T1 first, T2 second, T3 third, T4 fourth);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public void Add(OnEvent handler) { handlers.Add(handler); }
    public void Remove(OnEvent handler) { handlers.Remove(handler); }
    public void Fire(T1 first, T2 second, T3 third, T4 fourth) { foreach (var h in handlers.ToArray()) h(first, second, third, fourth); }
}

public sealed class EventReport { }

public static class GameEvents
{
    public struct FromToAction<A, B>
    {
        public A from;
        public B to;
        public FromToAction(A from, B to) { this.from = from; this.to = to; }
    }

    public struct HostedFromToAction<H, T>
    {
        public H host;
        public T from, to;
        public HostedFromToAction(H host, T from, T to) { this.host = host; this.from = from; this.to = to; }
    }

    public static readonly EventData<EventReport> onLaunch = new EventData<EventReport>();
    public static readonly EventData<EventReport> onStageSeparation = new EventData<EventReport>();
    public static readonly EventData<EventReport> onCrash = new EventData<EventReport>();
    public static readonly EventData<EventReport> onCrashSplashdown = new EventData<EventReport>();
    public static readonly EventData<HostedFromToAction<Vessel, Vessel.Situations>> onVesselSituationChange = new EventData<HostedFromToAction<Vessel, Vessel.Situations>>();
    public static readonly EventData<FromToAction<Part, Part>> onCrewOnEva = new EventData<FromToAction<Part, Part>>();
    public static readonly EventData<FromToAction<Part, Part>> onPartCouple = new EventData<FromToAction<Part, Part>>();
    public static readonly EventData<FromToAction<CelestialBody, CelestialBody>> onDominantBodyChange = new EventData<FromToAction<CelestialBody, CelestialBody>>();
    public static readonly EventData<Vessel> onFlagPlant = new EventData<Vessel>();
    public static readonly EventData<float, ScienceSubject, ProtoVessel, bool> OnScienceRecieved = new EventData<float, ScienceSubject, ProtoVessel, bool>();
    public static readonly EventData<Vessel> OnVesselRecoveryRequested = new EventData<Vessel>();
    public static readonly EventData<ProtoVessel, bool> onVesselRecovered = new EventData<ProtoVessel, bool>();
    public static readonly EventData<GameScenes> onLevelWasLoadedGUIReady = new EventData<GameScenes>();
    public static readonly EventVoid onHideUI = new EventVoid();
    public static readonly EventVoid onShowUI = new EventVoid();
}
