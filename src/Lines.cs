/*
 * Reads the cast's lines once, the first time any of Count, Has, Named or Pick needs them, and
 * keeps them in one list. Each Line holds its event, id, raw text and a caption cleaned of
 * bracketed commands. Pick chooses at random among an event's lines and keeps a short per-event
 * history of ids so recent ones are skipped. SoundOf looks for a recording named by id, and the
 * Load coroutine turns that file into an AudioClip, passing it or null to a callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace KerbalNews
{
    internal sealed class Line
    {
        public string Event, Id, Text, Caption;
    }

    /// <summary>
    /// The cast's lines, read from PluginData/lines.txt - tab separated:
    /// event, id, text. The caption is the text with its bracketed commands
    /// removed and its spacing tidied. Speech takes its file from
    /// PluginData/Lines, named for the line's id (.ogg or .wav).
    /// </summary>
    internal static class Lines
    {
        static readonly List<Line> all = new List<Line>();
        /// <summary>
        /// Keyed by event, this holds the ids picked most recently, oldest first.
        /// </summary>
        static readonly Dictionary<string, List<string>> recent = new Dictionary<string, List<string>>();
        static readonly System.Random dice = new System.Random();
        /// <summary>
        /// The flag is set before parsing, so a read that throws is not tried again and Why keeps
        /// the error.
        /// </summary>
        static bool read;

        public static string Why = "";

        public static string Folder
        {
            get { return KSPUtil.ApplicationRootPath + "GameData/KerbalNews/PluginData/"; }
        }

        public static int Count
        {
            get { Read(); return all.Count; }
        }

        public static void Read()
        {
            if (read)
                return;
            read = true;
            all.Clear();
            string path = Folder + "lines.txt";
            try
            {
                foreach (var raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Lines are trimmed first, so blank lines and lines starting with # are
                    // skipped even when indented.
                    if (line.Length == 0 || line.StartsWith("#"))
                        continue;
                    var fields = line.Split('\t');
                    // Rows with fewer than three tab-separated fields are dropped, and fields
                    // after the third are ignored.
                    if (fields.Length < 3)
                        continue;
                    string text = fields[2].Trim();
                    // "Hello [pause] there  friend" becomes "Hello  there  friend" here and "Hello
                    // there friend" on the next line. An unclosed "[" is left in place.
                    string caption = Regex.Replace(text, @"\[[^\]]*\]", "");
                    caption = Regex.Replace(caption, @"\s+", " ").Trim();
                    all.Add(new Line { Event = fields[0].Trim(), Id = fields[1].Trim(), Text = text, Caption = caption });
                }
                Why = all.Count + " lines";
            }
            catch (Exception ex)
            {
                Why = "the lines could not be read (" + ex.Message + ")";
            }
        }

        public static bool Has(string ev)
        {
            Read();
            foreach (var line in all)
                if (line.Event == ev)
                    return true;
            return false;
        }

        public static Line Named(string id)
        {
            Read();
            // This returns the first line with that id, or null if none has it.
            return all.Find(l => l.Id == id);
        }

        /// <summary>
        /// One of the event's lines, and not one of the last few it said -
        /// so an event with several lines does not keep repeating itself.
        /// </summary>
        public static Line Pick(string ev)
        {
            Read();
            var own = new List<Line>();
            foreach (var line in all)
                if (line.Event == ev)
                    own.Add(line);
            if (own.Count == 0)
                return null;
            List<string> said;
            if (!recent.TryGetValue(ev, out said))
                recent[ev] = said = new List<string>();
            // These are the event's lines whose ids are not in the recent history.
            var fresh = own.FindAll(l => !said.Contains(l.Id));
            if (fresh.Count == 0)
            {
                // When every line is recent, the history is cleared and any of them may be picked.
                said.Clear();
                fresh = own;
            }
            var picked = fresh[dice.Next(fresh.Count)];
            said.Add(picked.Id);
            // The history holds at most three ids, and always one fewer than the event's lines.
            // With two lines the cap is 1, so A and B alternate. With one line the history empties
            // and that line repeats.
            while (said.Count > Math.Min(3, own.Count - 1))
                said.RemoveAt(0);
            return picked;
        }

        /// <summary>The line's recorded file, by its id, if one is there.</summary>
        public static string SoundOf(Line line)
        {
            // .ogg is checked before .wav, so if both exist the .ogg file is used.
            foreach (string extension in new[] { ".ogg", ".wav" })
            {
                string path = Folder + "Lines/" + line.Id + extension;
                if (File.Exists(path))
                    return path;
            }
            return null;
        }

        public static IEnumerator Load(string path, Action<AudioClip> done)
        {
            // Any path not ending in .wav, case ignored, is read as Ogg Vorbis.
            AudioType type = path.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                ? AudioType.WAV : AudioType.OGGVORBIS;
            string uri;
            // Uri turns an absolute path into a file URI. If that throws, the game's file protocol
            // prefix is put in front of the path instead.
            try { uri = new Uri(path).AbsoluteUri; }
            catch (Exception) { uri = KSPUtil.ApplicationFileProtocol + path; }
            using (var request = UnityWebRequestMultimedia.GetAudioClip(uri, type))
            {
                var handler = request.downloadHandler as DownloadHandlerAudioClip;
                if (handler != null)
                {
                    // This asks for the clip to be decoded whole at load rather than streamed.
                    handler.compressed = false;
                    handler.streamAudio = false;
                }
                yield return request.SendWebRequest();
                AudioClip clip = null;
                if (!request.isNetworkError && !request.isHttpError)
                {
                    try { clip = DownloadHandlerAudioClip.GetContent(request); }
                    catch (Exception) { clip = null; }
                }
                if (clip != null)
                {
                    // This waits at most five seconds for the data to finish loading. A clip still
                    // loading after that is kept, unless it has failed or has no samples.
                    float until = Time.realtimeSinceStartup + 5f;
                    while (clip.loadState == AudioDataLoadState.Loading && Time.realtimeSinceStartup < until)
                        yield return null;
                    if (clip.loadState == AudioDataLoadState.Failed || clip.samples <= 0)
                    {
                        UnityEngine.Object.Destroy(clip);
                        clip = null;
                    }
                }
                // The callback runs once, with the clip or null, and the receiver then owns the
                // clip. The request is disposed when the using block ends.
                done(clip);
            }
        }
    }
}
