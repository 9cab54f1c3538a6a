using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using WindowsAudio;
using Xunit;

// The host, the catalogs and the mod keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WarlockMod.Tests;

/// <summary>
/// Each test starts on a clean host with its own config and audio record folders; Boot starts the
/// plug-in as BepInEx does, optionally on a config file with the given lines.
/// </summary>
public abstract class HostTest : IDisposable
{
    protected readonly List<string> Log = new();
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "warlock-tests", Guid.NewGuid().ToString("N"));
    protected Plugin Plugin;

    protected HostTest()
    {
        Host.Reset();
        BepInEx.Paths.ConfigPath = Path.Combine(Folder, "config");
        WinmmDevice.RecordTo(Path.Combine(Folder, "winmm"));
        Application.logMessageReceived += OnLog;
    }

    private void OnLog(string condition, string stackTrace, LogType type) => Log.Add(condition);

    protected string ConfigFile => Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg");

    protected Plugin Boot(params string[] configLines)
    {
        if (configLines.Length > 0)
        {
            Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
            File.WriteAllLines(ConfigFile, configLines);
        }
        Plugin = Host.Boot<Plugin>();
        return Plugin;
    }

    /// <summary>The registered Warlock body prefab.</summary>
    protected static GameObject WarlockPrefab => BodyCatalog.GetBodyPrefab(BodyCatalog.FindBodyIndex("WarlockBody"));

    protected static GameObject MagePrefab => LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/MageBody");

    protected bool Logged(string text) => Log.Any(line => line.Contains(text));

    public void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        if (Plugin) Host.Shutdown(Plugin);
        Host.Reset();
        BepInEx.Paths.ConfigPath = null;
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
