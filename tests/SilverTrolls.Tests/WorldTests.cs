/*
 * Checks how the plugin's camps and plateaus enter world generation: the built location prefabs,
 * the one-time top-up that places missing ones in an existing world and skips while a location is
 * missing, where plateaus may go in a made-up ocean world, how plateau spacing is measured, and
 * their map pins. Generation that must not touch the shared world runs on an inactive zone system.
 */
using System.Diagnostics;
using System.Linq;
using Jotunn.Managers;
using Solrenia.SilverTrolls;
using UnityEngine;
using Xunit;

namespace SilverTrolls.Tests;

[Collection("Host")]
public sealed class WorldTests(HostFixture host)
{
    /// <summary>
    /// Finds the single registered location whose prefab has this name; Single throws when there is
    /// none or more than one.
    /// </summary>
    private static ZoneSystem.ZoneLocation Location(string id) => ZoneManager.Instance.Locations.Single(l => l.Prefab.name == id).ZoneLocation;

    // A zone system out of the scene, which leaves ZoneSystem.instance alone.
    private static ZoneSystem OffstageZones()
    {
        var holder = new GameObject("Offstage zones");
        // Made on an inactive holder so the component's Awake never runs.
        holder.SetActive(false);
        var zones = holder.AddComponent<ZoneSystem>();
        zones.LocationsGenerated = true;
        return zones;
    }

    [Theory]
    [InlineData(Strongholds.Plains, Heightmap.Biome.Plains, 7)]
    [InlineData(Strongholds.Mistlands, Heightmap.Biome.Mistlands, 8)]
    public void CampsAreBuiltAndAddedToWorldGeneration(string id, Heightmap.Biome biome, int residents)
    {
        var camp = Location(id);
        Assert.Equal((biome, "DLC_SilverTrollCamps"), (camp.m_biome, camp.m_group));
        // Residents are counted by creature spawners, 7 for the plains camp and 8 for the
        // mistlands one, and every placed camp must stand in its own biome.
        Assert.Equal(residents, camp.m_prefab.GetComponentsInChildren<CreatureSpawner>(true).Length);
        Assert.Equal(4, camp.m_prefab.GetComponentsInChildren<Container>(true).Count(c => c.m_name == "Silver Troll Treasure Cache"));
        Assert.True(camp.m_prefab.GetComponent<TerrainModifier>().m_level);
        Assert.All(Host.Placed(host.Zones, id), entry => Assert.Equal(biome, WorldGenerator.instance.GetBiome(entry.m_position.x, entry.m_position.z)));
    }

    [Fact]
    public void GiantsPlateauHasCliffAscentGuardedLedgesSummitCachesAndBoss()
    {
        var plateau = Location(PlateauLocation.Id).m_prefab.transform;
        Assert.NotNull(plateau.Find("Sheer cliff").GetComponent<MeshCollider>());
        var ascent = plateau.Find("Earthen ascent");
        // Find gives null for a missing ledge, which counts as false, so all ten names from Troll
        // ledge 01 to 10 must exist.
        Assert.Equal(10, Enumerable.Range(1, 10).Count(ledge => ascent.Find($"Troll ledge {ledge:00}")));
        var guards = plateau.GetComponentsInChildren<CreatureSpawner>(true);
        Assert.Equal(18 + 6, guards.Length);
        Assert.All(guards, guard => Assert.EndsWith("PlateauSpawner", guard.name));
        Assert.Single(guards, guard => guard.m_creaturePrefab.name == SilverTrollsPlugin.Boss);
        var caches = plateau.Find("Summit fort").GetComponentsInChildren<Container>(true);
        Assert.Equal(4, caches.Length);
        Assert.All(caches, cache => Assert.Equal(10, cache.m_defaultItems.m_drops.Count));
    }

    [Fact]
    public void TopUpPlacesMissingCampsAndPlateausOnce()
    {
        Assert.True(host.Zones.GetGlobalKey(Host.TopUpKey));
        Assert.Equal(PlateauLocation.TowerLimit, Host.Placed(host.Zones, PlateauLocation.Id).Length);
        Assert.NotEmpty(Host.Placed(host.Zones, Strongholds.Plains));
        Assert.NotEmpty(Host.Placed(host.Zones, Strongholds.Mistlands));
        Assert.Single(Host.Placed(host.Zones, "StoneCircle"));

        // A second SetupLocations adds no instances, since the top-up key is already set.
        var count = host.Zones.m_locationInstances.Count;
        Host.SetupLocations(host.Zones);
        Assert.Equal(count, host.Zones.m_locationInstances.Count);
    }

    [Fact]
    public void TopUpSkipsWhileACampIdIsMissing()
    {
        var zones = OffstageZones();
        // Takes the last registered location out for the run and puts it back in finally, so later
        // tests still see it.
        var missing = ZoneManager.Instance.Locations[^1];
        ZoneManager.Instance.Locations.Remove(missing);
        try
        {
            Host.SetupLocations(zones);
        }
        finally
        {
            ZoneManager.Instance.Locations.Add(missing);
        }
        // With a location missing the key stays unset and nothing is placed, so a later run is not
        // blocked.
        Assert.False(zones.GetGlobalKey(Host.TopUpKey));
        Assert.Empty(zones.m_locationInstances);
    }

    [Fact]
    public void PlateausGoOnlyInOpenOceanNearEnoughToTheCentre()
    {
        // Land out to 9000 leaves a ring of ocean, whose inner 250 and outer part past 10436 are
        // refused.
        var world = WorldGenerator.instance;
        WorldGenerator.instance = new WorldGenerator(new WorldGenerator.Island(Vector2.zero, 9000f, Heightmap.Biome.Meadows, 30f));
        var zones = OffstageZones();
        try
        {
            var generation = zones.GenerateLocationsTimeSliced(Location(PlateauLocation.Id), Stopwatch.StartNew(), new ZPackage());
            // Draining MoveNext runs the time-sliced generation to its end in one go.
            while (generation.MoveNext()) { }
        }
        finally
        {
            // The real generator is put back even when generation throws.
            WorldGenerator.instance = world;
        }
        var placed = Host.Placed(zones, PlateauLocation.Id);
        Assert.NotEmpty(placed);
        // 9250 is the 9000 coast plus the refused inner 250.
        Assert.All(placed, entry => Assert.InRange(Utils.LengthXZ(entry.m_position), 9250f, 10436f));
    }

    [Fact]
    public void PlateauSpacingIsMeasuredBetweenPlateausAcross()
    {
        var plateau = Host.Placed(host.Zones, PlateauLocation.Id)[0].m_position;
        // 200 across and 300 up is 360 away, yet within the 250 clearance across.
        Assert.True(host.Zones.HaveLocationInRange(PlateauLocation.Id, PlateauLocation.Id, plateau + new Vector3(200f, 300f, 0f), PlateauLocation.Clearance));
        // 260 straight across is past the 250 clearance, so no plateau is found in range.
        Assert.False(host.Zones.HaveLocationInRange(PlateauLocation.Id, PlateauLocation.Id, plateau + new Vector3(260f, 0f, 0f), PlateauLocation.Clearance));
    }

    [Fact]
    public void PlateauPinsShowTheTrollTrophy()
    {
        // UpdateLocationPins runs first so the pins match the placed locations.
        Minimap.instance.UpdateLocationPins(0f);
        var pins = Minimap.instance.m_locationPins.Values;
        // Camps are not shown always, so only plateaus have pins.
        Assert.True(Host.Placed(host.Zones, PlateauLocation.Id).Select(entry => entry.m_position).ToHashSet().SetEquals(pins.Select(pin => pin.m_pos)));
        var trophy = VanillaContent.Prefabs["TrophyFrostTroll"].GetComponent<ItemDrop>().m_itemData.GetIcon();
        Assert.All(pins, pin => Assert.Same(trophy, pin.m_icon));
        Assert.Null(Minimap.instance.GetLocationIcon(Strongholds.Plains));
    }

    [Fact]
    public void PlateauPinsAreLabelledTrollTower()
    {
        Minimap.instance.UpdateLocationPins(0f);
        Assert.NotEmpty(Minimap.instance.m_locationPins);
        Assert.All(Minimap.instance.m_locationPins.Values, pin => Assert.Equal("Troll Tower", pin.m_name));
    }
}
