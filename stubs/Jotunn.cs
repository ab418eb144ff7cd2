// Stand-in for the Jotunn mod library: prefab cloning and lookup, custom locations and items,
// and the event that tells mods the game's own prefabs can be cloned, which the host raises.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public sealed class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public Heightmap.BiomeArea BiomeArea { get; set; } = Heightmap.BiomeArea.Everything;
        public int Quantity { get; set; }
        public string Group { get; set; } = "";
        public float MaxTerrainDelta { get; set; } = 2f;
        public float MinDistanceFromSimilar { get; set; }
        public float ExteriorRadius { get; set; } = 10f;
        public float MinAltitude { get; set; } = -1000f;
        public bool ClearArea { get; set; }
        public bool SnapToWater { get; set; }
        public bool RandomRotation { get; set; }
        public bool IconAlways { get; set; }
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomLocation
    {
        public CustomLocation(GameObject exteriorPrefab, bool fixReference, Configs.LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            // The config's ClearArea and RandomRotation are not copied here and fixReference is
            // ignored, where Jotunn carries the config's settings into the zone location.
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_prefabName = exteriorPrefab.name,
                m_prefab = exteriorPrefab,
                m_biome = locationConfig.Biome,
                m_biomeArea = locationConfig.BiomeArea,
                m_quantity = locationConfig.Quantity,
                m_group = locationConfig.Group,
                m_maxTerrainDelta = locationConfig.MaxTerrainDelta,
                m_minDistanceFromSimilar = locationConfig.MinDistanceFromSimilar,
                m_exteriorRadius = locationConfig.ExteriorRadius,
                m_minAltitude = locationConfig.MinAltitude,
                m_snapToWater = locationConfig.SnapToWater,
                m_iconAlways = locationConfig.IconAlways
            };
        }

        public GameObject Prefab { get; }
        public ZoneSystem.ZoneLocation ZoneLocation { get; }
    }

    public sealed class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference) => ItemPrefab = itemPrefab;
        public GameObject ItemPrefab { get; }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The host's part: the game's prefabs are loaded.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        private readonly Dictionary<string, GameObject> prefabs = new();

        // Clones wait here, inactive and out of the scene, so nothing in them wakes.
        internal static readonly Transform Container = Hidden("Jotunn prefabs");

        internal static Transform Hidden(string name)
        {
            var container = new GameObject(name);
            container.SetActive(false);
            return container.transform;
        }

        public GameObject GetPrefab(string name) =>
            prefabs.TryGetValue(name, out var prefab) || VanillaContent.Prefabs.TryGetValue(name, out prefab) ? prefab : null;

        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            var clone = UnityEngine.Object.Instantiate(prefab, Container, false);
            clone.name = name;
            return clone;
        }

        // A name already added keeps its first prefab.
        public void AddPrefab(GameObject prefab) => prefabs.TryAdd(prefab.name, prefab);

        public static class Cache
        {
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object =>
                VanillaContent.Assets.TryGetValue(name, out var asset) ? asset as T : Instance.GetPrefab(name) as T;
        }
    }

    public sealed class ZoneManager
    {
        public static ZoneManager Instance { get; } = new();

        public readonly List<Entities.CustomLocation> Locations = new();

        public GameObject CreateLocationContainer(string name)
        {
            var container = new GameObject(name);
            container.transform.SetParent(PrefabManager.Container, false);
            return container;
        }

        public bool AddCustomLocation(Entities.CustomLocation customLocation)
        {
            if (Locations.Exists(location => location.Prefab.name == customLocation.Prefab.name)) return false;
            Locations.Add(customLocation);
            return true;
        }

        public bool RemoveCustomLocation(string name) => Locations.RemoveAll(location => location.Prefab.name == name) > 0;
    }

    public sealed class ItemManager
    {
        public static ItemManager Instance { get; } = new();

        private readonly HashSet<string> items = new();

        // A registered item is a network prefab the game can find by name.
        public bool AddItem(Entities.CustomItem item)
        {
            if (!items.Add(item.ItemPrefab.name)) return false;
            PrefabManager.Instance.AddPrefab(item.ItemPrefab);
            return true;
        }

        public bool RemoveItem(string itemName) => items.Remove(itemName);
    }
}
