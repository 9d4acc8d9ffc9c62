/*
 * Reads resources embedded in the plugin's assembly by manifest name and turns the built-in swap
 * sound into a Unity AudioClip. LoadSwapClip takes the bytes from Read, decodes them with
 * WavDecoder and fills a new clip; a missing resource or a failed decode logs a warning and yields
 * null.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace SyvaRio
{
    /// <summary>
    /// Content compiled into the plugin's DLL.
    /// </summary>
    internal static class EmbeddedAssets
    {
        internal const string SwapSound = "swap.wav";
        /// <summary>The plugin's shop icon.</summary>
        internal const string ShopIcon = "second_bar.png";

        internal static byte[] Read(string name)
        {
            using (Stream stream = typeof(EmbeddedAssets).Assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                {
                    // LoadSwapClip treats this null as a missing resource.
                    return null;
                }

                byte[] data = new byte[stream.Length];
                int offset = 0;
                // A single Stream.Read may return fewer bytes than asked for, so reading loops
                // until the buffer is full.
                while (offset < data.Length)
                {
                    int read = stream.Read(data, offset, data.Length - offset);
                    // A zero-byte read means the stream has ended.
                    if (read <= 0)
                    {
                        break;
                    }
                    offset += read;
                }
                return data;
            }
        }

        /// <summary>Create an AudioClip from the built-in WAV; null if any part fails.</summary>
        internal static AudioClip LoadSwapClip()
        {
            byte[] data = Read(SwapSound);
            if (data == null)
            {
                DualHotbarPlugin.LogWarning("The built-in swap sound is missing from the DLL");
                return null;
            }

            WavDecoder.Result wav;
            string error;
            if (!WavDecoder.TryDecode(data, out wav, out error))
            {
                DualHotbarPlugin.LogWarning("Could not read the built-in swap sound: " + error);
                return null;
            }

            // The samples are interleaved, so the length in frames is the total divided by
            // channels; for example, 88200 stereo samples give 44100 frames, one second at 44100
            // Hz.
            AudioClip clip = AudioClip.Create(
                "MivorioSwap", wav.Samples.Length / wav.Channels, wav.Channels, wav.Frequency, false);
            clip.SetData(wav.Samples, 0);
            return clip;
        }
    }
}
