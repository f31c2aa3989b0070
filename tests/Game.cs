using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using SharingIsCaring;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// Harmony patches and the plug-in's statics last for the whole process, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Plays the loader's and the game's part for a test.</summary>
internal static class Game
{
    internal const float Frame = 1f / 60f;
    internal static StringWriter Log;
    private static readonly string ConfigDir = Directory.CreateTempSubdirectory().FullName;
    internal static PlayerAvatar Host, Alice, Bob;
    internal static PlayerController Controller;

    /// <summary>Unpatches, empties the scene and the network, then loads the plug-in with its own cfg text.</summary>
    internal static void Load(string cfg = "")
    {
        new Harmony(Plugin.GUID).UnpatchAll(Plugin.GUID);
        foreach (var go in Engine.Scene) Object.Destroy(go);
        Engine.RunFrame(0f);
        PhotonNetwork.Disconnect();
        PhotonNetwork.SentEvents.Clear();
        SemiFunc.textInputActive = false;
        Paths.ConfigPath = ConfigDir;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.GUID + ".cfg"), cfg);
        Console.SetOut(Log = new StringWriter());
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>
    /// A room in a generated level: the local Host with a camera looking along z, Alice 3 m and Bob 5 m away,
    /// everyone at 10 health.
    /// </summary>
    internal static void Lobby(bool master = true)
    {
        PhotonNetwork.JoinRoom(master);
        Host = Join("Host", "1", Vector3.zero);
        Host.isLocal = true;
        Alice = Join("Alice", "2", new Vector3(3f, 0f, 0f));
        Bob = Join("Bob", "3", new Vector3(0f, 0f, 5f));
        Controller = Host.gameObject.AddComponent<PlayerController>();
        new GameObject("Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 1.6f, 0f);
        new GameObject("LevelGenerator").AddComponent<LevelGenerator>().GenerateDone();
    }

    internal static PlayerAvatar Join(string name, string steamID, Vector3 at)
    {
        var avatar = new GameObject(name).AddComponent<PlayerAvatar>();
        (avatar.playerName, avatar.steamID, avatar.transform.position, avatar.playerHealth.health) = (name, steamID, at, 10);
        return avatar;
    }

    internal static T Add<T>() where T : Component, new() => new GameObject(typeof(T).Name).AddComponent<T>();

    internal static void Run(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds / Frame); i++) Engine.RunFrame(Frame);
    }

    internal static int[] Health() => new[] { Host, Alice, Bob }.Select(p => p.playerHealth.health).ToArray();

    /// <summary>The events sent to the other players, as [kind, text, position].</summary>
    internal static object[][] Sent() => PhotonNetwork.SentEvents.Select(e => (object[])e.CustomData).ToArray();

    internal static GameObject[] Markers() => Engine.Scene.Where(go => go.name == "TeamPing").ToArray();
}
