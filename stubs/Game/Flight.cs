// Stand-in for the game's flight: the active vessel and its parts, the bodies, the planetarium and
// time warp, as plain state that the host sets; loading a flight makes its cameras and its sun.
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.UI.Screens.Flight;
using UnityEngine;

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
    public static readonly List<CelestialBody> Bodies = new List<CelestialBody>();

    public static CelestialBody GetHomeBody() { return Bodies.FirstOrDefault(b => b.isHomeWorld); }

    // The flight scene's own objects: its cameras, the sun's light and the portraits.
    internal static void Ready()
    {
        var flight = new GameObject("FlightCamera");
        FlightCamera.fetch = flight.AddComponent<FlightCamera>();
        FlightCamera.fetch.mainCamera = flight.AddComponent<Camera>();
        PlanetariumCamera.Camera = new GameObject("PlanetariumCamera").AddComponent<Camera>();
        PlanetariumCamera.Camera.depth = -1f;
        var inside = new GameObject("InternalCamera");
        InternalCamera.Instance = inside.AddComponent<InternalCamera>();
        inside.AddComponent<Camera>().enabled = false;
        CameraManager.Instance = new CameraManager();
        MapView.MapIsEnabled = false;
        Sun.Instance = new GameObject("Sun").AddComponent<Sun>();
        Sun.Instance.sunLight = Sun.Instance.gameObject.AddComponent<Light>();
        Sun.Instance.sunLight.type = LightType.Directional;
        KerbalPortraitGallery.Instance = new KerbalPortraitGallery { portraitPrefab = new KerbalPortrait { overlayImg = new Texture2D(48, 48) { name = "portraitStatic" } } };
    }

    // A recovery as the game does it: requested for the active vessel, the space centre loads a
    // frame later (what the request started has its Start first), and the recovery is reported there.
    public static void Recover()
    {
        GameEvents.OnVesselRecoveryRequested.Fire(ActiveVessel);
        Engine.Step(Time.deltaTime > 0f ? Time.deltaTime : 1f / 30f);
        HighLogic.LoadScene(GameScenes.SPACECENTER);
        GameEvents.onVesselRecovered.Fire(new ProtoVessel(), false);
    }
}

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public double magnitude { get { return Math.Sqrt(x * x + y * y + z * z); } }
    public Vector3d normalized { get { double m = magnitude; return m > 0 ? new Vector3d(x / m, y / m, z / m) : this; } }
    public static double Dot(Vector3d a, Vector3d b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
    public static Vector3d operator -(Vector3d a, Vector3d b) { return new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z); }
}

public sealed class CelestialBody
{
    public string bodyName;
    public bool atmosphere, isHomeWorld;
    public double atmosphereDepth, Radius;
    public Vector3d position;
}

public sealed class Planetarium
{
    public static Planetarium fetch = new Planetarium();
    public CelestialBody Sun;
}

public static class TimeWarp
{
    public static float CurrentRate = 1f;
}

public sealed class Vessel
{
    /// <summary>
    /// The game's own list also has DOCKED and gives each situation a bit of its own, so its values
    /// can be tested as flags; here there is no DOCKED and the values simply run from 0 to 6.
    /// </summary>
    public enum Situations { LANDED, SPLASHED, PRELAUNCH, FLYING, SUB_ORBITAL, ORBITING, ESCAPING }

    public Guid id = Guid.NewGuid();
    public string vesselName = "", landedAt = "";
    public Situations situation = Situations.PRELAUNCH;
    public CelestialBody mainBody;
    public double altitude, mach, verticalSpeed, srfSpeed, heightFromTerrain;
    public Vector3d worldPosition;
    public readonly List<Part> parts = new List<Part>();

    public string GetDisplayName() { return vesselName; }
    public Vector3d GetWorldPos3D() { return worldPosition; }
}

public sealed class Part
{
    public readonly List<PartResource> Resources = new List<PartResource>();
    public readonly List<PartModule> Modules = new List<PartModule>();
    public T FindModuleImplementing<T>() where T : class { return Modules.OfType<T>().FirstOrDefault(); }
}

public sealed class PartResource
{
    public string resourceName;
    public double amount, maxAmount;
}

public class PartModule { }

public class ModuleEngines : PartModule
{
    public bool EngineIgnited;
    public float finalThrust;
}

public class ModuleParachute : PartModule
{
    public enum deploymentStates { STOWED, SEMIDEPLOYED, DEPLOYED }
    public deploymentStates deploymentState;
}

public enum WheelType { FREE, LEG }

public class ModuleWheelBase : PartModule
{
    public WheelType wheelType;
}

public sealed class ProtoVessel { }

public sealed class ScienceSubject { }
