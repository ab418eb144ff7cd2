// Stand-in for the game's own assembly (global namespace, members public as mods compile against
// it): the world and its locations, creatures and their AI, items, pieces and the map. Only the
// members that the mod and the host call, with the plain behaviour that the mod's patches rest on.
// Methods that the mod patches are kept from inlining, so every call reaches the patch.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    // True when go and each of its parents up to root is active.
    public static bool IsEnabledInheirarcy(GameObject go, GameObject root)
    {
        for (var node = go.transform; node != null; node = node.parent)
        {
            if (!node.gameObject.activeSelf) return false;
            if (node.gameObject == root) return true;
        }
        return true;
    }

    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static float DistanceXZ(Vector3 v0, Vector3 v1) => LengthXZ(v1 - v0);
}

public static class Heightmap
{
    [Flags]
    public enum Biome { Meadows = 1, Plains = 16, Ocean = 256, Mistlands = 512 }

    public enum BiomeArea { Median = 2, Everything = 3 }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public enum ConnectionStatus { None, Connected }

    private void Awake() => instance = this;

    // The host runs a server, so it is connected to itself.
    public bool IsServer() => true;
    public static ConnectionStatus GetConnectionStatus() => instance ? ConnectionStatus.Connected : ConnectionStatus.None;
}

public sealed class ZPackage { }

/// <summary>A networked object's saved data.</summary>
public sealed class ZDO
{
    private readonly Dictionary<string, float> floats = new();
    public bool m_owner = true;

    public bool IsOwner() => m_owner;
    public float GetFloat(string name, float defaultValue) => floats.TryGetValue(name, out var value) ? value : defaultValue;
    public void Set(string name, float value) => floats[name] = value;
}

public sealed class ZNetView : MonoBehaviour
{
    /// <summary>Set by the host before loading a saved object: the next view that wakes takes it.</summary>
    public static ZDO m_initZDO;

    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO();
        m_initZDO = null;
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.IsOwner();
}

/// <summary>A plain world map: islands with a centre, radius, biome and height, ocean elsewhere.</summary>
public sealed class WorldGenerator
{
    public const float WorldRadius = 10500f;
    public const float WaterLevel = 0f;
    public const float OceanFloor = -40f;

    public sealed record Island(Vector2 Center, float Radius, Heightmap.Biome Biome, float Height);

    public static WorldGenerator instance;

    private readonly Island[] islands;

    public WorldGenerator(params Island[] islands) => this.islands = islands;

    private Island At(float x, float z) => islands.FirstOrDefault(island =>
        (x - island.Center.x) * (x - island.Center.x) + (z - island.Center.y) * (z - island.Center.y) <= island.Radius * island.Radius);

    /// <summary>
    /// The oceanLevel and waterAlwaysOcean arguments are ignored here, so only the island lookup
    /// decides the biome; the game uses them to decide where ocean begins.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = .02f, bool waterAlwaysOcean = false) =>
        At(wx, wy)?.Biome ?? Heightmap.Biome.Ocean;

    public float GetHeight(float wx, float wy) => At(wx, wy)?.Height ?? OceanFloor;

    /// <summary>The biome at the middle of a map sector.</summary>
    public BiomeSector GetBiomeSector(int gridx, int gridy, bool clamp) => new()
    {
        Biome = GetBiome(AltBiomeWorldData.MapSpaceToWorldSpace(gridx) + AltBiomeWorldData.SectorSize / 2f,
            AltBiomeWorldData.MapSpaceToWorldSpace(gridy) + AltBiomeWorldData.SectorSize / 2f)
    };

    /// <summary>The height range over the centre and two rings of samples, and the way down.</summary>
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        Vector3 highest = center, lowest = center;
        highest.y = lowest.y = GetHeight(center.x, center.z);
        for (var sample = 0; sample < 16; sample++)
        {
            float angle = sample * Mathf.PI / 4f, distance = sample < 8 ? radius : radius / 2f;
            var point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            point.y = GetHeight(point.x, point.z);
            if (point.y > highest.y) highest = point;
            if (point.y < lowest.y) lowest = point;
        }
        delta = highest.y - lowest.y;
        slopeDirection = Vector3.ProjectOnPlane(lowest - highest, Vector3.up).normalized;
    }
}

public struct BiomeSector
{
    public Heightmap.Biome Biome;
}

/// <summary>The world map's grid of biome sectors.</summary>
public static class AltBiomeWorldData
{
    public const float SectorSize = 64f;
    public static int WorldSpaceToMapSpace(float world) => Mathf.FloorToInt((world + WorldGenerator.WorldRadius) / SectorSize);
    public static float MapSpaceToWorldSpace(int map) => map * SectorSize - WorldGenerator.WorldRadius;
}

public sealed class ZoneSystem : MonoBehaviour
{
    public const float ZoneSize = 64f;

    public static ZoneSystem instance;

    public sealed class ZoneLocation
    {
        public string m_prefabName;
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity;
        public string m_group = "";
        public float m_maxTerrainDelta = 2f;
        public float m_minDistanceFromSimilar;
        public float m_exteriorRadius = 10f;
        public float m_minAltitude = -1000f;
        public bool m_snapToWater;
        public bool m_iconAlways;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public List<ZoneLocation> m_locations = new();
    /// <summary>At most one location a zone, keyed by the zone's grid position.</summary>
    public Dictionary<(int x, int z), LocationInstance> m_locationInstances = new();
    private readonly HashSet<string> m_globalKeys = new();
    private readonly Dictionary<Vector3, string> m_locationIcons = new();

    public bool LocationsGenerated { get; set; }

    private void Awake() => instance = this;

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    /// <summary>Takes in the locations that mods added through Jotunn's ZoneManager.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLocations()
    {
        foreach (var custom in Jotunn.Managers.ZoneManager.Instance.Locations)
            if (!m_locations.Contains(custom.ZoneLocation)) m_locations.Add(custom.ZoneLocation);
    }

    /// <summary>
    /// Tries seeded points across the world until the world holds the location's quantity of it
    /// or the attempts run out, yielding a frame whenever a time slice is used up.
    /// </summary>
    public IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, ZPackage iterationsPkg)
    {
        var random = new System.Random(location.m_prefabName.Aggregate(17, (hash, c) => hash * 31 + c));
        var placed = m_locationInstances.Values.Count(entry => entry.m_location.m_prefabName == location.m_prefabName);
        for (var attempt = 0; attempt < 20000 && placed < location.m_quantity; attempt++)
        {
            if (timeSliceStopwatch.ElapsedMilliseconds > 50)
            {
                yield return null;
                timeSliceStopwatch.Restart();
            }
            float angle = random.NextSingle() * 2f * Mathf.PI, distance = Mathf.Sqrt(random.NextSingle()) * WorldGenerator.WorldRadius;
            var point = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
            var zone = (Mathf.FloorToInt(point.x / ZoneSize), Mathf.FloorToInt(point.z / ZoneSize));
            var world = WorldGenerator.instance;
            if (m_locationInstances.ContainsKey(zone) || !InBiome(world, location, point)) continue;
            point.y = world.GetHeight(point.x, point.z);
            if (point.y < location.m_minAltitude ||
                HaveLocationInRange(location.m_prefabName, location.m_group, point, location.m_minDistanceFromSimilar)) continue;
            world.GetTerrainDelta(point, location.m_exteriorRadius, out var delta, out var slope);
            if (delta > location.m_maxTerrainDelta) continue;
            if (location.m_snapToWater) point.y = WorldGenerator.WaterLevel;
            m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = point };
            placed++;
        }
    }

    // In the median area, the biome holds out to the location's exterior radius.
    private static bool InBiome(WorldGenerator world, ZoneLocation location, Vector3 point)
    {
        var biome = world.GetBiome(point.x, point.z);
        if ((biome & location.m_biome) == 0) return false;
        if (location.m_biomeArea == Heightmap.BiomeArea.Everything) return true;
        var r = location.m_exteriorRadius;
        return new[] { (r, 0f), (-r, 0f), (0f, r), (0f, -r) }.All(offset => world.GetBiome(point.x + offset.Item1, point.z + offset.Item2) == biome);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveLocationInRange(string prefabName, string group, Vector3 p, float radius) =>
        m_locationInstances.Values.Any(entry =>
            (entry.m_location.m_prefabName == prefabName || group.Length > 0 && entry.m_location.m_group == group) &&
            Vector3.Distance(entry.m_position, p) < radius);

    /// <summary>Collects the icons of locations that are shown always, for the map.</summary>
    public void SendLocationIcons(long peer)
    {
        // The peer argument is ignored here: the icons are only stored for GetLocationIcons, where
        // the game sends them to that peer over the network.
        m_locationIcons.Clear();
        foreach (var entry in m_locationInstances.Values)
            if (entry.m_location.m_iconAlways) m_locationIcons[entry.m_position] = entry.m_location.m_prefabName;
    }

    public void GetLocationIcons(Dictionary<Vector3, string> icons)
    {
        icons.Clear();
        foreach (var icon in m_locationIcons) icons.Add(icon.Key, icon.Value);
    }

    /// <summary>Puts a placed location into the scene at its position, as when a player comes near.</summary>
    public GameObject SpawnLocation(LocationInstance location) =>
        Instantiate(location.m_location.m_prefab, location.m_position, Quaternion.identity);
}

public sealed class Location : MonoBehaviour
{
    public Heightmap.Biome m_biome;
    public float m_exteriorRadius = 10f;
    public string m_discoverLabel = "";
    public bool m_clearArea = true;
    public bool m_noBuild = true;
}

public sealed class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt }

    public bool m_level, m_smooth, m_square = true, m_paintHeightCheck;
    public float m_levelRadius = 2f, m_smoothRadius = 2f, m_smoothPower = 3f, m_levelOffset, m_paintRadius = 2f;
    public PaintType m_paintType;
    public int m_sortOrder;
}

[Serializable]
public sealed class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin, m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new();
    public int m_dropMin = 1, m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;
}

public sealed class Container : MonoBehaviour
{
    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public bool m_autoDestroyEmpty, m_checkGuardStone = true;
    public DropTable m_defaultItems = new();
}

public sealed class CreatureSpawner : MonoBehaviour
{
    public GameObject m_creaturePrefab;
    public float m_respawnTimeMinuts = 20f, m_triggerDistance = 60f, m_triggerNoise;
    public bool m_spawnAtDay = true, m_spawnAtNight = true, m_setPatrolSpawnPoint, m_wakeUpAnimation, m_requireSpawnArea, m_spawnInPlayerBase;
    public int m_minLevel = 1, m_maxLevel = 1, m_spawnGroupID;
    public string m_requiredGlobalKey = "", m_blockingGlobalKey = "";

    /// <summary>Makes the creature at the spawner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Spawn() => Instantiate(m_creaturePrefab, transform.position, transform.rotation);
}

[Serializable]
public sealed class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt;
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public Vector3 m_dir;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
}

[Serializable]
public sealed class EffectList
{
    [Serializable]
    public sealed class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true, m_attach, m_follow, m_inheritParentRotation, m_inheritParentScale,
            m_multiplyParentVisualScale, m_randomRotation, m_scale;
        public int m_variant = -1;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = Array.Empty<EffectData>();
}

[Serializable]
public sealed class Attack
{
    public string m_attackAnimation = "";
    public float m_attackRange = 1.5f;

    public Attack Clone() => (Attack)MemberwiseClone();
}

public sealed class ItemDrop : MonoBehaviour
{
    [Serializable]
    public sealed class ItemData
    {
        [Serializable]
        public sealed class SharedData
        {
            public float m_aiAttackInterval = 2f, m_aiAttackRange = 2f, m_aiAttackRangeMin;
            public HitData.DamageTypes m_damages;
            public Attack m_attack = new();
            public EffectList m_triggerEffect = new();
            public Sprite[] m_icons = Array.Empty<Sprite>();
        }

        public SharedData m_shared = new();
        public GameObject m_dropPrefab;

        // Items made from one prefab share its settings.
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons[0];
    }

    public ItemData m_itemData = new();
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new();
    public void AddItem(ItemDrop.ItemData item) => items.Add(item);
    public List<ItemDrop.ItemData> GetAllItems() => items;
}

public sealed class Ragdoll : MonoBehaviour { }

public sealed class CraftingStation : MonoBehaviour
{
    public bool m_craftRequireRoof = true;
}

public sealed class Fireplace : MonoBehaviour
{
    public float m_startFuel = 3f;
}

public sealed class StaticTarget : MonoBehaviour
{
    /// <summary>
    /// The point argument is ignored and the target's own position comes back; the game gives the
    /// closest point on the target's colliders.
    /// </summary>
    public Vector3 FindClosestPoint(Vector3 point) => transform.position;
}

public sealed class WearNTear : MonoBehaviour
{
    public bool m_noRoofWear = true, m_noSupportWear = true;
    public float m_health = 100f;

    /// <summary>
    /// Only blunt damage counts here, with no resistances or ownership check, unlike the game's
    /// damage handling.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => m_health -= hit.m_damage.m_blunt;
}

public class Character : MonoBehaviour
{
    private static readonly int GroundLayers = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");

    public string m_name = "";
    public string m_group = "";
    public float m_health = 10f;
    public bool m_boss, m_tamed;
    public int m_level = 1;
    public float m_radius = .5f;
    public EffectList m_deathEffects = new();

    protected ZNetView m_nview;
    private Collider m_lastGroundCollider;

    /// <summary>A creature that wakes without a stored maximum gets its base health times its level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview.GetZDO().GetFloat("max_health", 0f) > 0f) return;
        SetMaxHealth(GetMaxHealthBase() * m_level);
        SetHealth(GetMaxHealth());
    }

    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public int GetLevel() => m_level;
    public float GetRadius() => m_radius;
    public float GetMaxHealthBase() => m_health;
    public float GetMaxHealth() => m_nview.GetZDO().GetFloat("max_health", m_health);
    public float GetHealth() => m_nview.GetZDO().GetFloat("health", GetMaxHealth());
    public void SetMaxHealth(float health) => m_nview.GetZDO().Set("max_health", health);
    public void SetHealth(float health) => m_nview.GetZDO().Set("health", Mathf.Clamp(health, 0f, GetMaxHealth()));
    // The stand-in's creatures wear nothing that slows them.
    public float GetEquipmentMovementModifier() => 0f;

    // Ground contact comes from a short ray from half a metre above the feet.
    public bool IsOnGround()
    {
        if (!Physics.Raycast(transform.position + Vector3.up * .5f, Vector3.down, out var hit, .7f, GroundLayers, QueryTriggerInteraction.Ignore))
            return false;
        m_lastGroundCollider = hit.collider;
        return true;
    }

    public Collider GetLastGroundCollider()
    {
        IsOnGround();
        return m_lastGroundCollider;
    }

    /// <summary>Takes the damage off health and pushes the body along the blow.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // Only blunt damage is taken off here, with no resistances, blocking or ownership check,
        // unlike the game's damage handling.
        SetHealth(GetHealth() - hit.m_damage.m_blunt);
        if (hit.m_pushForce > 0f && TryGetComponent<Rigidbody>(out var body))
            body.velocity += hit.m_dir.normalized * (hit.m_pushForce / body.mass);
    }
}

public class Humanoid : Character
{
    [Serializable]
    public sealed class ItemSet
    {
        public GameObject[] m_items = Array.Empty<GameObject>();
    }

    /// <summary>
    /// A fixed seed makes the choice of random set repeat from run to run, where the game picks the
    /// set at random.
    /// </summary>
    private static readonly System.Random SetChoice = new(1);

    public GameObject[] m_defaultItems = Array.Empty<GameObject>();
    public ItemSet[] m_randomSets = Array.Empty<ItemSet>();
    /// <summary>The attack under way, if any.</summary>
    public Attack m_currentAttack;

    private Inventory m_inventory = new();
    private ItemDrop.ItemData m_rightItem;

    /// <summary>Puts the default items and one random set into the inventory.</summary>
    public override void Awake()
    {
        base.Awake();
        var items = m_defaultItems.AsEnumerable();
        if (m_randomSets.Length > 0) items = items.Concat(m_randomSets[SetChoice.Next(m_randomSets.Length)].m_items);
        foreach (var prefab in items) m_inventory.AddItem(prefab.GetComponent<ItemDrop>().m_itemData.Clone());
    }

    public bool InAttack() => m_currentAttack != null;
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>
    /// The triggerEquipEffects argument is ignored and every item goes to the right hand, where the
    /// game picks the slot by the item's type.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        return true;
    }
}

public sealed class Player : Humanoid { }

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    /// <summary>Where the creature walks this step; zero while it stands.</summary>
    public Vector3 m_moveDir;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    /// <summary>Steps the character a quarter of a metre along dir.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveTowards(Vector3 dir, bool run)
    {
        m_moveDir = dir.normalized;
        m_character.transform.position += m_moveDir * (run ? .5f : .25f);
        return true;
    }

    public void LookTowards(Vector3 dir) => transform.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(dir, Vector3.up));
    public void StopMoving() => m_moveDir = Vector3.zero;
}

public sealed class MonsterAI : BaseAI
{
    public float m_maxChaseDistance, m_randomMoveRange = 4f, m_viewRange = 50f, m_alertRange = 9999f, m_minAttackInterval;
    public bool m_mistVision;
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;

    /// <summary>Equips the first item whose AI range holds the target; without one, keeps the current weapon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData SelectBestAttack(Humanoid humanoid, float dt)
    {
        var position = humanoid.transform.position;
        Vector3? target = m_targetStatic ? m_targetStatic.FindClosestPoint(position)
            : m_targetCreature ? m_targetCreature.transform.position : null;
        if (target is not { } point) return humanoid.GetCurrentWeapon();
        var distance = Vector3.Distance(point, position);
        foreach (var item in humanoid.GetInventory().GetAllItems())
        {
            if (distance < item.m_shared.m_aiAttackRangeMin || distance > item.m_shared.m_aiAttackRange) continue;
            humanoid.EquipItem(item, false);
            return item;
        }
        return humanoid.GetCurrentWeapon();
    }
}

/// <summary>Tints a creature's skin per level through its renderers' property blocks.</summary>
public sealed class LevelEffects : MonoBehaviour
{
    public float m_hue = .05f, m_saturation = .4f, m_value = .1f;

    private void Awake()
    {
        var level = GetComponentInParent<Character>()?.GetLevel() ?? 1;
        foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            block.SetFloat("_Hue", m_hue * level);
            block.SetFloat("_Saturation", m_saturation * level);
            block.SetFloat("_Value", m_value * level);
            renderer.SetPropertyBlock(block);
        }
    }
}

public sealed class Minimap : MonoBehaviour
{
    public sealed class PinData
    {
        public string m_name = "";
        public Vector3 m_pos;
        public Sprite m_icon;
    }

    public static Minimap instance;

    /// <summary>The game's own location icons, by prefab name.</summary>
    public Dictionary<string, Sprite> m_icons = new();
    public Dictionary<Vector3, PinData> m_locationPins = new();
    private readonly Dictionary<Vector3, string> m_tempIcons = new();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Sprite GetLocationIcon(string name) => m_icons.TryGetValue(name, out var icon) ? icon : null;

    /// <summary>One pin per icon position; a name the game has no sprite for gets no pin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLocationPins(float dt)
    {
        ZoneSystem.instance.GetLocationIcons(m_tempIcons);
        foreach (var gone in m_locationPins.Keys.Where(position => !m_tempIcons.ContainsKey(position)).ToArray())
            m_locationPins.Remove(gone);
        foreach (var (position, name) in m_tempIcons)
            if (!m_locationPins.ContainsKey(position) && GetLocationIcon(name) is { } icon)
                m_locationPins.Add(position, new PinData { m_pos = position, m_icon = icon });
    }
}
