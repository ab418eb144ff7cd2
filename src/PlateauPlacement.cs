/*
 * Adds a sea-based rock massif with a walled summit fort and treasure caches to world generation,
 * and tops up camp counts on worlds generated earlier. PlateauLocation.Register builds the prefab
 * in a set order: the cliff mesh, then the terrain from PlateauTerrain, then the summit fort. Only
 * after that does it hand the finished root to the zone manager. CampPlacement runs after
 * ZoneSystem.SetupLocations on the server, waits until locations exist and the server is
 * connected, then generates each of the three camps that has fewer instances than its target. A
 * world global key records that the top-up ran.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.SilverTrolls
{
    /// <summary>
    /// Tops up the fixed camp count on maps that already hold some.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SetupLocations))]
    internal static class CampPlacement
    {
        /// <summary>
        /// Set on the world once the top-up loop finishes; while it is present the coroutine exits
        /// before counting anything.
        /// </summary>
        private const string PlacedKey = "dlc_silver_troll_locations_v4";

        /// <summary>
        /// All three must be found among the zone system's locations, or the top-up ends without
        /// setting the key.
        /// </summary>
        private static readonly string[] CampIds =
        {
            Strongholds.Plains,
            Strongholds.Mistlands,
            PlateauLocation.Id
        };

        /// <summary>
        /// Found by name through reflection; if the lookup yields null the coroutine gives up for
        /// this session without setting the key.
        /// </summary>
        private static readonly MethodInfo GenerateLocation = AccessTools.Method(
            typeof(ZoneSystem),
            "GenerateLocationsTimeSliced",
            new[] { typeof(ZoneSystem.ZoneLocation), typeof(Stopwatch), typeof(ZPackage) });

        /// <summary>
        /// The field's own name doubles as the name of the ZoneSystem method wrapped into this
        /// delegate.
        /// </summary>
        private static readonly Action<ZoneSystem, long> SendLocationIcons = AccessTools.MethodDelegate<Action<ZoneSystem, long>>(
            AccessTools.Method(typeof(ZoneSystem), nameof(SendLocationIcons)));

        /// <summary>
        /// Runs after other postfixes on SetupLocations. Only the server starts the top-up; without
        /// a ZNet instance nothing happens.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ZoneSystem __instance)
        {
            if (ZNet.instance && ZNet.instance.IsServer())
                __instance.StartCoroutine(PlaceInExistingWorld(__instance));
        }

        private static IEnumerator PlaceInExistingWorld(ZoneSystem zones)
        {
            // Skips the frame in which SetupLocations ran, then polls once per frame until
            // locations are generated and the connection status reports Connected.
            yield return null;
            while (!zones.LocationsGenerated || ZNet.GetConnectionStatus() != ZNet.ConnectionStatus.Connected)
                yield return null;

            if (zones.GetGlobalKey(PlacedKey))
                yield break;

            // If a camp is listed twice or is absent, the length differs from three, and the
            // coroutine ends with the key unset, so it is tried again on the next start.
            var camps = zones.m_locations
                .Where(location => CampIds.Contains(location.m_prefabName))
                .ToArray();
            if (camps.Length != CampIds.Length || GenerateLocation == null)
                yield break;

            foreach (var camp in camps)
            {
                // Counts placed instances by prefab name across every zone, so instances anywhere
                // in the world count toward the target.
                var existing = zones.m_locationInstances.Values
                    .Count(entry => entry.m_location.m_prefabName == camp.m_prefabName);
                // Target is TowerLimit (10) for the plateau and one for each stronghold; e.g. a
                // world with 7 plateaus and both strongholds runs generation only for the plateau.
                var needed = camp.m_prefabName == PlateauLocation.Id ? PlateauLocation.TowerLimit : 1;
                if (existing < needed)
                {
                    // Runs the generator for this camp with a fresh stopwatch and an empty
                    // package. The result is yielded, so if it is an enumerator Unity finishes it
                    // before this loop resumes.
                    yield return GenerateLocation.Invoke(
                        zones,
                        new object[] { camp, Stopwatch.StartNew(), new ZPackage() });
                    // Only plateau placements push location icons afterwards, passing a peer id of
                    // 0.
                    if (camp.m_prefabName == PlateauLocation.Id)
                        SendLocationIcons(zones, 0L);
                }
            }

            // Set after the loop without recounting, so later sessions skip the top-up even if
            // generation placed fewer than the target.
            zones.SetGlobalKey(PlacedKey);
        }
    }

    /// <summary>
    /// Giants' Plateau: a sheer rock massif with a fortified treasure summit.
    /// </summary>
    internal static class PlateauLocation
    {
        internal const string Id = "DLC_SilverTrollGiantsPlateau";
        internal const string MapName = "Troll Tower";
        internal const string SummitCache = "DLC_SilverTrollSummitCache";
        /// <summary>
        /// Height of the flat cliff top; the cap mesh, the slab collider under it and the summit
        /// fort all sit on this plane.
        /// </summary>
        internal const float SummitHeight = 131.8f;
        /// <summary>
        /// Used three ways: the world quantity of plateaus, the top-up target in CampPlacement, and
        /// the number of draws for each summit cache.
        /// </summary>
        internal const int TowerLimit = 10;
        /// <summary>
        /// Minimum distance between two plateaus, passed to world generation.
        /// </summary>
        internal const float Clearance = 250f;

        /// <summary>
        /// Builds the whole location under one container and registers it. Throws when the stone
        /// material is missing or when registration is refused.
        /// </summary>
        internal static void Register(
            Jotunn.Managers.PrefabManager prefabs,
            TrollArt art,
            IReadOnlyDictionary<string, GameObject> sentries)
        {
            var zones = Jotunn.Managers.ZoneManager.Instance;
            var root = zones.CreateLocationContainer(Id);
            var location = root.AddComponent<Location>();
            // Ocean biome plus SnapToWater places the root at water level; the cliff's base ring
            // reaches 99 m below it.
            location.m_biome = Heightmap.Biome.Ocean;
            location.m_exteriorRadius = 31f;
            location.m_discoverLabel = MapName;
            location.m_clearArea = false;
            location.m_noBuild = true;

            var rockMaterial = Jotunn.Managers.PrefabManager.Cache
                .GetPrefab<Material>("rock_mistlands");
            var stoneMaterial = Jotunn.Managers.PrefabManager.Cache
                .GetPrefab<Material>("stonewall");
            var soilMaterial = Jotunn.Managers.PrefabManager.Cache
                .GetPrefab<Material>("mudfloor");
            // Stone is the only required material. Rock falls back to stone; soil tries
            // rock_heath, then whatever rock became, so in the worst case every surface uses
            // stone.
            if (!stoneMaterial || !stoneMaterial.mainTexture)
                throw new InvalidOperationException("Missing the vanilla stone material for Giants' Plateau.");
            if (!rockMaterial || !rockMaterial.mainTexture)
                rockMaterial = stoneMaterial;
            if (!soilMaterial || !soilMaterial.mainTexture)
                soilMaterial = Jotunn.Managers.PrefabManager.Cache.GetPrefab<Material>("rock_heath");
            if (!soilMaterial || !soilMaterial.mainTexture)
                soilMaterial = rockMaterial;

            // All three builders must run before AddCustomLocation, which receives the finished
            // root.
            BuildCliff(root.transform, rockMaterial, soilMaterial);
            PlateauTerrain.Build(
                root.transform,
                soilMaterial,
                rockMaterial,
                new PlateauStonework(prefabs),
                sentries);
            BuildSummit(root.transform, prefabs, art, sentries);

            var registered = zones.AddCustomLocation(
                new Jotunn.Entities.CustomLocation(root, false, new Jotunn.Configs.LocationConfig
                {
                    Biome = Heightmap.Biome.Ocean,
                    BiomeArea = Heightmap.BiomeArea.Everything,
                    Quantity = TowerLimit,
                    Group = Id,
                    MaxTerrainDelta = float.MaxValue,
                    MinDistanceFromSimilar = Clearance,
                    ExteriorRadius = location.m_exteriorRadius,
                    ClearArea = false,
                    SnapToWater = true,
                    RandomRotation = true,
                    IconAlways = true
                }));
            if (!registered)
                throw new InvalidOperationException("Could not add Giants' Plateau to world generation.");
        }

        /// <summary>
        /// Builds one mesh from the outline, which serves for both rendering and the mesh collider.
        /// For each outline edge it adds four stacked wall bands in submesh 0 (rock) and one
        /// triangle of a fan cap in submesh 1 (soil).
        /// </summary>
        private static void BuildCliff(Transform parent, Material material, Material soil)
        {
            var outline = PlateauTerrain.CliffOutline();
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var cap = new List<int>();
            // Top ring: each 2D outline point lifted to SummitHeight, with the outline's y used as
            // z.
            var top = new Vector3[outline.Length];
            for (var index = 0; index < outline.Length; ++index)
                top[index] = new Vector3(outline[index].x, SummitHeight, outline[index].y);

            // Ring 0 is the base, 14% wider and at y -99; ring 4 is the exact top edge. Rings 1 to
            // 3 sit near 31, 62 and 93 m, moved up to 5.5 m by a wave in -1..1 and pulled inward
            // by 0 to 11.6%; e.g. wave 0 on ring 2 gives y 62 and scale 0.942.
            Vector3 RingPoint(int index, int ring)
            {
                var point = top[index];
                if (ring == 0)
                    return new Vector3(point.x * 1.14f, -99f, point.z * 1.14f);
                if (ring == 4)
                    return point;
                var wave = 0.64f * Mathf.Sin(index * 0.92f + ring * 2.32f)
                    + 0.36f * Mathf.Cos(index * 2.12f - ring);
                var scale = 1f - 0.058f * (1f + wave);
                return new Vector3(
                    point.x * scale,
                    31f * ring + 5.5f * wave,
                    point.z * scale);
            }

            // Appends a quad with four vertices of its own and triangles a-b-c and a-c-d. V
            // follows height and U the length of the bottom edge, both divided by 14, so texture
            // tiling keeps a fixed world size.
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                var offset = vertices.Count;
                var u = Vector3.Distance(a, d) / 14f;
                vertices.AddRange(new[] { a, b, c, d });
                uvs.AddRange(new[]
                {
                    new Vector2(0f, a.y / 14f),
                    new Vector2(0f, b.y / 14f),
                    new Vector2(u, c.y / 14f),
                    new Vector2(u, d.y / 14f)
                });
                triangles.AddRange(new[] { offset, offset + 1, offset + 2, offset, offset + 2, offset + 3 });
            }

            for (var index = 0; index < outline.Length; ++index)
            {
                var next = (index + 1) % outline.Length;
                var a = top[index];
                var b = top[next];
                var lowerA = RingPoint(index, 0);
                var lowerB = RingPoint(next, 0);
                // Climbs from base to top, reusing each band's upper edge as the next band's lower
                // edge, so bands meet without gaps.
                for (var ring = 1; ring <= 4; ++ring)
                {
                    var upperA = RingPoint(index, ring);
                    var upperB = RingPoint(next, ring);
                    Face(lowerA, upperA, upperB, lowerB);
                    lowerA = upperA;
                    lowerB = upperB;
                }
                // Cap triangle from the centre of the top plane to this edge, with planar UVs over
                // 9.6 m; the fan covers the top only when each edge faces the origin.
                var offset = vertices.Count;
                var center = new Vector3(0f, SummitHeight, 0f);
                vertices.AddRange(new[] { center, b, a });
                uvs.AddRange(new[] { Vector2.zero, new Vector2(b.x, b.z) / 9.6f, new Vector2(a.x, a.z) / 9.6f });
                cap.AddRange(new[] { offset, offset + 1, offset + 2 });
            }

            var mesh = new Mesh { name = "Giants Plateau rock formation" };
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(triangles, 0);
            mesh.SetTriangles(cap, 1);
            // No vertices are shared between quads or cap triangles, so the recalculated normals
            // shade each face flat.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var visual = new GameObject("Sheer cliff");
            visual.transform.SetParent(parent, false);
            visual.AddComponent<MeshFilter>().sharedMesh = mesh;
            // Material order matches submesh order: rock walls first, soil cap second.
            visual.AddComponent<MeshRenderer>().sharedMaterials = new[] { material, soil };
            visual.AddComponent<MeshCollider>().sharedMesh = mesh;
            // Extra slab over a 54 m square spanning heights 129.76 to 131.76, its top 0.04 m
            // under the cap, giving a second solid layer beneath the summit.
            var protectiveBody = visual.AddComponent<BoxCollider>();
            protectiveBody.center = Vector3.up * 130.76f;
            protectiveBody.size = new Vector3(54f, 2f, 54f);
        }

        private static void BuildSummit(
            Transform parent,
            Jotunn.Managers.PrefabManager prefabs,
            TrollArt art,
            IReadOnlyDictionary<string, GameObject> sentries)
        {
            // The fort root sits on the cliff top, so the wall, arch and cache positions below are
            // measured from the plateau surface.
            var summit = new GameObject("Summit fort").transform;
            summit.SetParent(parent, false);
            summit.localPosition = Vector3.up * SummitHeight;
            var wallPoints = new[]
            {
                new Vector3(-7f, 0f, 24f),
                new Vector3(18f, 0f, 24f),
                new Vector3(24f, 0f, 18f),
                new Vector3(24f, 0f, -25f),
                new Vector3(-21f, 0f, -25f),
                new Vector3(-26f, 0f, -19f),
                new Vector3(-26f, 0f, 17f),
                new Vector3(-19f, 0f, 24f),
                new Vector3(-16f, 0f, 24f)
            };
            // Nine points give eight wall segments as an open chain; the 9 m stretch from x -16 to
            // x -7 on the z 24 side stays open for the gate.
            for (var index = 1; index < wallPoints.Length; ++index)
                Strongholds.AddWall(summit, art, wallPoints[index - 1], wallPoints[index], 7.2f);
            // Centred at x -11.5, midway across the 9 m gap, and 11 m wide, so it overlaps both
            // wall ends.
            var arch = art.MeshObject(
                "arch",
                summit,
                new Vector3(-11.5f, 3.4f, 24f),
                Quaternion.Euler(0f, 180f, 0f),
                new Vector3(11f, 8.7f, 3.5f));
            // Two pillar boxes and a lintel in the arch's local units. The pillars' inner faces
            // are at ±0.34, and the lintel spans heights 0.34 to 0.5, leaving the middle open.
            foreach (var side in new[] { -0.415f, 0.415f })
            {
                var body = arch.AddComponent<BoxCollider>();
                body.center = new Vector3(side, -0.075f, 0f);
                body.size = new Vector3(0.15f, 0.85f, 0.82f);
            }
            var lintel = arch.AddComponent<BoxCollider>();
            lintel.center = new Vector3(0f, 0.42f, 0f);
            lintel.size = new Vector3(0.91f, 0.16f, 0.85f);

            // Equal weight for every entry; m_dontScale keeps the stack range as written.
            DropTable.DropData Treasure(string id, int min, int max) => new DropTable.DropData
            {
                m_item = Strongholds.Require(prefabs, id),
                m_stackMin = min,
                m_stackMax = max,
                m_weight = 1f,
                m_dontScale = true
            };

            // Clones the stone plains treasure chest under its own name; it is registered with
            // AddPrefab before the four copies are placed.
            var cachePrefab = prefabs.CreateClonedPrefab(
                SummitCache,
                Strongholds.Require(prefabs, "TreasureChest_plains_stone"));
            var chest = cachePrefab.GetComponent<Container>();
            chest.m_name = "Giants' Summit Treasure";
            chest.m_width = 8;
            chest.m_height = 4;
            // The chest is kept when emptied, and opening it skips the ward check.
            chest.m_autoDestroyEmpty = false;
            chest.m_checkGuardStone = false;
            // Ten draws over ten entries with m_oneOfEach set, so no treasure repeats and each
            // chest gets the whole list; changing TowerLimit changes this count too.
            chest.m_defaultItems = new DropTable
            {
                m_dropMin = TowerLimit,
                m_dropMax = TowerLimit,
                m_dropChance = 1f,
                m_oneOfEach = true,
                m_drops = new List<DropTable.DropData>
                {
                    Treasure("Coins", 475, 650),
                    Treasure("Ruby", 12, 19),
                    Treasure("AmberPearl", 13, 22),
                    Treasure("Silver", 11, 17),
                    Treasure("BlackMetalScrap", 11, 18),
                    Treasure("Softtissue", 8, 15),
                    Treasure("Carapace", 7, 12),
                    Treasure("Sap", 5, 9),
                    Treasure("Eitr", 3, 6),
                    Treasure("YggdrasilWood", 10, 17)
                }
            };
            Strongholds.ShelterFromCreatures(cachePrefab);
            prefabs.AddPrefab(cachePrefab);
            var drystone = Strongholds.Require(prefabs, "stone_wall_4x2");
            // Four caches in a row at z -17.1, at x -7.05, -2.35, 2.35 and 7.05, each with a
            // drystone wall 3.3 m behind it.
            for (var index = 0; index < 4; ++index)
            {
                var x = (index - 1.5f) * 4.7f;
                Strongholds.Place(cachePrefab, summit, new Vector3(x, 0.12f, -17.1f), 0f);
                Strongholds.PlaceVisual(
                    drystone,
                    "Summit treasure backdrop",
                    summit,
                    new Vector3(x, 0.05f, -20.4f),
                    Quaternion.identity,
                    1.15f,
                    true);
            }
            PlateauTerrain.PopulateWatch(
                parent,
                sentries,
                new Vector3(0f, SummitHeight, 1f),
                Vector3.forward,
                6,
                0,
                true);
        }
    }
}
