using System;
using System.IO;
using AlviRex;
using BepInEx.Unity.IL2CPP;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlviRex.Tests;

/// <summary>Does the host's part once per test run: the saves folder, then the plug-in loaded as BepInEx loads it.</summary>
internal static class Host
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "alvirex-tests-" + Environment.ProcessId);
    public static string Saves => Application.persistentDataPath;

    static Host()
    {
        Directory.CreateDirectory(Root);
        Application.persistentDataPath = Directory.CreateDirectory(Path.Combine(Root, "saves")).FullName;
        IL2CPPChainloader.Initialize(Root).LoadPlugins(typeof(Plugin).Assembly);
    }

    public static void Load() { }

    public static string ConfigText => File.ReadAllText(Path.Combine(Root, "BepInEx", "config", Plugin.Guid + ".cfg"));

    /// <summary>Steps frames, pressing the keys on the first one.</summary>
    public static void Frames(int count, params Key[] keys)
    {
        for (int i = 0; i < count; i++) Engine.Step(1f / 60f, i == 0 ? keys : null);
    }
}
