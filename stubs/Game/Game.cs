// Stand-in for the game that loads the plug-in: its add-on attribute, its scenes and their loading,
// its settings, paths and screen messages. The host starts it, loads scenes and plays the player.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using KSP.UI;
using KSP.UI.Screens.Flight;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, Flight = 7 }
    public readonly Startup startup;
    public readonly bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum GameScenes { LOADING = 0, MAINMENU = 2, SPACECENTER = 5, FLIGHT = 7 }

public static class HighLogic
{
    public static GameScenes LoadedScene { get; private set; } = GameScenes.LOADING;
    static Assembly[] plugins = new Assembly[0];
    static readonly HashSet<Type> made = new HashSet<Type>();

    // The game starting with these plug-ins: its Instantly add-ons, then the main menu.
    public static void StartGame(params Assembly[] loaded)
    {
        plugins = loaded;
        UIMasterController.Instance = new UIMasterController();
        Create(KSPAddon.Startup.Instantly);
        LoadScene(GameScenes.MAINMENU);
    }

    // Every root object not kept is destroyed, the scene's own objects and add-ons are made, and
    // the scene is ready.
    public static void LoadScene(GameScenes scene)
    {
        LoadedScene = scene;
        foreach (var root in Engine.Roots) if (!root.keep) UnityEngine.Object.DestroyImmediate(root);
        if (scene == GameScenes.FLIGHT) FlightGlobals.Ready();
        Create((KSPAddon.Startup)(int)scene);
        GameEvents.onLevelWasLoadedGUIReady.Fire(scene);
    }

    static void Create(KSPAddon.Startup startup)
    {
        foreach (var type in plugins.SelectMany(a => a.GetTypes()))
        {
            var addon = type.GetCustomAttribute<KSPAddon>();
            if (addon == null || addon.startup != startup && addon.startup != KSPAddon.Startup.EveryScene) continue;
            if (addon.once && !made.Add(type)) continue;
            new GameObject(type.Name).AddComponent(type);
        }
    }
}

public static class KSPUtil
{
    public static string ApplicationRootPath = AppDomain.CurrentDomain.BaseDirectory;
    public const string ApplicationFileProtocol = "file:///";
}

public sealed class KeyBinding
{
    public KeyCode primary;
    public bool GetKey() { return Input.GetKey(primary); }
}

public static class GameSettings
{
    public static KeyBinding MODIFIER_KEY = new KeyBinding { primary = KeyCode.LeftAlt };
    public static float VOICE_VOLUME = 1f;
}

public static class ScreenMessages
{
    // What was posted, for the host to read.
    public static readonly List<string> Posted = new List<string>();
    public static void PostScreenMessage(string message, float duration) { Posted.Add(message); }
}

// The game's art, by name; the kerbal is a blank placeholder (Kerbal.cs).
public static class AssetBase
{
    public static GameObject GetPrefab(string name) { return name == "kerbalMale" ? Kerbal.Prefab : null; }
}
