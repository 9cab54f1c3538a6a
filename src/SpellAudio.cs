/*
 * Initialize decodes the embedded 16-bit mono WAV files into AudioClips and skips any that fail.
 * Play and Loop send each sound to the Windows backend, the native Wwise backend or Unity audio,
 * checked in that order from config. On the Unity path, Play refuses new one-shots once 24
 * SpellAudioVoice components exist and makes sure an active AudioListener is present. Configure
 * gives every source the same volume and distance settings. Shutdown destroys the Windows voices,
 * any listener this code added and every decoded clip.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace WarlockMod;

/// <summary>Decodes the embedded PCM effect bank into Unity clips.</summary>
internal static class SpellAudio
{
    /// <summary>
    /// Holds only successfully decoded ids; an id missing here makes the Unity path play nothing.
    /// </summary>
    private static readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
    /// <summary>
    /// A listener this code added to the main camera; Shutdown removes it.
    /// </summary>
    private static AudioListener ownedListener;
    /// <summary>
    /// An already active listener found in the scene, reused while it stays enabled.
    /// </summary>
    private static AudioListener existingListener;

    internal static void Initialize()
    {
        foreach (string name in new[] { "Blast", "Hex", "MistOut", "MistIn", "HadarCast",
                                        "HadarLoop", "HexExplosion", "HadarCharge", "Materialize" })
        {
            try { clips[name] = Decode(name, SpellAssets.Bytes("audio." + name + ".wav")); }
            catch (System.Exception error)
            {
                UnityEngine.Debug.LogWarning("Warlock audio unavailable for " + name + ": " + error.Message);
            }
        }
    }

    internal static AudioClip Decode(string id, byte[] bytes)
    {
        using BinaryReader reader = new BinaryReader(new MemoryStream(bytes));
        // A RIFF header is a 4-byte tag, a 4-byte size (read and ignored) and the WAVE tag.
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
        {
            throw new InvalidDataException("Not a WAV: " + id);
        }
        reader.ReadInt32();
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
        {
            throw new InvalidDataException("Not a WAVE: " + id);
        }
        int channels = 0, rate = 0, bits = 0;
        byte[] pcm = null;
        // Reads chunks while a full 8-byte header remains.
        while (reader.BaseStream.Position + 8L <= reader.BaseStream.Length)
        {
            string chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
            int size = reader.ReadInt32();
            // A negative size or one larger than the bytes left rejects the file.
            if (size < 0 || size > reader.BaseStream.Length - reader.BaseStream.Position)
            {
                throw new InvalidDataException("Invalid WAV chunk.");
            }
            // Chunks are padded to even length, so size 17 moves on by 18 bytes.
            long next = reader.BaseStream.Position + size + (size & 1);
            if (chunk == "fmt ")
            {
                // Format code 1 is uncompressed PCM. Channels and rate are read, byte rate and
                // block align are skipped, then bits per sample is read.
                if (size < 16 || reader.ReadInt16() != 1) throw new InvalidDataException("Expected PCM WAV.");
                channels = reader.ReadInt16(); rate = reader.ReadInt32();
                reader.ReadInt32(); reader.ReadInt16(); bits = reader.ReadInt16();
            }
            else if (chunk == "data") pcm = reader.ReadBytes(size);
            // Seeking to next skips unknown chunks and any fmt bytes beyond the 16 read.
            reader.BaseStream.Position = next;
        }
        // Only 16-bit mono with a positive rate, a data chunk and an even byte count is accepted.
        if (bits != 16 || channels != 1 || rate <= 0 || pcm == null || pcm.Length % 2 != 0)
        {
            throw new InvalidDataException("Unsupported spell audio: " + id);
        }
        float[] samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Each pair is a little-endian signed sample; the short cast keeps the sign. Bytes 00
            // 80 give −32768 → −1.0, and FF 7F give 32767 → about 0.99997.
            samples[i] = (short)(pcm[2 * i] | (pcm[2 * i + 1] << 8)) / 32768f;
        }
        AudioClip clip = AudioClip.Create("Warlock" + id, samples.Length, channels, rate, false);
        if (!clip || !clip.SetData(samples, 0)) throw new InvalidDataException("Could not create audio clip: " + id);
        return clip;
    }

    private static bool PrepareListener()
    {
        // Prefers a listener already known to be active, then any active one in the scene, and
        // only then adds one to the main camera. Returns false with no camera.
        if (existingListener && existingListener.isActiveAndEnabled) return true;
        if (ownedListener && ownedListener.isActiveAndEnabled) return true;
        foreach (AudioListener listener in Object.FindObjectsOfType<AudioListener>())
        {
            if (!listener.isActiveAndEnabled) continue;
            existingListener = listener;
            return true;
        }
        Camera camera = Camera.main;
        if (!camera) return false;
        ownedListener = camera.gameObject.AddComponent<AudioListener>();
        return true;
    }

    internal static void Play(string id, Vector3 at, float gain = 1, GameObject emitter = null)
    {
        // The Windows backend wins over native audio, and native over Unity clips.
        if (Plugin.WindowsAudio.Value)
        {
            WindowsSpellAudio.Play(id, at, gain, null);
            return;
        }
        if (Plugin.NativeAudio.Value)
        {
            NativeSpellAudio.Play(id, at, emitter, false, null);
            return;
        }
        // Silent when volume is zero, 24 voices are active, the clip is missing or no listener can
        // be had.
        if (Plugin.SoundVolume.Value <= 0f || SpellAudioVoice.Active >= 24
            || !clips.TryGetValue(id, out AudioClip clip) || !clip || !PrepareListener())
        {
            return;
        }
        GameObject go = new GameObject("WarlockSound" + id) { transform = { position = at } };
        AudioSource source = go.AddComponent<AudioSource>();
        Configure(source, id, gain);
        go.AddComponent<SpellAudioVoice>();
        source.Play();
        // Destroyed 0.1 s after the clip ends, which also destroys its SpellAudioVoice and frees a
        // slot.
        Object.Destroy(go, source.clip.length + .1f);
    }

    internal static void Loop(string id, GameObject parent, float gain)
    {
        if (Plugin.WindowsAudio.Value)
        {
            WindowsSpellAudio.Play(id, parent.transform.position, gain, parent);
            return;
        }
        if (Plugin.NativeAudio.Value)
        {
            HadarZone zone = parent.GetComponent<HadarZone>();
            // When the parent is a HadarZone, the zone owner's object emits the sound; the loop
            // still lives on the parent.
            NativeSpellAudio.Play(id, parent.transform.position,
                zone ? zone.owner.gameObject : parent, true, parent);
            return;
        }
        if (Plugin.SoundVolume.Value <= 0f || !clips.TryGetValue(id, out AudioClip clip) || !clip
            || !PrepareListener()) return;
        // The looping source sits on the parent itself, so it lasts as long as the parent.
        AudioSource source = parent.AddComponent<AudioSource>();
        Configure(source, id, gain);
        source.loop = true;
        // Looped voices count toward the 24-voice limit that Play checks.
        parent.AddComponent<SpellAudioVoice>();
        source.Play();
    }

    private static void Configure(AudioSource source, string id, float gain)
    {
        // Callers look up the clip first, so indexing here finds it.
        source.clip = clips[id]; source.playOnAwake = false;
        // Gain scales the configured volume and is clamped to 0–1; 0.8 × 1.5 gives 1.2, which
        // becomes 1.
        source.volume = Mathf.Clamp01(Plugin.SoundVolume.Value * gain);
        // Mostly 3D; with logarithmic rolloff the sound is at full volume within 12 m and stops
        // attenuating past 100 m.
        source.spatialBlend = .8f; source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.minDistance = 12f; source.maxDistance = 100f;
        source.dopplerLevel = 0f;
        // Unity ranks 0 as most important and 256 as least, so these drop out before
        // default-priority (128) sources.
        source.priority = 160;
    }

    internal static void Shutdown()
    {
        // Windows voices are destroyed here too, since that backend creates its own objects.
        foreach (WindowsPcmVoice voice in Object.FindObjectsOfType<WindowsPcmVoice>())
        {
            Object.Destroy(voice.gameObject);
        }
        if (ownedListener) Object.Destroy(ownedListener);
        foreach (AudioClip clip in clips.Values)
        {
            if (clip) Object.Destroy(clip);
        }
        // Emptied so a later Initialize can fill it again.
        clips.Clear();
    }
}

/// <summary>Tracks the game-wide source quota and pauses sounds while the game is paused.</summary>
public sealed class SpellAudioVoice : MonoBehaviour
{
    /// <summary>
    /// Incremented in Awake and decremented in OnDestroy, so it counts live voices.
    /// </summary>
    internal static int Active;
    private AudioSource source;
    private bool paused;
    /// <summary>
    /// Play and Loop add the AudioSource before this component, so Awake finds it.
    /// </summary>
    private void Awake() { Active++; source = GetComponent<AudioSource>(); }
    private void Update()
    {
        if (!source) return;
        // The paused flag makes each transition call Pause or UnPause once, rather than every
        // frame.
        if (Time.timeScale <= 0f && !paused) { source.Pause(); paused = true; }
        else if (Time.timeScale > 0f && paused) { source.UnPause(); paused = false; }
    }
    private void OnDestroy() { Active--; }
}
