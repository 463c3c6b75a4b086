using System;
using System.IO;
using BepInEx;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Velvinex.Plugin;
using Object = UnityEngine.Object;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Velvinex.Tests;

/// <summary>
/// The example's start for a test: a fresh engine and room, the plug-in loaded as BepInEx loads it
/// (config in a folder of its own), then the example's world. Dispose destroys the plug-in, which
/// removes its patches, and clears the engine, the room and the game.
/// </summary>
public sealed class PluginHost : IDisposable
{
    public const float Frame = 1f / 60f;

    public PluginHost(string configText = null)
    {
        PlayerLoop.Reset();
        PhotonHost.Reset();
        ConfigFolder = Path.Combine(Path.GetTempPath(), "velvinex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ConfigFolder);
        if (configText != null) File.WriteAllText(ConfigPath, configText);
        BaseUnityPlugin.ConfigFolder = ConfigFolder;
        Manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(Manager);
        Plugin = Manager.AddComponent<PelrirexPlugin>();
        World = GameWorld.BuildExample();
    }

    public string ConfigFolder { get; }

    public string ConfigPath => Path.Combine(ConfigFolder, PelrirexPlugin.Guid + ".cfg");

    public GameObject Manager { get; }

    public PelrirexPlugin Plugin { get; }

    public GameWorld World { get; }

    public void Run(float seconds) => PlayerLoop.Run(seconds, Frame);

    /// <summary>Holds a key down for the given time, then releases it and runs one more frame.</summary>
    public void Hold(string path, float seconds)
    {
        Keyboard.Press(path);
        Run(seconds);
        Keyboard.Release(path);
        PlayerLoop.Step(Frame);
    }

    public void Press(string path) => Hold(path, Frame);

    public void Dispose()
    {
        Object.Destroy(Manager);
        PlayerLoop.Reset();
        PhotonHost.Reset();
        Directory.Delete(ConfigFolder, true);
    }
}
