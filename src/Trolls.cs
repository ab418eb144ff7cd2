/*
 * Builds the silver troll creatures and a spiral cliff ascent they guard, using Harmony and
 * Jotunn. The plugin's Awake applies a fixed list of patch classes and then waits for Jotunn's
 * vanilla-prefab event. Register clones the vanilla Troll and its attack items into four variants
 * with their own attacks, health and skin, and passes the finished dictionary to
 * Strongholds.Register. PlateauTerrain turns a spiral path into a two-material collider mesh with
 * ten guarded landings; the path is measured in turns of 45 degrees around an octagonal cliff. The
 * other patches limit the plateau location to open ocean and keep plateaus apart. They also
 * rescale troll health when the stored maximum matches a listed figure, and let the hurler choose
 * slam or boulder by distance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Solrenia.SilverTrolls
{
    internal static class PlateauTerrain
    {
        /// <summary>
        /// Last turn of the path. Ledge returns 0 for a centre at or beyond it, so the summit gets
        /// no landing bulge.
        /// </summary>
        internal const int SummitTurn = 20;
        /// <summary>
        /// Height reached at turn 0, where the entry ramp ends. It is also the base of the climb
        /// formula in RoutePoint.
        /// </summary>
        private const float EntryHeight = 2.8f;

        // Turn at which the climb starts.
        private const float Entry = -0.65f;

        // Vertices in each row of the ascent mesh.
        private const int Rows = 640;
        /// <summary>
        /// Eight vertices in each mesh row. Radius and CliffOutline also use it as the octagon's
        /// side count, so one turn spans 360/8 = 45 degrees.
        /// </summary>
        private const int Columns = 8;

        internal static Vector2[] CliffOutline()
        {
            // 96 samples over eight turns, which is one full revolution, at 3.75 degrees apart.
            Vector2[] outline = new Vector2[96];
            for (int i = 0; i < outline.Length; i++)
            {
                // Example: i = 12 gives turn 12*8/96 = 1, which is 45 degrees further round than i
                // = 0.
                float turn = i * Columns / (float)outline.Length;
                Vector3 point = Radial(turn) * Radius(turn);
                outline[i] = new Vector2(point.x, point.z);
            }
            return outline;
        }

        /// <summary>
        /// Unit horizontal direction for a turn. Turn 0 points at 22.5 degrees and each turn adds
        /// 45, so integer turns face octagon corners, where Radius has edge = -0.5.
        /// </summary>
        private static Vector3 Radial(float turn)
        {
            float angle = (22.5f + 45f * turn) * Mathf.Deg2Rad;
            return new Vector3(Mathf.Sin(angle), 0f, -Mathf.Cos(angle));
        }

        private static float Radius(float turn)
        {
            // Blend the octagon with a circle, then add small wavelengths so
            // the edge does not read as an octagon.
            float edge = Mathf.Repeat(turn, 1f) - 0.5f;
            // edge runs from -0.5 to 0.5 across one side, so edgeAngle spans ±22.5 degrees from
            // that side's middle.
            float edgeAngle = edge * 360f / Columns * Mathf.Deg2Rad;
            // Distance along this angle to a side with apothem 44.5: 44.5 at mid-side, and
            // 44.5/cos 22.5° ≈ 48.17 at a corner.
            var inscribed = 44.5f / Mathf.Cos(edgeAngle);
            // A 40/60 blend with a circle of radius 46.6 gives ≈45.34 mid-side and ≈47.54 at a
            // corner, before the ±0.62 and ±0.48 ripples.
            return Mathf.Lerp(46.6f, inscribed, .6f) +
                   .62f * Mathf.Sin(turn * Mathf.PI * .75f) +
                   .48f * Mathf.Cos(turn * Mathf.PI * 3f / 2f);
        }

        /// <summary>
        /// Landing weight: 1 at each even turn from 0 to 18, easing to 0 at 0.42 turns away, and 0
        /// before turn 0. Example: turn 2.21 has centre 2 and ratio 0.5, giving 0.5.
        /// </summary>
        private static float Ledge(float turn)
        {
            // Nearest even turn. At odd turns the rounding tie can go either way, but the distance
            // is then 1, so the weight is 0 in both cases.
            float center = Mathf.Round(turn * .5f) * 2f;
            if (center >= SummitTurn || turn < 0f) return 0f;
            return Mathf.SmoothStep(
                1f,
                0f,
                Mathf.Clamp01(Mathf.Abs(turn - center) / .42f));
        }

        // Ten landings, one every two turns, lead up to the summit at
        // twenty turns.
        internal static Vector3 RoutePoint(float turn)
        {
            // The path centreline runs 5.2 units outside the cliff edge.
            float radial = Radius(turn) + 5.2f;
            float elevation;
            if (turn < 0f)
            {
                // On the entry ramp t goes from 0 at Entry to 1 at turn 0. The path starts 21
                // units further out at height 0.36 and eases onto the cliff at EntryHeight.
                float t = Mathf.InverseLerp(Entry, 0f, turn);
                radial += Mathf.SmoothStep(21f, 0f, t);
                elevation = Mathf.SmoothStep(.36f, EntryHeight, t);
            }
            else
            {
                float climbPerTurn = 6.45f;
                // At whole turns the sine term is zero, so the height is 2.8 + 6.45n (turn 10
                // gives 67.3). The rise per turn, 6.45(1 − 0.86cos πt), is ≈0.90 at even turns, so
                // landings are nearly flat, and ≈12.0 at odd turns.
                elevation = EntryHeight +
                    climbPerTurn * (turn - .86f * Mathf.Sin(Mathf.PI * turn) / Mathf.PI);
                // Past turn 19.78 the height is held at 131.83. The path moves up to 12.5 units
                // inward by turn 20, pulling the last stretch onto the summit.
                if (turn > 19.78f)
                {
                    radial -= Mathf.SmoothStep(
                        0f, 12.5f, Mathf.InverseLerp(19.78f, SummitTurn, turn));
                    elevation = 131.83f;
                }
            }
            // Position relative to the cliff centre, in the parent's local space.
            return Radial(turn) * radial + Vector3.up * elevation;
        }

        /// <summary>
        /// One entry per landing at turns 0, 2, …, 18, for 18 guards in all.
        /// </summary>
        private static readonly int[] GuardsPerLedge = { 1, 1, 2, 2, 2, 2, 2, 2, 2, 2 };

        /// <summary>
        /// Sweeps a ribbon mesh along RoutePoint from Entry to SummitTurn, then adds landing
        /// markers, guards and outcrops. Both decoration and sentries are used directly. sentries
        /// needs keys for Brawler, Breacher and Hurler, because its indexer throws for a missing
        /// key.
        /// </summary>
        internal static void Build(
            Transform parent,
            Material soil,
            Material rock,
            PlateauStonework decoration,
            IReadOnlyDictionary<string, GameObject> sentries)
        {
            var ascentObject = new GameObject("Earthen ascent");
            var ascent = ascentObject.transform;
            ascent.SetParent(parent, false);

            // 641 rows × 8 = 5128 vertices. Column c of row r is stored at index r*8 + c.
            var vertices = new Vector3[(Rows + 1) * Columns];
            var uvs = new Vector2[vertices.Length];
            var soilFaces = new List<int>();
            var rockFaces = new List<int>();

            for (int row = 0; row <= Rows; row++)
            {
                // 640 equal steps of 20.65/640 ≈ 0.032 turn.
                float turn = Mathf.Lerp(Entry, SummitTurn, row / (float)Rows);
                Vector3 location = RoutePoint(turn);
                Vector3 outward = Radial(turn);
                // Places a vertex for this row: distance is measured along outward (negative means
                // toward the cliff centre) and elevation straight up.
                void Vertex(int index, float distance, float elevation)
                {
                    Vector3 point = location + outward * distance + Vector3.up * elevation;
                    vertices[index] = point;
                    // Height is mixed into both UV axes so steep faces still vary in texture.
                    // Dividing by 9.6 repeats the texture about every 9.6 units.
                    uvs[index] = new Vector2(point.x + point.y * .37f, point.z + point.y * .57f) / 9.6f;
                }

                float deckBlend = Ledge(turn);
                float waveFront = .54f * Mathf.Sin(turn * 16.3f) +
                                  .38f * Mathf.Cos(turn * 9.7f);
                // Outer edge of the walking deck: about 5.65 normally and about 12.05 at a landing
                // centre, plus the wave.
                float deckEdge = 5.65f + deckBlend * 6.4f + waveFront;
                // Inner lower edge: -5.3 on the climb. On the entry ramp it starts at -6.9 at
                // Entry and eases to -5.3.
                float lowerEdge = turn < 0f
                    ? -5.3f - 1.6f * (1f - Mathf.InverseLerp(Entry, 0f, turn))
                    : -5.3f;
                // Depth of the underside: 10.1, plus 3.7 at landings, plus or minus 2.3.
                float cliffDrop = 10.1f + 3.7f * deckBlend +
                                  2.3f * Mathf.Cos(turn * 6.9f);
                // Adds up to 8 more depth between turn -0.22 and Entry, reaching the full 8 at
                // Entry.
                if (turn < -.22f)
                    cliffDrop += 8f * Mathf.InverseLerp(-.22f, Entry, turn);
                float edgeSway = .09f * Mathf.Sin(turn * 30f);
                int rowStart = row * Columns;

                // Cross-section order: vertex 0 is tucked 8.6 units inward and raised. Vertices 1
                // to 5 form the walking surface from inner edge to deck edge. Vertices 6 and 7 are
                // the outer lip and the underside that turns back toward the cliff.
                Vertex(rowStart + 0, -8.6f, .70f);
                Vertex(rowStart + 1, lowerEdge, .22f + edgeSway);
                Vertex(rowStart + 2, -2.6f, .05f * Mathf.Sin(turn * 21.7f));
                Vertex(rowStart + 3, 0.05f, 0f);
                Vertex(rowStart + 4, deckEdge * .62f, .07f * Mathf.Sin(turn * 17.8f) - .04f);
                Vertex(rowStart + 5, deckEdge, -.22f + edgeSway);
                Vertex(rowStart + 6, deckEdge + 1.8f + waveFront, -.45f * cliffDrop);
                Vertex(rowStart + 7, -8.8f - .8f * Mathf.Sin(turn * 5.6f), -cliffDrop);

                // Each of the seven strips between neighbouring columns joins this row to the next
                // with two triangles. The final row has no next row, so row != Rows stops it.
                for (int face = 0; row != Rows && face < 7; face++)
                {
                    // Strips 1 to 4, between vertices 1 and 5, are soil (submesh 0). Strips 0, 5
                    // and 6 are rock (submesh 1).
                    int i = rowStart + face;
                    (face is >= 1 and <= 4 ? soilFaces : rockFaces).AddRange(new[]
                    {
                        i, i + Columns, i + 1, i + 1, i + Columns, i + Columns + 1
                    });
                }
            }

            // The two submeshes line up with the material order { soil, rock } set on the
            // renderer.
            var mesh = new Mesh
            {
                name = "Sculpted cliff ascent",
                vertices = vertices,
                uv = uvs,
                subMeshCount = 2
            };
            mesh.SetTriangles(soilFaces, 0);
            mesh.SetTriangles(rockFaces, 1);
            // Normals and bounds are derived from the triangles, so they are computed after both
            // submeshes are set.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            // The same mesh drives rendering and collision, so the surface walked on matches the
            // one drawn.
            ascentObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            ascentObject.AddComponent<MeshRenderer>().sharedMaterials = new[] { soil, rock };
            ascentObject.AddComponent<MeshCollider>().sharedMesh = mesh;

            // Landings sit at even turns, where Ledge widens the deck. Each landing point is 4.7
            // units outward from the centreline, on the widened part, and its marker faces
            // outward.
            for (int ledgeIndex = 0; ledgeIndex < GuardsPerLedge.Length; ledgeIndex++)
            {
                float turn = ledgeIndex * 2f;
                Vector3 outward = Radial(turn);
                Vector3 landing = RoutePoint(turn) + outward * 4.7f;
                var landingTransform = new GameObject("Troll ledge " + (ledgeIndex + 1).ToString("00")).transform;
                landingTransform.SetParent(ascent, false);
                landingTransform.SetLocalPositionAndRotation(
                    landing, Quaternion.LookRotation(outward));
                decoration.LedgeOutcrop(ascent, landing, outward, ledgeIndex);
                // Passing ledgeIndex as firstRole rotates the roster. Ledge 0 gets a Brawler,
                // ledge 1 a Breacher, and ledge 2 a Hurler and a Brawler.
                PopulateWatch(parent, sentries, landing, outward, GuardsPerLedge[ledgeIndex], ledgeIndex);
            }

            for (int slope = 0; slope < 12; slope++)
            {
                // Twelve outcrops about 1.56 turns apart, starting at 0.75 with a ±0.16 jitter.
                // Slope 1 lands at ≈2.31 + 0.16·sin 3.1 ≈ 2.32.
                float turn = .75f + slope * 1.56f + .16f * Mathf.Sin(slope * 3.1f);
                Vector3 outward = Radial(turn);
                decoration.SlopeOutcrop(ascent, RoutePoint(turn), outward, slope);
            }
        }

        /// <summary>
        /// Places count guards around a landing in up to two ranks of three. summit makes the last
        /// slot the boss. Build always calls it with summit false.
        /// </summary>
        internal static void PopulateWatch(
            Transform parent,
            IReadOnlyDictionary<string, GameObject> sentries,
            Vector3 landing,
            Vector3 outward,
            int count,
            int firstRole,
            bool summit = false)
        {
            string[] roster =
            {
                SilverTrollsPlugin.Brawler,
                SilverTrollsPlugin.Breacher,
                SilverTrollsPlugin.Hurler
            };
            // Horizontal direction across the landing, at right angles to outward.
            var across = Vector3.Cross(Vector3.up, outward);
            for (int slot = 0; slot < count; slot++)
            {
                // Guards in a rank are spaced 4.25 apart and centred. Two guards sit at ±2.125 and
                // three at -4.25, 0 and 4.25. With five guards, slots 3 and 4 reuse -4.25 and 0.
                float side = (slot % 3 - (Mathf.Min(count, 3) - 1) * .5f) * 4.25f;
                // With more than three guards, the first three stand 4.8 units toward the cliff
                // and the rest 4.8 outward. With three or fewer there is one rank on the landing
                // line. Every guard is raised 0.36.
                float behind = count > 3 ? slot < 3 ? -4.8f : 4.8f : 0f;
                var offset = across * side + Vector3.up * .36f + outward * behind;
                // The roster index wraps modulo three. With summit set, the boss replaces the
                // roster pick for the final slot only.
                string role = summit && slot == count - 1
                    ? SilverTrollsPlugin.Boss
                    : roster[(slot + firstRole) % roster.Length];
                Strongholds.Place(sentries[role], parent, landing + offset, 0f);
            }
        }
    }

    /// <summary>
    /// Rewrites the time-sliced location generator so plateau candidates are judged by open water
    /// rather than terrain delta.
    /// </summary>
    [HarmonyPatch]
    internal static class PlateauWaterPlacement
    {
        /// <summary>
        /// GenerateLocationsTimeSliced is an iterator, so its body runs in its enumerator's
        /// MoveNext, which EnumeratorMoveNext resolves. The parameter types select the overload.
        /// </summary>
        private static MethodBase TargetMethod()
            => AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(ZoneSystem), "GenerateLocationsTimeSliced",
                new[] { typeof(ZoneSystem.ZoneLocation), typeof(System.Diagnostics.Stopwatch), typeof(ZPackage) }));

        /// <summary>
        /// Every GetTerrainDelta call is replaced: its arguments stay on the stack, the
        /// enumerator's location field is pushed, and CheckTerrain is called. CheckTerrain's
        /// parameters are the world instance, the same arguments, then the location. The original
        /// call is never emitted.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
        {
            // The enumerator's field named location supplies the ZoneLocation that CheckTerrain
            // takes last.
            var location = AccessTools.Field(original.DeclaringType, "location");
            var terrainDelta = AccessTools.Method(typeof(WorldGenerator), nameof(WorldGenerator.GetTerrainDelta));
            var check = AccessTools.Method(typeof(PlateauWaterPlacement), nameof(CheckTerrain));
            foreach (var instruction in instructions)
            {
                if (!instruction.Calls(terrainDelta)) { yield return instruction; continue; }
                // Inside MoveNext, Ldarg_0 is the enumerator. Labels and exception-block markers
                // move onto it so branches that targeted the call reach the new sequence.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction).MoveBlocksFrom(instruction);
                yield return new CodeInstruction(OpCodes.Ldfld, location);
                yield return new CodeInstruction(OpCodes.Call, check);
            }
        }

        /// <summary>
        /// Takes the place of world.GetTerrainDelta for every location type. Only the plateau
        /// location is treated differently.
        /// </summary>
        private static void CheckTerrain(WorldGenerator world, Vector3 point, float radius,
            out float delta, out Vector3 slope, ZoneSystem.ZoneLocation location)
        {
            if (location.m_prefabName == PlateauLocation.Id)
            {
                // Zero is the smallest possible delta, and positive infinity exceeds any finite
                // limit it is compared with. A plateau is accepted only within 10436 XZ units of
                // the world origin and over open water.
                delta = Utils.LengthXZ(point) <= 10436f && HasOpenWater(world, point) ? 0f : float.PositiveInfinity;
                slope = Vector3.zero;
                return;
            }
            // Every other location gets the unchanged terrain result.
            world.GetTerrainDelta(point, radius, out delta, out slope);
        }

        /// <summary>
        /// True only if the whole 250-unit disc around center is ocean. Three passes of rising cost
        /// run in turn, and the first non-ocean sample returns false.
        /// </summary>
        private static bool HasOpenWater(WorldGenerator world, Vector3 center)
        {
            const float radius = 250f;
            // Cell indices covering the disc's bounding square. Each cell's world bounds are
            // MapSpaceToWorldSpace(i) and (i + 1).
            int minimumZoneX = AltBiomeWorldData.WorldSpaceToMapSpace(center.x - radius);
            int maximumZoneX = AltBiomeWorldData.WorldSpaceToMapSpace(center.x + radius);
            int minimumZoneZ = AltBiomeWorldData.WorldSpaceToMapSpace(center.z - radius);
            int maximumZoneZ = AltBiomeWorldData.WorldSpaceToMapSpace(center.z + radius);
            for (int zoneX = minimumZoneX; zoneX <= maximumZoneX; zoneX++)
            {
                // Clamping the centre into the cell's bounds gives the cell point nearest the
                // centre. Example: centre x 100 with a cell spanning 0 to 64 gives 64. Cells whose
                // nearest point lies outside the disc are skipped.
                float sampleX = Mathf.Clamp(center.x, AltBiomeWorldData.MapSpaceToWorldSpace(zoneX),
                    AltBiomeWorldData.MapSpaceToWorldSpace(zoneX + 1));
                for (int zoneZ = minimumZoneZ; zoneZ <= maximumZoneZ; zoneZ++)
                {
                    float sampleZ = Mathf.Clamp(center.z, AltBiomeWorldData.MapSpaceToWorldSpace(zoneZ),
                        AltBiomeWorldData.MapSpaceToWorldSpace(zoneZ + 1));
                    var offset = new Vector2(sampleX - center.x, sampleZ - center.z);
                    if (offset.sqrMagnitude < radius * radius && world.GetBiomeSector(zoneX, zoneZ, false).Biome != Heightmap.Biome.Ocean)
                        return false;
                }
            }
            // A lattice 3 units apart: floor(250/3)*3 = 249, so x runs from -249 to 249.
            int latticeLimit = Mathf.FloorToInt(radius / 3f) * 3;
            for (int x = -latticeLimit; x <= latticeLimit; x += 3)
            {
                // Each column covers the circle's chord. The lower bound is rounded inward to a
                // multiple of 3; at x = 0, z runs from -249 to 249, which is 167 samples.
                float maximumZ = Mathf.Sqrt(radius * radius - x * x);
                for (int z = -Mathf.FloorToInt(maximumZ / 3f) * 3; z <= maximumZ; z += 3)
                    if (world.GetBiome(center.x + x, center.z + z, .02f, false) != Heightmap.Biome.Ocean)
                        return false;
            }
            // Ring of ceil(2π·250/3) = 524 samples about 3 units apart on the edge, which the
            // lattice does not reach.
            int circleSamples = Mathf.CeilToInt(2f * Mathf.PI * radius / 3f);
            for (int sample = 0; sample < circleSamples; sample++)
            {
                float angle = sample * (2f * Mathf.PI / circleSamples);
                if (world.GetBiome(center.x + radius * Mathf.Cos(angle), center.z + radius * Mathf.Sin(angle), .02f, false) != Heightmap.Biome.Ocean)
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// For the plateau group, the range test considers only plateau instances, measured in XZ.
    /// </summary>
    [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.HaveLocationInRange))]
    internal static class PlateauTowerSeparation
    {
        private static bool Prefix(ZoneSystem __instance, string group, Vector3 p, float radius, ref bool __result)
        {
            // Any other group runs the original method.
            if (group != PlateauLocation.Id) return true;
            // Uses a strict less-than radius. Returning false skips the original and leaves
            // __result as the answer.
            __result = __instance.m_locationInstances.Values.Any(entry =>
                entry.m_location.m_prefabName == PlateauLocation.Id && Utils.DistanceXZ(entry.m_position, p) < radius);
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    internal static class SilverTrollHealthUpgrade
    {
        /// <summary>
        /// Runs for every Character on Awake. Only this faction's listed prefabs can be changed.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (__instance.m_group != SilverTrollsPlugin.TrollFactionGroup) return;
            var view = __instance.GetComponent<ZNetView>();
            // Only a valid, owning view writes health.
            if (!view.IsValid() || !view.IsOwner()) return;
            // Per-prefab figures. An unlisted name maps to 0, which the check below skips.
            float expected = Utils.GetPrefabName(__instance.gameObject) switch
            {
                SilverTrollsPlugin.Hurler => 840f,
                SilverTrollsPlugin.Brawler => 950f,
                SilverTrollsPlugin.Breacher => 1080f,
                SilverTrollsPlugin.Boss => 1760f,
                _ => 0f
            };
            float maximum = __instance.GetMaxHealth();
            float health = __instance.GetHealth();
            // Example: a level-2 troll whose GetMaxHealthBase equals its m_health has scale 2.
            float difficultyScale = __instance.GetMaxHealthBase() /
                __instance.m_health * __instance.GetLevel();
            // Acts only on a living, listed troll whose maximum is ≈expected·scale. Once raised,
            // its maximum is m_health·scale; each m_health set in AddTroll differs from its listed
            // figure, so later Awakes no longer match.
            if (health <= 0f || expected <= 0f ||
                !Mathf.Approximately(maximum, expected * difficultyScale)) return;

            // Example: a Hurler at scale 1 with maximum 840 and health 420 becomes 1750 with 875,
            // keeping the same half fraction.
            float upgraded = __instance.m_health * difficultyScale;
            __instance.SetMaxHealth(upgraded);
            __instance.SetHealth(upgraded * (health / maximum));
        }
    }

    /// <summary>
    /// Requires Jotunn, and every peer must run a matching patch-level version.
    /// </summary>
    [BepInPlugin(PluginId, "Silver Trolls", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class SilverTrollsPlugin : BaseUnityPlugin
    {
        public const string PluginId = "com.quabebex.silvertrolls";
        public const string Version = "0.1.0";
        internal const string TrollFactionGroup = "DLC_SilverTrolls";

        internal const string Hurler = "DLC_SilverTrollHurler";
        internal const string Brawler = "DLC_SilverTrollBrawler";
        internal const string Breacher = "DLC_SilverTrollBreacher";
        internal const string Boss = "DLC_SilverTrollBoss";
        internal const string Boulder = "DLC_SilverTrollAttackBoulder";
        internal const string Slam = "DLC_SilverTrollAttackSlam";
        internal const string BrawlerPunch = "DLC_SilverTrollBrawlerPunch";
        internal const string BrawlerSlam = "DLC_SilverTrollBrawlerSlam";
        internal const string BrawlerBoulder = "DLC_SilverTrollBrawlerBoulder";
        internal const string ClubSweep = "DLC_SilverTrollClubSweep";
        internal const string ClubOverhead = "DLC_SilverTrollClubOverhead";
        internal const string Rage = "DLC_SilverTrollRage";

        /// <summary>
        /// The four variant prefabs by id, compared ordinally. AddTroll fills it,
        /// Strongholds.Register receives it, and a failed Register clears it.
        /// </summary>
        private readonly Dictionary<string, GameObject> trolls = new(StringComparer.Ordinal);
        /// <summary>
        /// Created in Register and read, null-forgiven, by CreateDeathEffects and AddTroll, so it
        /// must be set before both run.
        /// </summary>
        private TrollArt? art;
        /// <summary>
        /// One list shared by all four variants. It must be assigned before the first AddTroll.
        /// </summary>
        private EffectList deathEffects = null!;
        private Harmony? harmony;

        /// <summary>
        /// Patches only the listed classes, one at a time. Prefab work waits for Register.
        /// </summary>
        private void Awake()
        {
            harmony = new Harmony(PluginId);
            harmony.CreateClassProcessor(typeof(HurlerAttackSelection)).Patch();
            harmony.CreateClassProcessor(typeof(TrollBossAttackSelection)).Patch();
            harmony.CreateClassProcessor(typeof(TrollBossRageStart)).Patch();
            harmony.CreateClassProcessor(typeof(CampPlacement)).Patch();
            harmony.CreateClassProcessor(typeof(CampFurnitureDamage)).Patch();
            harmony.CreateClassProcessor(typeof(PlateauWaterPlacement)).Patch();
            harmony.CreateClassProcessor(typeof(PlateauTowerSeparation)).Patch();
            harmony.CreateClassProcessor(typeof(PlateauSentrySpawnFloor)).Patch();
            harmony.CreateClassProcessor(typeof(PlateauSentryFooting)).Patch();
            harmony.CreateClassProcessor(typeof(PlateauRampKnockback)).Patch();
            harmony.CreateClassProcessor(typeof(SilverTrollHealthUpgrade)).Patch();
            harmony.CreateClassProcessor(typeof(TrollTowerIcon)).Patch();
            harmony.CreateClassProcessor(typeof(TrollTowerMapLabels)).Patch();
            // Register unsubscribes itself only after a full success.
            PrefabManager.OnVanillaPrefabsAvailable += Register;
        }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            // Unpatching by this plugin's own Harmony id removes only its patches.
            harmony?.UnpatchAll(harmony.Id);
        }

        /// <summary>
        /// Order matters: death effects and attacks come before the trolls that use them, and
        /// Strongholds comes last. The boss reuses the same boulder, slam, sweep and overhead
        /// objects as the other variants.
        /// </summary>
        private void Register()
        {
            var prefabs = PrefabManager.Instance;
            GameObject prefab = prefabs.GetPrefab("Troll");
            // Without a Troll prefab it returns and stays subscribed, so a later raise of the
            // event can try again.
            if (!prefab) return;

            var vanilla = prefab.GetComponent<Humanoid>();
            // Distinct item objects keyed by name. An index below that names a missing item throws
            // inside the try.
            var vanillaItems = vanilla.m_randomSets
                .SelectMany(set => set.m_items)
                .Distinct()
                .ToDictionary(item => item.name, StringComparer.Ordinal);

            // The art folder sits beside the plugin's assembly.
            art = new TrollArt(Path.Combine(Path.GetDirectoryName(Info.Location), "art"));
            try
            {
                deathEffects = CreateDeathEffects(prefabs, vanilla.m_deathEffects);

                // Hurler attacks: the boulder does 120 blunt every 5.25 within 25. The slam does
                // 135 every 5 within 5.65, with minimum range 0.
                GameObject boulder = CloneAttack(prefabs, vanillaItems["troll_throw"],
                    Boulder, 120f, 5.25f, 25f);
                GameObject slam = CloneAttack(prefabs, vanillaItems["troll_groundslam"], Slam, 135f, 5f, 5.65f);
                AddTroll(prefabs, prefab, Hurler, "Silver Boulder Hurler",
                    1750f, boulder, slam);

                // Brawler attacks keep the source interval and range and change only blunt damage.
                GameObject punch = CloneAttack(prefabs, vanillaItems["troll_punch"],
                    BrawlerPunch, 125f);
                GameObject brawlerSlam = CloneAttack(prefabs, vanillaItems["troll_groundslam"],
                    BrawlerSlam, 135f);
                GameObject brawlerBoulder = CloneAttack(prefabs, vanillaItems["troll_throw"],
                    BrawlerBoulder, 120f);
                AddTroll(prefabs, prefab, Brawler, "Silver Troll Brawler",
                    1800f, punch, brawlerSlam, brawlerBoulder);

                // The club model from the vanilla Club prefab's attach/model is mounted into both
                // club attacks and the rage attack.
                var club = new TrollClubArt(Strongholds.Require(prefabs, "Club").transform.Find("attach/model"));
                GameObject swing = CloneAttack(prefabs, vanillaItems["troll_log_swing_h"],
                    ClubSweep, 130f, club: club);
                GameObject overhead = CloneAttack(prefabs, vanillaItems["troll_log_swing_v"],
                    ClubOverhead, 140f, club: club);
                AddTroll(prefabs, prefab, Breacher, "Silver Troll Breacher",
                    1850f, swing, overhead);

                GameObject ragingClub = CloneRageAttack(prefabs, club);

                AddTroll(prefabs, prefab, Boss, "Silver Troll Boss",
                    2500f,
                    boulder, swing, overhead, slam, ragingClub);
                Strongholds.Register(prefabs, trolls, art);
                // After this, later raises of the event no longer register anything.
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
                Logger.LogInfo("Registered three Silver Troll variants and the Troll Tower boss.");
            }
            catch (Exception exception)
            {
                Logger.LogError($"Silver Trolls registration failed: {exception}");
                // What this attempt registered is dropped, so the next event can add it again.
                trolls.Clear();
                foreach (string id in new[] { Boulder, Slam, BrawlerPunch, BrawlerSlam, BrawlerBoulder, ClubSweep, ClubOverhead, Rage })
                    ItemManager.Instance.RemoveItem(id);
                foreach (string id in new[] { Strongholds.Plains, Strongholds.Mistlands, PlateauLocation.Id })
                    ZoneManager.Instance.RemoveCustomLocation(id);
                // Rethrows after cleanup, so the failure reaches whatever raised the event.
                throw;
            }
        }

        /// <summary>
        /// Builds a new list. Each entry whose prefab has a Ragdoll becomes a charcoal-skinned
        /// clone. Other entries, including those with no prefab, are kept as the same objects.
        /// </summary>
        private EffectList CreateDeathEffects(PrefabManager prefabs, EffectList source)
        {
            EffectList.EffectData[] effects = source.m_effectPrefabs.Select(effect =>
            {
                if (!effect.m_prefab || !effect.m_prefab.TryGetComponent(out Ragdoll _)) return effect;
                GameObject silverRagdoll = prefabs.CreateClonedPrefab(
                    "DLC_SilverTrollRagdoll", effect.m_prefab);
                art!.SetCharcoalSkin(silverRagdoll);
                prefabs.AddPrefab(silverRagdoll);
                // Copies every listed setting, so only the prefab differs from the vanilla entry.
                return new EffectList.EffectData
                {
                    m_prefab = silverRagdoll,
                    m_enabled = effect.m_enabled,
                    m_variant = effect.m_variant,
                    m_attach = effect.m_attach,
                    m_follow = effect.m_follow,
                    m_inheritParentRotation = effect.m_inheritParentRotation,
                    m_inheritParentScale = effect.m_inheritParentScale,
                    m_multiplyParentVisualScale = effect.m_multiplyParentVisualScale,
                    m_randomRotation = effect.m_randomRotation,
                    m_scale = effect.m_scale,
                    m_childTransform = effect.m_childTransform
                };
            }).ToArray();

            return new EffectList { m_effectPrefabs = effects };
        }

        /// <summary>
        /// Clones a vanilla attack item, makes sure its settings are its own, adjusts them,
        /// optionally swaps in the club, and registers it. A null interval or range keeps the
        /// source value.
        /// </summary>
        private static GameObject CloneAttack(
            PrefabManager prefabs,
            GameObject source,
            string id,
            float blunt,
            float? interval = null,
            float? range = null,
            TrollClubArt? club = null)
        {
            GameObject attack = prefabs.CreateClonedPrefab(id, source);
            var item = attack.GetComponent<ItemDrop>();
            // Pointing m_dropPrefab at the clone makes the item's name equal id, which
            // HurlerAttackSelection.TryEquip matches on.
            item.m_itemData.m_dropPrefab = attack;

            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            // If the clone shared the source's settings object, the edits below would also change
            // the vanilla troll's attack.
            if (shared == source.GetComponent<ItemDrop>().m_itemData.m_shared)
                throw new InvalidOperationException($"Attack {id} shares its settings with the vanilla troll.");
            if (interval is { } cadence) shared.m_aiAttackInterval = cadence;
            // Setting a range also sets the minimum to 0, so the AI may use the attack anywhere up
            // to that distance.
            if (range is { } distance)
            {
                shared.m_aiAttackRange = distance;
                shared.m_aiAttackRangeMin = 0f;
            }
            // Only blunt damage is overwritten; other damage types keep the source values.
            shared.m_damages.m_blunt = blunt;
            if (club != null)
            {
                var hand = attack.transform.Find("attach");
                // DestroyImmediate removes the log at once rather than at frame end, before the
                // club is mounted on the same hand.
                UnityEngine.Object.DestroyImmediate(hand.Find("log").gameObject);
                club.Mount(hand);
            }

            // A registration failure throws, so Register's catch can roll back.
            if (!ItemManager.Instance.AddItem(new CustomItem(attack, false)))
                throw new InvalidOperationException($"Could not register creature attack {id}.");
            return attack;
        }

        /// <summary>
        /// Builds the boss's rage attack from the vanilla GoblinBrute_RageAttack. It shows the
        /// troll club and swings with swing_logv, with 8.2 reach, 7.6 AI range and a 0.3 interval.
        /// </summary>
        private static GameObject CloneRageAttack(PrefabManager prefabs, TrollClubArt club)
        {
            var berserker = Strongholds.Require(prefabs, "GoblinBrute_RageAttack");
            var ragingClub = prefabs.CreateClonedPrefab(Rage, berserker);
            var ragingHand = ragingClub.transform.Find("attach");
            // Creates an attach child when none exists, so Mount always has a parent.
            if (!ragingHand)
            {
                ragingHand = new GameObject("attach").transform;
                ragingHand.SetParent(ragingClub.transform, false);
            }
            club.Mount(ragingHand);
            ItemDrop.ItemData ragingData = ragingClub.GetComponent<ItemDrop>().m_itemData;
            ragingData.m_dropPrefab = ragingClub;
            if (ragingData.m_shared == berserker.GetComponent<ItemDrop>().m_itemData.m_shared)
                throw new InvalidOperationException("The Troll Tower boss shares its attack settings with the vanilla Fuling Berserker.");
            // The edits below apply to the result of Clone, not to the attack object taken from
            // the source.
            ragingData.m_shared.m_attack = ragingData.m_shared.m_attack.Clone();
            ragingData.m_shared.m_attack.m_attackAnimation = "swing_logv";
            ragingData.m_shared.m_attack.m_attackRange = 8.2f;
            ragingData.m_shared.m_aiAttackRange = 7.6f;
            ragingData.m_shared.m_aiAttackInterval = .3f;
            // Trigger effects are replaced by a ground-slam effect and a club-hit sound.
            ragingData.m_shared.m_triggerEffect = new EffectList
            {
                m_effectPrefabs = new[]
                {
                    new EffectList.EffectData { m_prefab = Strongholds.Require(prefabs, "fx_goblinbrute_groundslam") },
                    new EffectList.EffectData { m_prefab = Strongholds.Require(prefabs, "sfx_goblinbrute_clubhit") }
                }
            };
            if (!ItemManager.Instance.AddItem(new CustomItem(ragingClub, false)))
                throw new InvalidOperationException("Could not register the Troll Tower boss's berserker attack.");
            return ragingClub;
        }

        /// <summary>
        /// Clones the vanilla Troll into one variant. The id must be new in trolls, because
        /// Dictionary.Add throws on a duplicate.
        /// </summary>
        private void AddTroll(
            PrefabManager prefabs,
            GameObject source,
            string id,
            string displayName,
            float health,
            params GameObject[] attacks)
        {
            GameObject troll = prefabs.CreateClonedPrefab(id, source);
            var character = troll.GetComponent<Humanoid>();
            character.m_name = displayName;
            character.m_group = TrollFactionGroup;
            character.m_health = health;
            character.m_deathEffects = deathEffects;
            // The troll carries only the given attacks. Clearing the random sets stops the vanilla
            // weapon sets from being added.
            character.m_defaultItems = attacks;
            character.m_randomSets = Array.Empty<Humanoid.ItemSet>();

            var ai = troll.GetComponent<MonsterAI>();
            ai.m_maxChaseDistance = 55f;
            ai.m_randomMoveRange = 6f;
            ai.m_mistVision = true;

            if (id == Hurler)
            {
                ai.m_viewRange = 34f;
                ai.m_alertRange = 28f;
                // HurlerAttackSelection uses this component to tell the hurler apart from the
                // brawler, which has similar attacks.
                troll.AddComponent<HurlerMarker>();
            }

            if (id == Boss)
            {
                character.m_boss = true;
                ai.m_viewRange = 34f;
                ai.m_alertRange = 28f;
                ai.m_minAttackInterval = 0.3f;
                // The boss's attack state gets a taunt sound as its rage call.
                troll.AddComponent<TrollBossAttackState>().RageCall =
                    Strongholds.Require(prefabs, "sfx_goblinbrute_taunt");
            }

            art!.SetCharcoalSkin(troll);
            art.Armor(troll);

            // The boss is scaled up 1.15 only after skin and armour have been applied.
            if (id == Boss) troll.transform.localScale *= 1.15f;

            prefabs.AddPrefab(troll);
            trolls.Add(id, troll);
        }
    }

    /// <summary>Clone marker for the boulder-or-slam ranged behaviour.</summary>
    internal sealed class HurlerMarker : MonoBehaviour { }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SelectBestAttack))]
    internal static class HurlerAttackSelection
    {
        /// <summary>
        /// Targets at or within this distance get the slam; the slam's AI range is set to 5.65 in
        /// Register.
        /// </summary>
        internal const float CloseRange = 5.25f;

        /// <summary>
        /// The triple-underscore parameters are MonsterAI's private target fields, injected by
        /// Harmony.
        /// </summary>
        private static bool Prefix(
            MonsterAI __instance,
            Humanoid humanoid,
            Character ___m_targetCreature,
            StaticTarget ___m_targetStatic,
            ref ItemDrop.ItemData __result)
        {
            // Other monsters, and a hurler already mid-attack, run the original method, so a swing
            // in progress is not switched.
            if (!__instance.TryGetComponent(out HurlerMarker _) || humanoid.InAttack()) return true;
            if (!TryMeasure(humanoid, ___m_targetCreature, ___m_targetStatic, out float distance)) return true;

            // Example: a creature 7 away with radius 1.5 measures 5.5 and gets the boulder; with
            // radius 2 it measures 5.0 and gets the slam.
            string desired = distance <= CloseRange
                ? SilverTrollsPlugin.Slam
                : SilverTrollsPlugin.Boulder;
            // On success, returning false skips the original and keeps __result. If no matching
            // item exists, the original chooses.
            return !TryEquip(humanoid, desired, ref __result);
        }

        /// <summary>False without a target.</summary>
        internal static bool TryMeasure(Humanoid humanoid, Character? targetCreature, StaticTarget? targetStatic, out float distance)
        {
            // A static target is measured to its closest point and takes precedence over a
            // creature. A creature is measured centre to centre minus its radius.
            Vector3 position = humanoid.transform.position;
            if (targetStatic != null)
                distance = Vector3.Distance(targetStatic.FindClosestPoint(position), position);
            else if (targetCreature != null)
                distance = Vector3.Distance(targetCreature.transform.position, position) - targetCreature.GetRadius();
            else
            {
                distance = 0f;
                return false;
            }
            return true;
        }

        /// <summary>Equips the attack whose m_dropPrefab has the desired name; false when none has.</summary>
        internal static bool TryEquip(Humanoid humanoid, string desired, ref ItemDrop.ItemData result)
        {
            // The current weapon is checked first, so an attack already held is not re-equipped.
            ItemDrop.ItemData current = humanoid.GetCurrentWeapon();
            if (current?.m_dropPrefab && current.m_dropPrefab.name == desired)
            {
                result = current;
                return true;
            }
            foreach (ItemDrop.ItemData item in humanoid.GetInventory().GetAllItems())
            {
                if (!item.m_dropPrefab || item.m_dropPrefab.name != desired) continue;
                humanoid.EquipItem(item, false);
                // The result is read back from the current weapon after equipping the first
                // matching inventory item.
                result = humanoid.GetCurrentWeapon();
                return true;
            }
            return false;
        }
    }
}
