/*
 * Checks the three spell audio backends and the WAV decoder's header checks: Windows playback
 * recorded by WinmmDevice, native Wwise events posted to AkSoundEngine, and Unity AudioSources. It
 * also checks that zero volume plays nothing on each backend. Config lines given to Boot choose
 * the backend, and every bundled clip checked here is a quarter-second of 16-bit mono.
 */
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using WindowsAudio;
using Xunit;

namespace WarlockMod.Tests;

public sealed class AudioTests : HostTest
{
    /// <summary>
    /// 22050 / 4 = 5512 samples, a quarter second at 22050 Hz; at 2 bytes per 16-bit sample that is
    /// 11024 bytes.
    /// </summary>
    private const int SilentClipBytes = 22050 / 4 * 2;

    [Fact]
    public void WindowsPlaybackSendsTheWholeClipAndLoopsEndWithTheirParentOrShutdown()
    {
        Boot();
        SpellAudio.Play("Blast", Vector3.zero, .7f);
        var parent = new GameObject("Zone");
        SpellAudio.Loop("HadarLoop", parent, .16f);
        SpellAudio.Loop("HadarCharge", new GameObject("Buildup"), .4f);
        var voices = WinmmDevice.Voices();
        Assert.Equal(3, voices.Count);
        Assert.All(voices, voice => Assert.Equal((1, 1, 22050, 16, (long)SilentClipBytes), (voice.format, voice.channels, voice.rate, voice.bits, voice.bytes)));
        // Only the one-shot Blast plays without looping.
        Assert.Equal(new[] { false, true, true }, voices.Select(voice => voice.loop));
        Host.Step(1f);
        // After 1 s the quarter-second one-shot has closed, while both loops stay open.
        Assert.Equal(new[] { true, false, false }, WinmmDevice.Voices().Select(voice => voice.closed));
        Object.Destroy(parent);
        Host.Step(.1f);
        // Destroying the loop's parent closes its voice; the other loop runs until the plugin
        // shuts down.
        Assert.Equal(new[] { true, true, false }, WinmmDevice.Voices().Select(voice => voice.closed));
        Host.Shutdown(Plugin);
        Host.Step(.1f);
        Assert.All(WinmmDevice.Voices(), voice => Assert.True(voice.closed));
    }

    [Fact]
    public void NativeAudioPlaysTheMageEventAndFallsBackToTheBlastEvent()
    {
        Boot("[Audio]", "Use Windows custom WAV playback = false");
        Assert.True(Logged("WARLOCK AUDIO BACKEND: native RoR2 Wwise"));
        string charge = new EntityStates.Mage.Weapon.ChargeNovabomb().chargeSoundString;
        string blast = new EntityStates.Mage.Weapon.FireFireBolt().attackSoundString;
        // Hex posts the Mage ChargeNovabomb charge event. Once that event is removed from the
        // bank, HadarCast posts the FireFireBolt attack event instead.
        SpellAudio.Play("Hex", Vector3.zero);
        Assert.Equal(new[] { charge }, AkSoundEngine.Posted);
        AkSoundEngine.Bank.Remove(charge);
        SpellAudio.Play("HadarCast", Vector3.zero);
        Assert.Equal(new[] { charge, blast }, AkSoundEngine.Posted);
        Host.Step(2f);
        Assert.Empty(AkSoundEngine.Playing);
        // Native playback leaves no Wwise event playing after 2 s and opens no Windows voice.
        Assert.Empty(WinmmDevice.Voices());
    }

    [Fact]
    public void UnityAudioPlaysTheDecodedClipAtTheConfiguredVolume()
    {
        Boot("[Audio]", "Use Windows custom WAV playback = false", "Use native game audio = false", "Spell volume = 0.8");
        Assert.True(Logged("WARLOCK OPTIONAL READY: spell audio"));
        Host.CreateCamera();
        SpellAudio.Play("Blast", Vector3.zero, .7f);
        var source = Object.FindObjectsOfType<AudioSource>().Single();
        Assert.Equal("WarlockBlast", source.clip.name);
        // The configured volume of 0.8 times the call's 0.7 gives 0.56.
        Assert.Equal(.56f, source.volume, 4);
        Assert.True(source.isPlaying);
        Assert.Single(Object.FindObjectsOfType<AudioListener>());
    }

    [Fact]
    public void ZeroVolumePlaysNothingOnAnyBackend()
    {
        Boot("[Audio]", "Spell volume = 0");
        // Zero volume is tried on each backend in turn: Windows first; native once WindowsAudio is
        // off; then Unity audio once NativeAudio is off and SpellAudio has been re-initialised
        // with a camera present.
        SpellAudio.Play("Blast", Vector3.zero);
        Plugin.WindowsAudio.Value = false;
        SpellAudio.Play("Blast", Vector3.zero);
        Plugin.NativeAudio.Value = false;
        SpellAudio.Initialize();
        Host.CreateCamera();
        SpellAudio.Play("Blast", Vector3.zero);
        Assert.Empty(WinmmDevice.Voices());
        Assert.Empty(AkSoundEngine.Posted);
        Assert.Empty(Object.FindObjectsOfType<AudioSource>());
    }

    [Fact]
    public void TheDecoderRefusesAnythingButRiffMonoPcm()
    {
        byte[] wav = SpellAssets.Bytes("audio.Blast.wav");
        // 5512 samples, which is the data bytes divided by 2 bytes per sample.
        Assert.Equal(SilentClipBytes / 2, SpellAudio.Decode("Blast", wav).samples);
        byte[] notRiff = (byte[])wav.Clone();
        // Byte 0 begins the RIFF tag.
        notRiff[0] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => SpellAudio.Decode("Blast", notRiff));
        byte[] stereo = (byte[])wav.Clone();
        // Offset 22 of a RIFF WAV header holds the channel count, so writing 2 there makes the
        // clip stereo.
        stereo[22] = 2;
        Assert.Throws<InvalidDataException>(() => SpellAudio.Decode("Blast", stereo));
    }
}
