// The start: does the host's part, as the game, BepInEx and Jotunn would, and no more.
using System;
using System.Linq;
using Jotunn.Managers;
using Solrenia.SilverTrolls;
using UnityEngine;

public static class Host
{
    public const string TopUpKey = "dlc_silver_troll_locations_v4";
    public static readonly string[] Creatures = { "DLC_SilverTrollHurler", "DLC_SilverTrollBrawler", "DLC_SilverTrollBreacher", "DLC_SilverTrollBoss" };

    /// <summary>
    /// A server on a small saved world from before the mod: a plains island, a mistlands island
    /// and open ocean elsewhere. Its locations were generated, and none of them is the mod's.
    /// </summary>
    public static ZoneSystem StartWorld()
    {
        VanillaContent.Load();
        WorldGenerator.instance = new WorldGenerator(
            new WorldGenerator.Island(new Vector2(1800f, 600f), 700f, Heightmap.Biome.Plains, 12f),
            new WorldGenerator.Island(new Vector2(-1500f, -2200f), 650f, Heightmap.Biome.Mistlands, 20f));
        var game = new GameObject("_GameMain");
        game.AddComponent<ZNet>();
        game.AddComponent<Minimap>();
        var zones = game.AddComponent<ZoneSystem>();
        var circle = new ZoneSystem.ZoneLocation { m_prefabName = "StoneCircle", m_biome = Heightmap.Biome.Plains, m_quantity = 1 };
        zones.m_locations.Add(circle);
        zones.m_locationInstances[(28, 9)] = new ZoneSystem.LocationInstance { m_location = circle, m_position = new Vector3(1820f, 12f, 610f) };
        zones.LocationsGenerated = true;
        return zones;
    }

    /// <summary>Adds the plug-in as BepInEx does.</summary>
    public static SilverTrollsPlugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<SilverTrollsPlugin>();

    /// <summary>SetupLocations, then at least one frame and more until the mod's top-up has set its key.</summary>
    public static void SetupLocations(ZoneSystem zones)
    {
        zones.SetupLocations();
        var frame = 0;
        do Frames.Advance();
        while (!zones.GetGlobalKey(TopUpKey) && ++frame < 10000);
    }

    public static ZoneSystem.LocationInstance[] Placed(ZoneSystem zones, string prefabName) =>
        zones.m_locationInstances.Values.Where(entry => entry.m_location.m_prefabName == prefabName).ToArray();

    private static void Main()
    {
        var zones = StartWorld();
        LoadPlugin();
        PrefabManager.RaiseVanillaPrefabsAvailable();
        Console.WriteLine("Creatures: " + string.Join(", ", Creatures.Where(id => PrefabManager.Instance.GetPrefab(id))));
        Console.WriteLine("Locations: " + string.Join(", ", ZoneManager.Instance.Locations.Select(location => location.Prefab.name)));

        SetupLocations(zones);
        foreach (var location in ZoneManager.Instance.Locations)
        {
            var placed = Placed(zones, location.Prefab.name);
            Console.WriteLine($"{location.Prefab.name}: {placed.Length} placed at " + string.Join(" ", placed.Select(entry => entry.m_position)));
        }

        var before = zones.m_locationInstances.Count;
        SetupLocations(zones);
        Console.WriteLine($"SetupLocations again: {zones.m_locationInstances.Count - before} more placed.");
    }
}
