// The start: does the host's part (what BepInEx, the game and the player do) in order, on the
// stand-ins in stubs/, and prints what came back. The mod's own log lines print as they happen.
using System;
using System.IO;
using RoR2;
using UnityEngine;
using WarlockMod;
using WindowsAudio;

WinmmDevice.RecordTo(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "winmm"));

Example.Section("Load: BepInEx creates the plug-in");
var plugin = Host.Boot<Plugin>();
Example.Print("config file: " + Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));

Example.Section("Catalog check: the game finishes loading");
Host.FinishLoading();

Host.CreateCamera(new Vector3(0f, 3f, -6f));
Host.Floor(new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f));
Example.Combat();
Example.Movement();
Example.Look();
Example.Arrival();

Example.Section("Spell audio: what reached the Windows device");
foreach (var voice in WinmmDevice.Voices())
    Example.Print("voice " + voice.voice + ": format " + voice.format + ", " + voice.channels + " channel(s), " + voice.rate + " Hz, "
        + voice.bits + " bit, " + voice.bytes + " bytes, loop " + voice.loop + ", peak " + voice.peak + ", closed " + voice.closed);

Example.Section("Shutdown: the plug-in is destroyed, then onLoad is raised again");
Host.Shutdown(plugin);
int before = Example.Lines;
Host.FinishLoading();
Example.Print("log lines written by onLoad after shutdown: " + (Example.Lines - before));

internal static partial class Example
{
    internal static int Lines;

    static Example() { Application.logMessageReceived += (condition, stack, type) => Lines++; }

    internal static void Section(string title) => Console.WriteLine(Environment.NewLine + "=== " + title);

    internal static void Print(string text) => Console.WriteLine("EXAMPLE: " + text);
}
