/*
 * Builds two walled troll camps, one for the Plains and one for the Mistlands, and hands a second
 * spawner set to PlateauLocation. Register clones the vanilla troll spawner once per troll for the
 * camps, skipping the boss, and once per troll for the plateau. Build then fills a location
 * container for each camp: levelled terrain, a palisade ring from AddWall, a gate arch, furniture
 * from Furnish, and spawner copies at fixed points. Furniture and treasure chests get the
 * CampFurniture marker, and the Harmony prefix at the end drops damage to them from attackers that
 * are neither players nor tamed. Require throws on any missing vanilla prefab, which stops
 * registration.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Solrenia.SilverTrolls;

internal static class Strongholds
{
    internal const string Plains = "DLC_SilverTrollPlainsStockade";

    internal const string Mistlands = "DLC_SilverTrollMistStonehold";

    /// <summary>
    /// Both camps share one camp spawner set, so each troll's camp spawner is registered only once.
    /// The plateau set is separate: it includes the boss and uses a 20 m trigger distance instead
    /// of 52 m.
    /// </summary>
    internal static void Register(PrefabManager prefabs, IReadOnlyDictionary<string, GameObject> trolls, TrollArt art)
    {
        var campSpawners = RegisterSpawners(prefabs, trolls, "CampSpawner", 52f);
        Build(prefabs, art, campSpawners, false);
        Build(prefabs, art, campSpawners, true);
        PlateauLocation.Register(prefabs, art, RegisterSpawners(prefabs, trolls, "PlateauSpawner", 20f));
    }

    /// <summary>
    /// Returns the new spawner prefabs keyed by the troll key, which is the key Build's Spawn uses
    /// to look them up. Each clone is named key plus suffix, so the camp and plateau sets never
    /// share a prefab name.
    /// </summary>
    private static Dictionary<string, GameObject> RegisterSpawners(PrefabManager prefabs, IReadOnlyDictionary<string, GameObject> trolls, string suffix, float triggerDistance)
    {
        var original = Require(prefabs, "Spawner_Troll");
        var result = new Dictionary<string, GameObject>();
        foreach (var item in trolls)
        {
            // The boss gets no camp spawner, so Build must never spawn the boss.
            if (item.Key == SilverTrollsPlugin.Boss && suffix == "CampSpawner") continue;
            var spawner = prefabs.CreateClonedPrefab(item.Key + suffix, original);
            var component = spawner.GetComponent<CreatureSpawner>();
            // Every field below is set explicitly, so the clone does not depend on the vanilla
            // spawner's values for them. Level is pinned to 1, and spawning is allowed by day and
            // by night.
            component.m_creaturePrefab = item.Value;
            component.m_respawnTimeMinuts = 0f;
            component.m_spawnAtDay = true;
            component.m_spawnAtNight = true;
            component.m_minLevel = 1;
            component.m_maxLevel = 1;
            component.m_triggerDistance = triggerDistance;
            component.m_triggerNoise = 0f;
            component.m_setPatrolSpawnPoint = true;
            component.m_wakeUpAnimation = false;
            component.m_requireSpawnArea = false;
            component.m_spawnInPlayerBase = true;
            component.m_spawnGroupID = 0;
            component.m_requiredGlobalKey = "";
            component.m_blockingGlobalKey = "";
            prefabs.AddPrefab(spawner);
            result.Add(item.Key, spawner);
        }
        return result;
    }

    /// <summary>
    /// Builds one camp and registers it with ZoneManager. The mistlands flag picks the name, label,
    /// biome, palisade size, extra resident and placement settings.
    /// </summary>
    private static void Build(PrefabManager prefabs, TrollArt art, IReadOnlyDictionary<string, GameObject> residents, bool mistlands)
    {
        var name = mistlands ? Mistlands : Plains;
        var label = mistlands ? "Silver Troll Stonehold" : "Silver Troll Stockade";
        var biome = mistlands ? Heightmap.Biome.Mistlands : Heightmap.Biome.Plains;
        var zones = ZoneManager.Instance;
        var root = zones.CreateLocationContainer(name);
        // The lookup throws if a troll has no camp spawner, which is the case for the boss.
        void Spawn(string troll, Vector3 point) => Place(residents[troll], root.transform, point).name = residents[troll].name;
        var location = root.AddComponent<Location>();
        location.m_biome = biome;
        location.m_discoverLabel = label;
        // The exterior radius of 29 matches the terrain smooth radius below and is copied into the
        // LocationConfig.
        location.m_exteriorRadius = 29f;
        location.m_noBuild = false;
        var terrain = root.AddComponent<TerrainModifier>();
        terrain.m_level = terrain.m_smooth = true;
        // Ground is flattened out to 24.8 m and blended into the surroundings out to 29 m. Dirt is
        // painted to 22.5 m, which is inside the levelled area.
        terrain.m_levelRadius = 24.8f;
        terrain.m_smoothRadius = 29f;
        terrain.m_smoothPower = 2.5f;
        terrain.m_levelOffset = -0.16f;
        terrain.m_square = false;
        terrain.m_paintType = TerrainModifier.PaintType.Dirt;
        terrain.m_paintRadius = 22.5f;
        terrain.m_paintHeightCheck = false;
        terrain.m_sortOrder = -100;

        var width = mistlands ? 35f : 40f;
        var depth = mistlands ? 37f : 39f;
        var height = mistlands ? 7.4f : 6.4f;
        var gate = 9f;
        var corner = 6f;
        var halfWidth = width / 2f;
        var halfDepth = depth / 2f;
        // The palisade runs around the camp with cut corners and leaves a gate in the southern wall.
        var outline = new[]
        {
            new Vector3(-gate / 2f, 0f, -halfDepth),
            new Vector3(-halfWidth + corner, 0f, -halfDepth),
            new Vector3(-halfWidth, 0f, -halfDepth + corner),
            new Vector3(-halfWidth, 0f, halfDepth - corner),
            new Vector3(-halfWidth + corner, 0f, halfDepth),
            new Vector3(halfWidth - corner, 0f, halfDepth),
            new Vector3(halfWidth, 0f, halfDepth - corner),
            new Vector3(halfWidth, 0f, -halfDepth + corner),
            new Vector3(halfWidth - corner, 0f, -halfDepth),
            new Vector3(gate / 2f, 0f, -halfDepth)
        };
        // Only consecutive points are joined and the last point is not joined back to the first,
        // so the 9 m gap between them stays open as the gate.
        for (var index = 1; index < outline.Length; index++)
        {
            AddWall(root.transform, art, outline[index - 1], outline[index], height);
        }

        // The arch mesh is scaled to 11.7 by 9.2 by 2.6, and its boxes are in that scaled space.
        // Each post is centred about 4.86 m from the middle and is about 1.76 m wide, which leaves
        // an opening of roughly 8 m under a lintel.
        var arch = art.MeshObject("arch", root.transform, new Vector3(0f, 3.7f, -halfDepth - 0.25f), Quaternion.identity, new Vector3(gate + 2.7f, 9.2f, 2.6f));
        AddBox(arch.transform, new Vector3(-0.415f, -0.075f, 0f), new Vector3(0.15f, 0.85f, 0.82f));
        AddBox(arch.transform, new Vector3(0.415f, -0.075f, 0f), new Vector3(0.15f, 0.85f, 0.82f));
        AddBox(arch.transform, new Vector3(0f, 0.42f, 0f), new Vector3(0.91f, 0.16f, 0.85f));
        Furnish(prefabs, root.transform, halfWidth, halfDepth, mistlands);

        // Each call places a copy of the troll's camp spawner inside the camp, not the troll
        // itself. Plains camps get seven spawners, and Mistlands camps get eight.
        Spawn(SilverTrollsPlugin.Breacher, new Vector3(-3.3f, 0.65f, -halfDepth + 6.2f));
        Spawn(SilverTrollsPlugin.Breacher, new Vector3(4.5f, 0.65f, -halfDepth + 6.5f));
        Spawn(SilverTrollsPlugin.Brawler, new Vector3(-7.8f, 0.65f, -4.1f));
        Spawn(SilverTrollsPlugin.Brawler, new Vector3(7.3f, 0.65f, -4.4f));
        Spawn(SilverTrollsPlugin.Brawler, new Vector3(-3.9f, 0.65f, 5.4f));
        Spawn(SilverTrollsPlugin.Hurler, new Vector3(10.7f, 0.65f, halfDepth - 8.1f));
        Spawn(SilverTrollsPlugin.Hurler, new Vector3(-11.5f, 0.65f, halfDepth - 8.6f));
        if (mistlands)
        {
            Spawn(SilverTrollsPlugin.Breacher, new Vector3(3.9f, 0.65f, 6.1f));
        }

        var config = new LocationConfig
        {
            Biome = biome,
            BiomeArea = Heightmap.BiomeArea.Median,
            Group = "DLC_SilverTrollCamps",
            Quantity = mistlands ? 15 : 22,
            MinAltitude = 3.5f,
            MaxTerrainDelta = mistlands ? 8f : 6f,
            ExteriorRadius = location.m_exteriorRadius,
            MinDistanceFromSimilar = mistlands ? 520f : 470f,
            RandomRotation = true,
            ClearArea = true
        };
        // A rejected location throws, so a camp is never silently missing from the world.
        if (!zones.AddCustomLocation(new CustomLocation(root, false, config)))
        {
            throw new InvalidOperationException("Could not register " + name + ".");
        }
    }

    /// <summary>
    /// Adds tents, beds, cooking gear, storage, treasure caches and throwing stones to the camp.
    /// Furniture prefabs are made on the first call and reused on the second, but each biome gets
    /// its own treasure prefab.
    /// </summary>
    private static void Furnish(PrefabManager prefabs, Transform parent, float halfWidth, float halfDepth, bool mistlands)
    {
        // The local functions below capture this variable, so it must be assigned (as done before
        // the first AddLoot) before AddLoot runs.
        DropTable defaults;
        // Returns the prefab already registered under id if there is one. That makes the second
        // Build call reuse the clones made by the first instead of registering duplicates.
        GameObject StableFurniture(string id, string original)
        {
            var existing = prefabs.GetPrefab(id);
            if (existing) return existing;
            var clone = prefabs.CreateClonedPrefab(id, Require(prefabs, original));
            if (clone.TryGetComponent<WearNTear>(out var wear))
            {
                wear.m_noSupportWear = false;
                wear.m_noRoofWear = false;
            }
            if (id == "DLC_SilverTrollWorkbench") clone.GetComponent<CraftingStation>().m_craftRequireRoof = false;
            ShelterFromCreatures(clone);
            prefabs.AddPrefab(clone);
            return clone;
        }
        void AddLoot(string item, int minimum, int maximum) => defaults.m_drops.Add(new DropTable.DropData
        {
            m_item = Require(prefabs, item),
            m_stackMin = minimum,
            m_stackMax = maximum,
            m_weight = 1f,
            m_dontScale = true
        });

        var tent = Require(prefabs, "hildir_tent");
        var bed = Require(prefabs, "goblin_bed");
        var rocks = Require(prefabs, "rock4_forest");
        var bench = StableFurniture("DLC_SilverTrollWorkbench", "piece_workbench");
        var cauldron = StableFurniture("DLC_SilverTrollCauldron", "piece_cauldron");
        var fire = StableFurniture("DLC_SilverTrollCampfire", "fire_pit");
        var chest = StableFurniture("DLC_SilverTrollStorage", "piece_chest_wood");

        var troveName = mistlands ? "DLC_SilverTrollMistTrove" : "DLC_SilverTrollPlainsTrove";
        var treasure = prefabs.CreateClonedPrefab(troveName, Require(prefabs, "TreasureChest_plains_stone"));
        // Six drops are drawn from the six entries below, and m_oneOfEach stops an entry from
        // being picked twice. Each cache therefore holds every item once, in a stack between the
        // given minimum and maximum.
        defaults = new DropTable { m_dropMin = 6, m_dropMax = 6, m_dropChance = 1f, m_oneOfEach = true };
        AddLoot("Coins", 165, 240);
        AddLoot("Ruby", 6, 10);
        AddLoot("AmberPearl", 8, 13);
        AddLoot("Silver", 5, 8);
        AddLoot(mistlands ? "YggdrasilWood" : "BlackMetalScrap", 9, 15);
        AddLoot(mistlands ? "Softtissue" : "Barley", 12, 19);
        var container = treasure.GetComponent<Container>();
        container.m_defaultItems = defaults;
        container.m_name = "Silver Troll Treasure Cache";
        container.m_autoDestroyEmpty = false;
        container.m_checkGuardStone = false;
        ShelterFromCreatures(treasure);
        prefabs.AddPrefab(treasure);

        // Side takes only the values -1 and 1, which mirrors a tent and its beds to each side of
        // the camp. In a Plains camp the tents sit at x ±13.2, z 14.1.
        for (var side = -1; side <= 1; side += 2)
        {
            var tentPosition = new Vector3(side * (halfWidth - 6.8f), -0.14f, halfDepth - 5.4f);
            // Tents are the only visual copies given roof colliders.
            PlaceVisual(tent, "Hide tent", parent, tentPosition, Quaternion.Euler(0f, side * 27f, 0f), 1.6f, true);
            for (var bedIndex = 0; bedIndex < 4; bedIndex++)
            {
                // bedIndex % 2 and integer bedIndex / 2 lay the four beds out in a 2 by 2 grid
                // around the tent: x offsets ±1.15 and z offsets ±1.65.
                var local = new Vector3((bedIndex % 2 - 0.5f) * 2.3f, 0.07f, (bedIndex / 2 - 0.5f) * 3.3f);
                PlaceVisual(bed, "Troll bed", parent, tentPosition + local, Quaternion.Euler(0f, side * 15f, 0f), 1.55f, false);
            }
        }

        var cookingPoint = new Vector3(-halfWidth + 6.5f, 0.05f, 1.1f);
        var pit = Place(fire, parent, cookingPoint);
        pit.GetComponent<Fireplace>().m_startFuel = 8f;
        // The cauldron sits 0.1 m above the fire pit at the same spot.
        Place(cauldron, parent, cookingPoint + Vector3.up * 0.1f, 90f);
        Place(bench, parent, new Vector3(halfWidth - 6.5f, 0.04f, 3.2f), -90f);
        Place(chest, parent, new Vector3(halfWidth - 6.6f, 0.04f, 5.3f), -90f);
        Place(chest, parent, new Vector3(halfWidth - 6.6f, 0.04f, 0.7f), -90f);
        // Four caches form a row along the north wall at x ±1.225 and ±3.675, each turned 180
        // degrees.
        for (var row = 0; row < 4; row++)
        {
            var point = new Vector3((row - 1.5f) * 2.45f, -0.125f, halfDepth - 3.1f);
            Place(treasure, parent, point, 180f);
        }

        for (var stone = 0; stone < 7; stone++)
        {
            // Stones alternate between two columns 1.05 m apart while stepping 1.05 m south. Each
            // is turned another 71 degrees, so the seven piles form a staggered line.
            var point = new Vector3(halfWidth - 2.4f - stone % 2 * 1.05f, 0.26f, halfDepth - 6.7f - stone * 1.05f);
            PlaceVisual(rocks, "Throwing stone pile", parent, point, Quaternion.Euler(0f, stone * 71f, 0f), 0.24f, false);
        }
    }

    /// <summary>
    /// Adds the CampFurniture marker checked by CampFurnitureDamage. Removes every StaticTarget
    /// component on the prefab, including those on inactive children.
    /// </summary>
    internal static void ShelterFromCreatures(GameObject prefab)
    {
        prefab.AddComponent<CampFurniture>();
        foreach (var target in prefab.GetComponentsInChildren<StaticTarget>(true)) UnityEngine.Object.DestroyImmediate(target);
    }

    // Copies only the enabled top-detail meshes of the source, optionally giving them roof colliders.
    internal static Transform PlaceVisual(GameObject source, string name, Transform parent, Vector3 position, Quaternion rotation, float scale, bool roof)
    {
        // Each renderer becomes a bare child with only a mesh filter and a renderer, and a
        // collider when roof is set. No other component of the source is copied.
        var root = new GameObject(name);
        root.transform.SetParent(parent, false);
        root.transform.SetLocalPositionAndRotation(position, rotation);
        root.transform.localScale = Vector3.one * scale;
        var highest = new HashSet<Renderer>();
        var others = new HashSet<Renderer>();
        // Renderers in the first LOD of any group are always kept. Renderers that appear only in
        // lower LODs are skipped, and renderers outside every LOD group are kept.
        foreach (var group in source.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = group.GetLODs();
            if (lods.Length == 0) continue;
            highest.UnionWith(lods[0].renderers);
            for (var lod = 1; lod < lods.Length; lod++) others.UnionWith(lods[lod].renderers);
        }
        foreach (var renderer in source.GetComponentsInChildren<MeshRenderer>(true))
        {
            var filter = renderer.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh || (!highest.Contains(renderer) && others.Contains(renderer))) continue;
            if (!Utils.IsEnabledInheirarcy(renderer.gameObject, source)) continue;
            var part = new GameObject(renderer.name);
            part.transform.SetParent(root.transform, false);
            // Position and rotation are taken relative to the source root, so the copy keeps the
            // layout whatever pose the source has.
            part.transform.localPosition = source.transform.InverseTransformPoint(renderer.transform.position);
            part.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * renderer.transform.rotation;
            var s = renderer.transform.lossyScale;
            var t = source.transform.lossyScale;
            // Scale is divided per axis by the root's scale. A part at scale 2 under a root at
            // scale 1 stays at 2, and the new root's scale argument is applied on top.
            part.transform.localScale = new Vector3(s.x / t.x, s.y / t.y, s.z / t.z);
            part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            if (roof)
            {
                part.layer = LayerMask.NameToLayer("Default");
                part.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh;
            }
        }
        return root.transform;
    }

    /// <summary>
    /// Fills the line from start to end with palisade sections about 3.5 m long. A 9.5 m segment
    /// gives round(2.71) = 3 sections of about 3.17 m each.
    /// </summary>
    internal static void AddWall(Transform parent, TrollArt art, Vector3 start, Vector3 end, float height)
    {
        var delta = end - start;
        var length = delta.magnitude;
        // Segments shorter than 0.2 m add nothing.
        if (length < 0.2f) return;
        // The rotation's forward is perpendicular to the wall line. The mesh's x axis therefore
        // runs along the wall, and its z axis is the thickness.
        var rotation = Quaternion.LookRotation(Vector3.Cross(delta.normalized, Vector3.up), Vector3.up);
        var sections = Mathf.Max(1, Mathf.RoundToInt(length / 3.5f));
        for (var section = 0; section < sections; section++)
        {
            // Each section is centred at a fraction of the segment and raised by half its height
            // minus 1.1, which buries 1.1 m of it. At Plains height 6.4 the centre is at 2.1 m.
            var center = Vector3.Lerp(start, end, (section + 0.5f) / sections) + Vector3.up * (height * 0.5f - 1.1f);
            // The extra 0.13 m of width overlaps neighbouring sections, so the wall shows no gaps.
            var wall = art.MeshObject("palisade", parent, center, rotation, new Vector3(length / sections + 0.13f, height, 1.65f));
            AddBox(wall.transform, new Vector3(0f, -0.085f, 0f), new Vector3(0.99f, 0.83f, 0.84f));
        }
    }

    /// <summary>
    /// Size and centre are in the parent's scaled local space, so the box is a fraction of the mesh
    /// it is attached to. The parent is moved to the Default layer.
    /// </summary>
    private static void AddBox(Transform parent, Vector3 center, Vector3 size)
    {
        var box = parent.gameObject.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        parent.gameObject.layer = LayerMask.NameToLayer("Default");
    }

    /// <summary>
    /// The copy is placed in the parent's local space, turned by angle degrees about the vertical
    /// axis, and made active whatever the prefab's own active state is.
    /// </summary>
    internal static GameObject Place(GameObject prefab, Transform parent, Vector3 position, float angle = 0)
    {
        var instance = UnityEngine.Object.Instantiate(prefab, parent, false);
        // Keeps the prefab's name instead of Unity's "(Clone)" suffix.
        instance.name = prefab.name;
        instance.transform.SetLocalPositionAndRotation(position, Quaternion.Euler(0f, angle, 0f));
        instance.SetActive(true);
        return instance;
    }

    internal static GameObject Require(PrefabManager prefabs, string id)
    {
        var prefab = prefabs.GetPrefab(id);
        // Throws instead of returning null, so callers can use the result directly.
        if (prefab == null || !prefab) throw new InvalidOperationException("Missing Valheim prefab " + id + ".");
        return prefab;
    }
}

// Marks camp furnishings that only players, tamed creatures and unknown sources can damage.
internal sealed class CampFurniture : MonoBehaviour { }

/// <summary>
/// Patches WearNTear.RPC_Damage so damage to marked camp pieces can be filtered.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
internal static class CampFurnitureDamage
{
    /// <summary>
    /// Returning true runs the original damage code. Unmarked pieces always take damage, and a
    /// marked piece takes it only when there is no attacker, or the attacker is a player or a tamed
    /// creature.
    /// </summary>
    private static bool Prefix(WearNTear __instance, HitData hit)
    {
        if (!__instance.TryGetComponent<CampFurniture>(out _)) return true;
        var attacker = hit.GetAttacker();
        return !attacker || attacker.IsPlayer() || attacker.IsTamed();
    }
}
