/*
 * Checks the sound played on a swap and the WAV decoder behind a custom sound. The built-in clip
 * plays unless a swap.wav next to the plugin assembly loads. A broken file falls back to the
 * built-in clip, and a removed file is reported. Wav builds minimal RIFF files in memory, so the
 * decoder's sample formats and its errors can be tested without files on disk.
 */
using System;
using System.IO;
using System.Linq;
using SyvaRio;
using Xunit;

public class SoundTests
{
    /// <summary>
    /// The custom sound is looked for in the folder of the plugin's own assembly.
    /// </summary>
    private static readonly string SoundFile = Path.Combine(Path.GetDirectoryName(typeof(DualHotbarPlugin).Assembly.Location), "swap.wav");

    // A RIFF/WAVE file with one format chunk and, unless left out, one data chunk.
    private static byte[] Wav(int format, int bits, byte[] data, int channels = 1, int rate = 8000)
    {
        using MemoryStream stream = new MemoryStream();
        using BinaryWriter writer = new BinaryWriter(stream);
        writer.Write("RIFF".ToCharArray());
        // The RIFF size is not known yet, so 0 is written here and filled in at the end.
        writer.Write(0);
        writer.Write("WAVEfmt ".ToCharArray());
        // A plain PCM format chunk is 16 bytes long.
        writer.Write(16);
        writer.Write((short)format);
        writer.Write((short)channels);
        writer.Write(rate);
        // Byte rate is rate × channels × bits / 8; for 8000 Hz mono 16-bit that is 16000.
        writer.Write(rate * channels * bits / 8);
        writer.Write((short)(channels * bits / 8));
        writer.Write((short)bits);
        if (data != null)
        {
            writer.Write("data".ToCharArray());
            writer.Write(data.Length);
            writer.Write(data);
        }
        // The RIFF size counts everything after the 8-byte "RIFF" tag and size field, hence the
        // total length minus 8.
        writer.Seek(4, SeekOrigin.Begin);
        writer.Write((int)stream.Length - 8);
        return stream.ToArray();
    }

    [Fact]
    public void ASwapPlaysTheBuiltInSound()
    {
        Play.WithBar();

        // With no custom file, the built-in 0.15 s clip plays at volume 0.5 on the SFX group.
        Assert.Contains("[Sound] MivorioSwap (0.15 s) at volume 0.5 on SFX", Play.Run("press Less"));
    }

    [Fact]
    public void AWavBesideThePluginReplacesItAndABrokenOneFallsBack()
    {
        Play.WithBar();
        try
        {
            // 8000 zero bytes of 16-bit mono at 8000 Hz make 4000 samples, which is 0.5 s.
            File.WriteAllBytes(SoundFile, Wav(1, 16, new byte[8000]));
            string log = Play.Run("press Less", "press Less");
            Assert.Contains("Swap sound loaded: swap.wav (0.50 s)", log);
            Assert.Contains("[Sound] MivorioSwap (0.50 s)", log);

            File.WriteAllText(SoundFile, "not a sound");
            // A later write time marks the file as changed. Once the load fails, the last sound
            // played is the built-in 0.15 s clip again.
            File.SetLastWriteTimeUtc(SoundFile, DateTime.UtcNow.AddMinutes(1));
            log = Play.Run("press Less", "press Less");
            Assert.Contains("Could not load swap sound swap.wav", log);
            Assert.EndsWith("[Sound] MivorioSwap (0.15 s) at volume 0.5 on SFX", log.Trim());
        }
        finally
        {
            File.Delete(SoundFile);
        }
        // The file is deleted in finally, so the next swap reports that the sound file was
        // removed.
        Assert.Contains("Swap sound file removed", Play.Run("press Less"));
    }

    [Theory]
    [InlineData(1, 8, new byte[] { 192 })]
    [InlineData(1, 16, new byte[] { 0x00, 0x40 })]
    [InlineData(1, 24, new byte[] { 0x00, 0x00, 0x40 })]
    [InlineData(1, 32, new byte[] { 0x00, 0x00, 0x00, 0x40 })]
    [InlineData(3, 32, new byte[] { 0x00, 0x00, 0x00, 0x3F })]
    public void TheDecoderReadsPcmAndFloatSamples(int format, int bits, byte[] sample)
    {
        // The sample is doubled into one stereo frame, and both channels should decode to 0.5. For
        // example, 8-bit PCM is unsigned, so (192 − 128) / 128 = 0.5, and 16-bit 0x4000 is 16384 /
        // 32768 = 0.5.
        byte[] data = sample.Concat(sample).ToArray();

        Assert.True(WavDecoder.TryDecode(Wav(format, bits, data, 2, 22050), out WavDecoder.Result wav, out _));

        Assert.Equal(new[] { 0.5f, 0.5f }, wav.Samples);
        Assert.Equal(2, wav.Channels);
        Assert.Equal(22050, wav.Frequency);
    }

    [Fact]
    public void TheDecoderRefusesWhatIsNotAWaveWithData()
    {
        byte[] notRiff = Wav(1, 16, new byte[4]);
        // Changing the first byte breaks the "RIFF" tag.
        notRiff[0] = (byte)'X';

        Assert.False(WavDecoder.TryDecode(notRiff, out _, out string error));
        Assert.Equal("not a RIFF/WAVE file", error);
        // A null data array leaves out the data chunk, so only the format chunk remains.
        Assert.False(WavDecoder.TryDecode(Wav(1, 16, null), out _, out error));
        Assert.Equal("missing format or data chunk", error);
    }
}
