// Stand-in for Unity's player loop (UnityEngine), stepped by the host a frame at a time: Start,
// Update, coroutines, LateUpdate, the cameras, OnGUI for each event, then what Destroy left for the
// end of the frame. Also Time, Input, Screen and Debug, which the loop keeps.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Object> Doomed = new List<Object>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        static readonly Queue<Vector2> clicks = new Queue<Vector2>();

        // Where the host's mouse is, for each frame's Repaint.
        public static Vector2 Mouse = new Vector2(-1, -1);

        public static void Hold(KeyCode key) { held.Add(key); }
        public static void Release(KeyCode key) { held.Remove(key); }

        // Down for the next frame only.
        public static void Press(KeyCode key) { pressed.Add(key); }

        // A left click at a place, given to OnGUI as a mouse-down in the next frame.
        public static void Click(Vector2 at) { clicks.Enqueue(at); }

        internal static bool IsHeld(KeyCode key) { return held.Contains(key) || pressed.Contains(key); }
        internal static bool IsPressed(KeyCode key) { return pressed.Contains(key); }

        // The root objects that are not destroyed: a loaded scene keeps only those marked to be kept.
        public static GameObject[] Roots { get { return Objects.Where(g => g.transform.parent == null).ToArray(); } }

        internal static void Wake(MonoBehaviour behaviour)
        {
            if (behaviour.awoken || behaviour.destroyed) return;
            behaviour.awoken = true;
            behaviour.Call("Awake");
        }

        static List<MonoBehaviour> Live()
        {
            var all = new List<MonoBehaviour>();
            foreach (var g in Objects.ToArray())
                if (g.activeInHierarchy)
                    foreach (var c in g.components.ToArray())
                        if (c is MonoBehaviour && ((MonoBehaviour)c).awoken && ((MonoBehaviour)c).isActiveAndEnabled) all.Add((MonoBehaviour)c);
            return all;
        }

        // Steps frames of the given length, as many as fit in the time.
        public static void Run(float seconds, float frame = 1f / 60f)
        {
            for (float spent = 0f; spent < seconds - 1e-4f; spent += frame) Step(frame);
        }

        // One frame of the given length.
        public static void Step(float seconds)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = Time.deltaTime = seconds;
            Time.time += seconds;
            Time.realtimeSinceStartup += seconds;
            foreach (var b in Live()) if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
            foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) b.Call("Update");
            foreach (var c in Routines.ToArray())
                if (!c.done && !c.owner.destroyed && c.Ready) c.Resume();
            Routines.RemoveAll(c => c.done || c.owner.destroyed);
            foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) b.Call("LateUpdate");
            Camera.DrawAll();
            if (clicks.Count > 0)
            {
                Event.current = new Event { type = EventType.MouseDown, mousePosition = clicks.Dequeue(), button = 0 };
                foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) b.Call("OnGUI");
            }
            GUI.Drawn.Clear();
            Event.current = new Event { type = EventType.Repaint, mousePosition = Mouse };
            foreach (var b in Live()) if (b.started && b.isActiveAndEnabled) b.Call("OnGUI");
            EndOfFrame();
            pressed.Clear();
        }

        internal static void EndOfFrame()
        {
            var doomed = Doomed.ToArray();
            Doomed.Clear();
            foreach (var o in doomed) o.Dispose();
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
        public static int captureFramerate { get; set; }
    }

    public enum KeyCode { None, N, LeftAlt }

    public static class Input
    {
        public static bool GetKey(KeyCode key) { return Engine.IsHeld(key); }
        public static bool GetKeyDown(KeyCode key) { return Engine.IsPressed(key); }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum EventType { MouseDown, Repaint, Used }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public Vector2 mousePosition;
        public int button;
        public void Use() { type = EventType.Used; }
    }

    // The log: kept for the host to read, with errors written out as well.
    public static class Debug
    {
        public static readonly List<string> Logged = new List<string>();
        public static void Log(object message) { Logged.Add(message + ""); }
        public static void LogWarning(object message) { Logged.Add("warning: " + message); }
        public static void LogError(object message) { Logged.Add("error: " + message); Console.Error.WriteLine(message); }
        public static void LogException(Exception e) { LogError(e); }
    }
}
