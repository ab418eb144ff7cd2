using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Solrenia.SilverTrolls
{
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.GetLocationIcon))]
    internal static class TrollTowerIcon
    {
        /// <summary>
        /// The game has no icon for the plateau, so its pins show the vanilla troll trophy's.
        /// </summary>
        private static void Postfix(string name, ref Sprite? __result)
        {
            if (__result || name != PlateauLocation.Id) return;
            var trophy = PrefabManager.Instance.GetPrefab("TrophyFrostTroll");
            if (trophy) __result = trophy.GetComponent<ItemDrop>().m_itemData.GetIcon();
        }
    }

    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateLocationPins))]
    internal static class TrollTowerMapLabels
    {
        private static readonly Dictionary<Vector3, string> Icons = new();

        /// <summary>Pins on a plateau's icon position are labelled with its map name.</summary>
        private static void Postfix(Minimap __instance)
        {
            ZoneSystem.instance.GetLocationIcons(Icons);
            foreach (var pin in __instance.m_locationPins)
                if (Icons.TryGetValue(pin.Key, out var name) && name == PlateauLocation.Id)
                    pin.Value.m_name = PlateauLocation.MapName;
        }
    }
}
