/*
 * Tests the anchor's recorded voice: each line's recording is looked for in the Lines folder by
 * the line's id, played at the voice volume, and its caption is held for as long as the sound
 * lasts or, with no usable recording, for a time worked out from its text. The helpers write small
 * WAV files, copy a test Ogg file, and find the voice's AudioSource and the anchor's jaw in the
 * scene. Every test writes its recordings before AltN brings him on and deletes them in a finally
 * block, so a file never leaks into another test.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using KerbalNews;
using UnityEngine;
using Xunit;

public class VoiceTests
{
    static string Lines(string file) { return Play.Folder + "Lines/" + file; }

    // A 16-bit mono WAV at 8 kHz: a loud tone, then silence.
    static void Wav(string id, float tone, float silence)
    {
        const int rate = 8000;
        // Samples for the tone and for the whole file; for example 0.5 s of tone and 4 s of
        // silence give 4000 and 36000 samples.
        int loud = (int)(tone * rate), all = loud + (int)(silence * rate);
        using var w = new BinaryWriter(File.Create(Lines(id + ".wav")));
        // The RIFF size is 36 header bytes plus two bytes a sample, for a 44 byte header in all.
        w.Write("RIFF".ToCharArray()); w.Write(36 + all * 2); w.Write("WAVEfmt ".ToCharArray());
        // PCM format 1, one channel, 8000 Hz, 16000 bytes a second, 2 bytes a frame, 16 bits a
        // sample.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data".ToCharArray()); w.Write(all * 2);
        // The tone steps 0.3 radians a sample, about 382 Hz at 8000 Hz, at an amplitude of 16000.
        for (int i = 0; i < all; i++) w.Write((short)(i < loud ? 16000 * Math.Sin(i * 0.3) : 0));
    }

    // The tests' Ogg Vorbis file beside this one: a 0.6 s tone then silence at 11025 Hz.
    static void Ogg(string id, [CallerFilePath] string here = "")
    {
        // CallerFilePath gives the path of this source file, so the Ogg is found in the data
        // folder beside it.
        File.Copy(Path.Combine(Path.GetDirectoryName(here), "data/tone.ogg"), Lines(id + ".ogg"));
    }

    static void Remove(params string[] files) { foreach (var f in files) File.Delete(Lines(f)); }

    static AudioSource Voice(string holder)
    {
        // The last root with that name is taken, and with no such root the result is null.
        var root = Engine.Roots.LastOrDefault(g => g.name == holder);
        return root?.GetComponentsInChildren<AudioSource>(true).Single(s => s.name == "KerbalNewsVoice");
    }

    // The anchor's lower jaw, in the newsroom the Studio built.
    static Transform Jaw()
    {
        var room = Engine.Roots.Single(g => g.name == "Kerbal News: newsroom");
        return room.GetComponentsInChildren<Transform>(true).First(t => t.name == "bn_lowerJaw01");
    }

    /// <summary>
    /// Zero for the same rotation; the absolute value makes q and -q, the same rotation, count as
    /// equal.
    /// </summary>
    static float Turned(Quaternion a, Quaternion b) { return 1f - Math.Abs(Quaternion.Dot(a, b)); }

    [Fact]
    public void ARecordedLinePlaysAtItsLoudnessAndKeepsItsCaptionUntilItEnds()
    {
        try
        {
            Play.Flight();
            Wav("welcome", 0.5f, 4f);
            Wav("pad", 0.5f, 0.5f);
            GameSettings.VOICE_VOLUME = 0.5f;
            Play.AltN();
            Assert.NotNull(Play.Until(Play.Of("welcome")));
            Play.Run(Play.Frame);
            var voice = Voice("News");
            Assert.True(voice.isPlaying);
            // At a voice volume of 0.5 the test expects a source volume of 0.45.
            Assert.Equal(0.45f, voice.volume, 4);
            // 0.5 s of tone and 4 s of silence make a 4.5 s clip.
            Assert.Equal(4.5f, voice.clip.length, 3);
            // Longer than its estimated 3.6 s, as long as the sound.
            Play.Run(4.2f);
            Assert.Equal(Play.Of("welcome"), Play.Caption);
            // At 4.6 s the caption has gone with the end of the sound.
            Play.Run(0.4f);
            Assert.Null(Play.Caption);
            Assert.False(voice.isPlaying);
            // A voice volume of zero silences him.
            GameSettings.VOICE_VOLUME = 0f;
            Assert.NotNull(Play.Until(Play.Of("pad")));
            Play.Run(Play.Frame);
            Assert.True(voice.isPlaying);
            // At voice volume zero the clip still plays, with a volume of zero.
            Assert.Equal(0f, voice.volume, 4);
        }
        finally { Remove("welcome.wav", "pad.wav"); }
    }

    [Fact]
    public void TheMouthOpensWhileTheVoiceIsLoudAndShutsInItsSilence()
    {
        try
        {
            Play.Flight();
            Wav("welcome", 0.5f, 1.5f);
            Play.AltN();
            Assert.NotNull(Play.Until(Play.Of("welcome")));
            var jaw = Jaw();
            var rest = jaw.localRotation;
            Play.Run(0.2f);
            Assert.True(Turned(jaw.localRotation, rest) > 1e-3f);
            Play.Run(0.8f);
            // A second into the line only silence is playing, so the jaw is back at rest.
            Assert.True(Turned(jaw.localRotation, rest) < 1e-5f);
        }
        finally { Remove("welcome.wav"); }
    }

    [Fact]
    public void AnOggRecordingWinsOverAWav()
    {
        try
        {
            Play.Flight();
            Wav("welcome", 0.5f, 0.5f);
            Ogg("welcome");
            Play.AltN();
            Assert.NotNull(Play.Until(Play.Of("welcome")));
            Play.Run(Play.Frame);
            var voice = Voice("News");
            Assert.True(voice.isPlaying);
            // Frequency and length are the Ogg's, 11025 Hz and 0.6 s, not the WAV's 8000 Hz and 1
            // s.
            Assert.Equal(11025, voice.clip.frequency);
            Assert.Equal(0.6f, voice.clip.length, 2);
        }
        finally { Remove("welcome.wav", "welcome.ogg"); }
    }

    [Fact]
    public void AClipArrivingAfterItsLineWasCutOffIsThrownAway()
    {
        try
        {
            Play.Flight();
            Wav("pad", 0.5f, 3f);
            Play.AltN();
            Assert.NotNull(Play.Until(Play.Of("pad")));
            // A second AltN takes him off the air at once, while the pad line is on.
            Play.AltN();
            Assert.Equal(Play.Of("signoff"), Play.Caption);
            var voice = Voice("News");
            Assert.False(voice.isPlaying);
            // The clip that loaded for the cut-off line is never set on the voice.
            Assert.Null(voice.clip);
        }
        finally { Remove("pad.wav"); }
    }

    [Fact]
    public void ALineWithoutAUsableRecordingShowsItsCaptionForItsEstimatedTime()
    {
        try
        {
            Play.Flight();
            // A pad.wav that is only text.
            File.WriteAllText(Lines("pad.wav"), "not a recording");
            Play.AltN();
            // 2.5 s and 0.065 s for each of its 17 characters.
            Assert.NotNull(Play.Until(Play.Of("welcome")));
            // 2.5 + 17 × 0.065 = 3.605 s, so the caption is there at 3.58 s and gone a frame
            // later.
            Play.Run(3.58f);
            Assert.Equal(Play.Of("welcome"), Play.Caption);
            Play.Run(Play.Frame);
            Assert.Null(Play.Caption);
            // A file that does not decode plays nothing: 13 characters.
            Assert.NotNull(Play.Until(Play.Of("pad")));
            // 2.5 + 13 × 0.065 = 3.345 s, so the caption is there at 3.32 s and gone a frame
            // later.
            Play.Run(3.32f);
            Assert.Equal(Play.Of("pad"), Play.Caption);
            Assert.False(Voice("News").isPlaying);
            Play.Run(Play.Frame);
            Assert.Null(Play.Caption);
        }
        finally { Remove("pad.wav"); }
    }

    [Fact]
    public void AfterwardsPlaysTheRecoveredLinesRecording()
    {
        try
        {
            Play.Flight();
            Wav("recovered", 0.5f, 1.5f);
            GameSettings.VOICE_VOLUME = 0.5f;
            Play.AltN();
            Play.Until(Play.Of("welcome"));
            FlightGlobals.Recover();
            Assert.Equal("waiting for the space centre: recovered", Afterwards.Said);
            // Steps up to 600 frames until afterwards begins saying the line.
            for (int i = 0; i < 600 && !Afterwards.Said.StartsWith("saying"); i++) Play.Run(Play.Frame);
            Assert.Equal("saying recovered, voice playing: " + Play.Of("recovered"), Afterwards.Said);
            var voice = Voice("Kerbal News: afterwards");
            Assert.True(voice.isPlaying);
            // The same voice volume gives the same 0.45 as on the air.
            Assert.Equal(0.45f, voice.volume, 4);
            Play.Run(Play.Frame);
            Assert.Contains("KNN: " + Play.Of("recovered"), Play.Labels);
            // The caption stays for the sound and 0.6 s more.
            Play.Run(2.5f);
            Assert.Equal("saying recovered, voice playing: " + Play.Of("recovered"), Afterwards.Said);
            // The 2 s clip and 0.6 s more make 2.6 s; the line is still being said at 2.5 s and
            // has been said by 2.7 s.
            Play.Run(0.2f);
            Assert.Equal("said recovered", Afterwards.Said);
        }
        finally
        {
            Remove("recovered.wav");
            // The afterwards roots are destroyed here, so none is left for the next test.
            foreach (var g in Engine.Roots.Where(g => g.name == "Kerbal News: afterwards")) UnityEngine.Object.DestroyImmediate(g);
        }
    }
}
