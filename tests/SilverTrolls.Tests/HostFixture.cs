using System;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using Solrenia.SilverTrolls;
using UnityEngine;
using Xunit;

namespace SilverTrolls.Tests;

/// <summary>
/// Loads the plug-in once through the stand-in, as the example does. The first raise of the
/// event comes before the vanilla troll is there, and what it left is kept for the tests.
/// </summary>
public sealed class HostFixture
{
    public readonly ZoneSystem Zones;
    public SilverTrollsPlugin Plugin;
    public readonly bool RegisteredWithoutTroll;
    public readonly bool SubscribedWithoutTroll;
    private GameObject? plateau;

    public HostFixture()
    {
        Zones = Host.StartWorld();
        Plugin = Host.LoadPlugin();
        var troll = VanillaContent.Prefabs["Troll"];
        VanillaContent.Prefabs.Remove("Troll");
        PrefabManager.RaiseVanillaPrefabsAvailable();
        RegisteredWithoutTroll = Host.Creatures.Any(id => PrefabManager.Instance.GetPrefab(id)) || ZoneManager.Instance.Locations.Count > 0;
        SubscribedWithoutTroll = Subscribed();
        VanillaContent.Prefabs["Troll"] = troll;
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Host.SetupLocations(Zones);
    }

    public static bool Subscribed() =>
        typeof(PrefabManager).GetField(nameof(PrefabManager.OnVanillaPrefabsAvailable), BindingFlags.Static | BindingFlags.NonPublic)!
            .GetValue(null) is Delegate handlers && handlers.GetInvocationList().Length > 0;

    public static GameObject Prefab(string id) => PrefabManager.Instance.GetPrefab(id);

    /// <summary>The first placed plateau, put into the scene once.</summary>
    public Transform Plateau => (plateau ??= Zones.SpawnLocation(Host.Placed(Zones, PlateauLocation.Id)[0])).transform;

    /// <summary>A creature made from a prefab, standing at a point.</summary>
    public static T Spawn<T>(string id, Vector3 position) where T : Component =>
        UnityEngine.Object.Instantiate(Prefab(id), position, Quaternion.identity).GetComponent<T>();
}

[CollectionDefinition("Host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
