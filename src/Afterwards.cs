/*
 * Says one line once a flight is over. Say parks this component on a game object that survives
 * scene loads and gives it a one-minute deadline. Start builds a flat audio source, subscribes to
 * the scene-ready and vessel-recovered events, and starts Run. Run waits for a recovery, or for
 * eight seconds after reaching the space centre, then pauses 1.5 seconds and loads and plays the
 * recording if there is one. From then until the line's end time, OnGUI draws the caption.
 * OnDestroy unsubscribes and frees the clip.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace KerbalNews
{
    /// <summary>
    /// Says a line after a flight, once the game is back at the space centre
    /// or a vessel has been recovered. The voice plays if the line has a
    /// recorded file; the caption shows for as long as the line lasts. Gives
    /// up after a minute, or if the game goes back to the main menu.
    /// </summary>
    internal sealed class Afterwards : MonoBehaviour
    {
        /// <summary>
        /// The field is static, so every pending line writes to the same text and the latest stage
        /// reported wins.
        /// </summary>
        internal static string Said = "nothing yet";

        Line line;
        AudioSource voice;
        AudioClip clip;
        float giveUpAt;
        bool arrived, reported;
        float arrivedAt;
        /// <summary>
        /// Below zero means the caption is not due yet, so OnGUI draws nothing until Run sets it.
        /// </summary>
        float shownFrom = -1f;
        GUIStyle style;

        public static void Say(Line line)
        {
            var host = new GameObject("Kerbal News: afterwards");
            // Without this the load back to the space centre, which it is waiting for, would
            // destroy it first.
            DontDestroyOnLoad(host);
            var speech = host.AddComponent<Afterwards>();
            speech.line = line;
            // This uses real time, so pausing or time warp does not stretch the minute.
            speech.giveUpAt = Time.realtimeSinceStartup + 60f;
            Said = "waiting for the space centre: " + line.Id;
        }

        void Start()
        {
            var source = new GameObject("KerbalNewsVoice");
            source.transform.SetParent(transform, false);
            voice = source.AddComponent<AudioSource>();
            voice.playOnAwake = false;
            voice.spatialBlend = 0f;
            voice.loop = false;
            voice.priority = 10;

            // Both handlers are removed in OnDestroy; the static event lists would otherwise keep
            // calling a destroyed component.
            GameEvents.onLevelWasLoadedGUIReady.Add(Arrived);
            GameEvents.onVesselRecovered.Add(Reported);
            StartCoroutine(Run());
        }

        void Arrived(GameScenes scene)
        {
            // Only the first arrival is timed, so later scene loads do not restart the eight
            // seconds.
            if (scene == GameScenes.SPACECENTER && !arrived)
            {
                arrived = true;
                arrivedAt = Time.realtimeSinceStartup;
            }
        }

        void Reported(ProtoVessel craft, bool quick)
        {
            reported = true;
        }

        IEnumerator Run()
        {
            // If the space centre is reached at t=100, the wait ends once t passes 108. A recovery
            // ends it at once, even before arrival. The deadline is checked only inside this loop.
            while (!reported && (!arrived || Time.realtimeSinceStartup - arrivedAt <= 8f))
            {
                if (Time.realtimeSinceStartup > giveUpAt || HighLogic.LoadedScene == GameScenes.MAINMENU)
                {
                    Said = "given up: " + line.Id;
                    Destroy(gameObject);
                    yield break;
                }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(1.5f);

            string recorded = Lines.SoundOf(line);
            if (recorded != null)
                yield return StartCoroutine(Lines.Load(recorded, loaded => clip = loaded));

            float until;
            if (clip != null)
            {
                voice.clip = clip;
                // The game's voice volume scales his loudness; at zero or below he is silent.
                voice.volume = News.Loudness * Mathf.Clamp01(GameSettings.VOICE_VOLUME);
                voice.Play();
                until = Time.realtimeSinceStartup + clip.length + 0.6f;
            }
            else
            {
                // With no voice, a 40-character caption stays for 2.5 + 0.065 × 40 = 5.1 seconds.
                until = Time.realtimeSinceStartup + 2.5f + 0.065f * line.Caption.Length;
            }

            shownFrom = Time.realtimeSinceStartup;
            Said = "saying " + line.Id + (clip != null ? ", voice playing" : ", caption only") + ": " + line.Caption;
            while (Time.realtimeSinceStartup < until)
                yield return null;

            Said = "said " + line.Id;
            Destroy(gameObject);
        }

        void OnGUI()
        {
            if (shownFrom < 0f || !News.Captions)
                return;
            // The style is rebuilt only when the font size changes. At 1080 pixels high, 1080 / 42
            // gives 25 in integer division.
            if (style == null || style.fontSize != Mathf.Max(13, Screen.height / 42))
                style = new GUIStyle(GUI.skin.label) { fontSize = Mathf.Max(13, Screen.height / 42), alignment = TextAnchor.MiddleCenter, wordWrap = true, normal = { textColor = Color.white } };
            float width = Screen.width * 0.56f;
            // This is a band 56% of the screen wide, centred, running from 84% to 92% of the
            // height.
            var rect = new Rect((Screen.width - width) * 0.5f, Screen.height * 0.84f, width, Screen.height * 0.08f);
            News.Fill(rect, new Color(0f, 0f, 0f, 0.55f));
            GUI.Label(rect, "KNN: " + line.Caption, style);
        }

        void OnDestroy()
        {
            GameEvents.onLevelWasLoadedGUIReady.Remove(Arrived);
            GameEvents.onVesselRecovered.Remove(Reported);
            if (clip != null)
                Destroy(clip);
        }
    }
}
