// Stand-in for the Unity engine's audio (UnityEngine, UnityEngine.Audio, UnityEngine.Networking).
// Clips hold real samples; the sound device is a line printed for each sound played; the web request
// reads the file and decodes WAV (NAudio), OGG (NVorbis) and MP3 (NLayer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;
using NLayer;
using NVorbis;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        private float[] m_data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, m_data, offsetSamples * channels, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(m_data, offsetSamples * channels, data, 0, Math.Min(data.Length, m_data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            string group = outputAudioMixerGroup != null ? outputAudioMixerGroup.name : "no group";
            System.Console.WriteLine($"[Sound] {clip.name} ({clip.length:0.00} s) at volume {volumeScale:0.##} on {group}");
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }

    public class AudioMixer : Object
    {
        private readonly List<AudioMixerGroup> m_groups;

        public AudioMixer(params string[] groups)
        {
            m_groups = groups.Select(group => new AudioMixerGroup { name = group }).ToList();
        }

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            return m_groups.Where(group => group.name.StartsWith(subPath)).ToArray();
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private readonly string m_uri;
        private readonly AudioType m_type;
        internal AudioClip m_clip;

        internal UnityWebRequest(string uri, AudioType type)
        {
            m_uri = uri;
            m_type = type;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Only a file on this machine is read, and at once. The URI becomes a local path, so a
            // web address is not downloaded. The result is final when this returns, whereas in
            // Unity the request runs on after the call and result stays InProgress until it
            // completes.
            string path = new Uri(m_uri).LocalPath;
            if (!File.Exists(path))
            {
                result = Result.ConnectionError;
                error = "Cannot connect to destination host";
                return new UnityWebRequestAsyncOperation();
            }
            try
            {
                m_clip = Decode(path);
                result = Result.Success;
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = e.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        private AudioClip Decode(string path)
        {
            List<float> samples = new List<float>();
            float[] buffer = new float[4096];
            int channels;
            int rate;
            int read;
            if (m_type == AudioType.OGGVORBIS)
            {
                using (VorbisReader reader = new VorbisReader(path))
                {
                    channels = reader.Channels;
                    rate = reader.SampleRate;
                    while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    {
                        samples.AddRange(buffer.Take(read));
                    }
                }
            }
            else if (m_type == AudioType.MPEG)
            {
                using (MpegFile reader = new MpegFile(path))
                {
                    channels = reader.Channels;
                    rate = reader.SampleRate;
                    while ((read = reader.ReadSamples(buffer, 0, buffer.Length)) > 0)
                    {
                        samples.AddRange(buffer.Take(read));
                    }
                }
            }
            else
            {
                using (WaveFileReader reader = new WaveFileReader(path))
                {
                    ISampleProvider provider = reader.ToSampleProvider();
                    channels = reader.WaveFormat.Channels;
                    rate = reader.WaveFormat.SampleRate;
                    while ((read = provider.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        samples.AddRange(buffer.Take(read));
                    }
                }
            }
            AudioClip clip = AudioClip.Create(Path.GetFileNameWithoutExtension(path), samples.Count / channels, channels, rate, false);
            clip.SetData(samples.ToArray(), 0);
            return clip;
        }

        /// <summary>
        /// This is empty here; Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>
        /// This gives null if SendWebRequest was never called, found no file or failed to decode,
        /// whereas Unity's throws for a request that has not finished.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www) => www.m_clip;
    }
}
