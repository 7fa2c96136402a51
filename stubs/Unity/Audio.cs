// Stand-in for Unity's audio and web requests (UnityEngine, UnityEngine.Networking): a file URI is
// read, WAV (PCM) is decoded here and Ogg Vorbis by the NVorbis package, and an audio source plays a
// clip over the frame loop's unscaled time. Nothing is heard.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioType { WAV, OGGVORBIS }
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        readonly float[] data;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public AudioDataLoadState loadState { get; private set; }
        public int samples { get { return channels > 0 ? data.Length / channels : 0; } }
        public float length { get { return frequency > 0 ? (float)samples / frequency : 0f; } }

        internal AudioClip(float[] data, int channels, int frequency)
        {
            this.data = data; this.channels = channels; this.frequency = frequency;
            loadState = data.Length > 0 ? AudioDataLoadState.Loaded : AudioDataLoadState.Failed;
        }

        // Interleaved samples from the given frame on, wrapping round to the start as Unity does.
        public bool GetData(float[] into, int offsetSamples)
        {
            if (data.Length == 0) return false;
            for (int i = 0; i < into.Length; i++) into[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true, loop;
        public float spatialBlend, volume = 1f;
        public int priority = 128;
        public AudioClip clip;
        float startedAt = -1f;

        float Played { get { return Time.realtimeSinceStartup - startedAt; } }

        public void Play() { startedAt = Time.realtimeSinceStartup; }
        public void Stop() { startedAt = -1f; }

        public bool isPlaying { get { return startedAt >= 0f && clip != null && Played < clip.length; } }
        public int timeSamples { get { return isPlaying ? Mathf.Min((int)(Played * clip.frequency), clip.samples - 1) : 0; } }
    }

    // The decoders behind DownloadHandlerAudioClip.
    static class Decoding
    {
        public static AudioClip Decode(byte[] bytes, AudioType type)
        {
            try { return type == AudioType.WAV ? Wave(bytes) : Vorbis(bytes); }
            catch (Exception) { return new AudioClip(new float[0], 1, 44100); }
        }

        static AudioClip Vorbis(byte[] bytes)
        {
            using (var reader = new NVorbis.VorbisReader(new MemoryStream(bytes), true))
            {
                var all = new List<float>();
                var buffer = new float[4096 * reader.Channels];
                int read;
                while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    for (int i = 0; i < read; i++) all.Add(buffer[i]);
                return new AudioClip(all.ToArray(), reader.Channels, reader.SampleRate);
            }
        }

        // RIFF chunks: "fmt " gives the layout, "data" the samples (PCM of 8 to 32 bits, or float).
        static AudioClip Wave(byte[] bytes)
        {
            var read = new BinaryReader(new MemoryStream(bytes), System.Text.Encoding.ASCII);
            if (new string(read.ReadChars(4)) != "RIFF") throw new InvalidDataException("not RIFF");
            read.ReadInt32();
            if (new string(read.ReadChars(4)) != "WAVE") throw new InvalidDataException("not WAVE");
            int format = 0, channels = 0, rate = 0, bits = 0;
            while (read.BaseStream.Position + 8 <= bytes.Length)
            {
                string chunk = new string(read.ReadChars(4));
                int size = read.ReadInt32();
                long next = read.BaseStream.Position + size + (size & 1);
                if (chunk == "fmt ")
                {
                    format = read.ReadUInt16(); channels = read.ReadInt16(); rate = read.ReadInt32();
                    read.ReadInt32(); read.ReadInt16(); bits = read.ReadInt16();
                    // The extensible form gives its real format at the start of its sub-format.
                    if (format == 0xFFFE && size >= 40) { read.ReadBytes(8); format = read.ReadUInt16(); }
                }
                else if (chunk == "data")
                {
                    if (channels <= 0 || bits <= 0) throw new InvalidDataException("data before fmt");
                    // Only PCM and float are decoded; a compressed WAV fails.
                    if (format != 1 && format != 3) throw new InvalidDataException("not PCM");
                    int width = bits / 8;
                    var samples = new float[Math.Min(size, bytes.Length - (int)read.BaseStream.Position) / width];
                    for (int i = 0; i < samples.Length; i++) samples[i] = Sample(read, format, bits);
                    return new AudioClip(samples, channels, rate);
                }
                read.BaseStream.Position = next;
            }
            throw new InvalidDataException("no data chunk");
        }

        static float Sample(BinaryReader read, int format, int bits)
        {
            if (format == 3) return read.ReadSingle();
            switch (bits)
            {
                case 8: return (read.ReadByte() - 128) / 128f;
                case 16: return read.ReadInt16() / 32768f;
                case 24: return ((read.ReadByte() | read.ReadByte() << 8 | (sbyte)read.ReadByte() << 16)) / 8388608f;
                default: return read.ReadInt32() / 2147483648f;
            }
        }
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class DownloadHandler
    {
        internal byte[] data;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        public bool compressed = true, streamAudio;
        internal AudioType type;

        // The decoded clip; a clip that failed to decode has no samples and a Failed load state.
        public static AudioClip GetContent(UnityWebRequest request)
        {
            var handler = request.downloadHandler as DownloadHandlerAudioClip;
            if (handler == null || handler.data == null) throw new InvalidOperationException("no audio was downloaded");
            return Decoding.Decode(handler.data, handler.type);
        }
    }

    public class UnityWebRequest : IDisposable
    {
        public string url;
        public DownloadHandler downloadHandler;
        public bool isNetworkError, isHttpError;
        public string error;

        // Reads the file behind a file URI; the operation is done once it is read, or failed (a missing
        // file, or a URI that is not a file's, is a network error).
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                var uri = new Uri(url);
                if (!uri.IsFile) throw new IOException("only file URIs are read here");
                downloadHandler.data = File.ReadAllBytes(uri.LocalPath);
            }
            catch (Exception e) { isNetworkError = true; error = e.Message; }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType type)
        {
            return new UnityWebRequest { url = uri, downloadHandler = new DownloadHandlerAudioClip { type = type } };
        }
    }
}
