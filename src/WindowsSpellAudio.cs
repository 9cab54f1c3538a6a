using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace WarlockMod;

/// <summary>Plays the embedded WAVs through Windows waveOut, one voice object per sound.</summary>
internal static class WindowsSpellAudio
{
    /// <summary>
    /// A parent makes the voice a loop that lives as long as the parent; without one the voice
    /// stays at the position and removes itself after the clip.
    /// </summary>
    internal static void Play(string id, Vector3 at, float gain, GameObject parent)
    {
        // Gain multiplies the global volume, clamped to 0..1; a volume of zero plays nothing.
        float volume = Mathf.Clamp01(Plugin.SoundVolume.Value * gain);
        if (volume <= 0f) return;
        try
        {
            // The clip is only a carrier for SpellAudio's decoder; its samples are copied out and
            // the clip is released at once.
            AudioClip clip = SpellAudio.Decode(id, SpellAssets.Bytes("audio." + id + ".wav"));
            float[] samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);
            int channels = clip.channels, rate = clip.frequency;
            UnityEngine.Object.Destroy(clip);
            GameObject go = new GameObject("WarlockWindowsVoice" + id);
            if (parent) go.transform.SetParent(parent.transform, false);
            else go.transform.position = at;
            go.AddComponent<WindowsPcmVoice>().Begin(samples, channels, rate, volume, parent);
        }
        catch (Exception error)
        {
            Debug.LogWarning("WARLOCK WINDOWS AUDIO FAILED " + id + ": " + error.Message);
        }
    }
}

/// <summary>One waveOut device playing one buffer; destroying the voice stops and closes it.</summary>
public sealed class WindowsPcmVoice : MonoBehaviour
{
    private const uint WaveMapper = 0xFFFFFFFF, BeginLoop = 0x4, EndLoop = 0x8;

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct WaveFormat
    {
        public ushort formatTag, channels;
        public uint samplesPerSec, avgBytesPerSec;
        public ushort blockAlign, bitsPerSample, size;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public IntPtr data;
        public uint bufferLength, bytesRecorded;
        public IntPtr user;
        public uint flags, loops;
        public IntPtr next, reserved;
    }

    [DllImport("winmm.dll")] private static extern int waveOutOpen(out IntPtr device, uint deviceId, ref WaveFormat format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern int waveOutPrepareHeader(IntPtr device, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutWrite(IntPtr device, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutReset(IntPtr device);
    [DllImport("winmm.dll")] private static extern int waveOutUnprepareHeader(IntPtr device, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern int waveOutClose(IntPtr device);

    private static readonly int HeaderSize = Marshal.SizeOf<WaveHeader>();
    private IntPtr device, header, data;

    internal void Begin(float[] samples, int channels, int rate, float volume, bool loop)
    {
        // Scales to little-endian signed 16-bit PCM, the only layout the decoder accepts.
        byte[] pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            short sample = (short)Mathf.Clamp(Mathf.RoundToInt(samples[i] * volume * 32768f), -32768, 32767);
            pcm[2 * i] = (byte)sample;
            pcm[2 * i + 1] = (byte)(sample >> 8);
        }
        WaveFormat format = new WaveFormat
        {
            formatTag = 1, channels = (ushort)channels, samplesPerSec = (uint)rate,
            avgBytesPerSec = (uint)(rate * channels * 2), blockAlign = (ushort)(channels * 2), bitsPerSample = 16
        };
        if (waveOutOpen(out device, WaveMapper, ref format, IntPtr.Zero, IntPtr.Zero, 0) != 0)
        {
            device = IntPtr.Zero;
            Destroy(gameObject);
            return;
        }
        // The device reads the buffer and header while playing, so both live in unmanaged memory
        // until OnDestroy.
        data = Marshal.AllocHGlobal(pcm.Length);
        Marshal.Copy(pcm, 0, data, pcm.Length);
        header = Marshal.AllocHGlobal(HeaderSize);
        Marshal.StructureToPtr(new WaveHeader
        {
            data = data, bufferLength = (uint)pcm.Length,
            flags = loop ? BeginLoop | EndLoop : 0, loops = loop ? uint.MaxValue : 0
        }, header, false);
        waveOutPrepareHeader(device, header, HeaderSize);
        waveOutWrite(device, header, HeaderSize);
        // The extra 0.1 s lets the clip finish before the voice is removed.
        if (!loop) Destroy(gameObject, samples.Length / (float)(rate * channels) + .1f);
    }

    private void OnDestroy()
    {
        if (device != IntPtr.Zero)
        {
            waveOutReset(device);
            waveOutUnprepareHeader(device, header, HeaderSize);
            waveOutClose(device);
            device = IntPtr.Zero;
        }
        if (header != IntPtr.Zero) Marshal.FreeHGlobal(header);
        if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
        header = data = IntPtr.Zero;
    }
}
