/*
 * Places vanilla rock prefabs as rotated props and turns requested dimensions into per-axis
 * scales. The constructor picks the two source rocks once. LedgeOutcrop and SlopeOutcrop derive
 * position, tilt and size from an index so that neighbouring outcrops differ, and Rock does the
 * measuring and fitting.
 */
using System;
using UnityEngine;

namespace Solrenia.SilverTrolls
{
    /// <summary>
    /// Vanilla rock assets re-scaled into ledges and outcrops for Giants' Plateau.
    /// </summary>
    internal sealed class PlateauStonework
    {
        private readonly GameObject coastRock;
        private readonly GameObject forestRock;

        internal PlateauStonework(Jotunn.Managers.PrefabManager prefabs)
        {
            forestRock = Strongholds.Require(prefabs, "rock4_forest");
            // The coast rock is optional and falls back to the required forest rock.
            coastRock = prefabs.GetPrefab("rock4_coast");
            if (!coastRock)
                coastRock = forestRock;
        }

        internal void LedgeOutcrop(
            Transform parent,
            Vector3 ledge,
            Vector3 outward,
            int index)
        {
            var lateral = Vector3.Cross(Vector3.up, outward);
            // Even indices put the ledge rock on one side and the spur on the other; odd indices
            // mirror them. Only the ledge rock gets a collider.
            var side = index % 2 == 0 ? 1f : -1f;
            var tilt = Quaternion.LookRotation(outward)
                * Quaternion.Euler(9f, index * 21f, side * 13f);
            Rock(
                coastRock,
                "Weathered ledge",
                parent,
                ledge + outward * 5.25f + lateral * 3.75f * side - Vector3.up * 1.6f,
                tilt,
                new Vector3(5.2f, 4.3f, 5.0f),
                true);
            Rock(
                forestRock,
                "Eroded rock spur",
                parent,
                ledge + outward * 4.5f - lateral * 5f * side - Vector3.up * 5.8f,
                tilt * Quaternion.Euler(5f, 37f, 14f),
                new Vector3(6.2f, 11.5f, 8.2f));
        }

        internal void SlopeOutcrop(Transform parent, Vector3 path, Vector3 outward, int index)
        {
            // Variation follows index mod 3 and mod 4, so the source, tilt, offset and size repeat
            // every 12 indices.
            var source = index % 3 == 0 ? forestRock : coastRock;
            var tilt = Quaternion.LookRotation(outward)
                * Quaternion.Euler(
                    7f + (index % 4) * 5f,
                    index * 43f,
                    ((index % 3) - 1) * 12f);
            Rock(
                source,
                "Cliff outcrop",
                parent,
                path + outward * (6.1f + 0.4f * (index % 3)) - Vector3.up * (3.6f + 1.1f * (index % 4)),
                tilt,
                new Vector3(4.3f + index % 4, 6.2f + (index % 3) * 1.1f, 5.8f));
        }

        private static void Rock(
            GameObject source,
            string name,
            Transform parent,
            Vector3 center,
            Quaternion rotation,
            Vector3 dimensions,
            bool collision = false)
        {
            // Measures the combined mesh box in the prop's local space from the eight corners of
            // each child mesh's bounds.
            var prop = Strongholds.PlaceVisual(source, name, parent, center, rotation, 1f, collision);
            var minimum = Vector3.one * float.PositiveInfinity;
            var maximum = Vector3.one * float.NegativeInfinity;
            foreach (var filter in prop.GetComponentsInChildren<MeshFilter>(true))
            {
                var bounds = filter.sharedMesh.bounds;
                for (var cornerIndex = 0; cornerIndex < 8; ++cornerIndex)
                {
                    var corner = new Vector3(
                        (cornerIndex & 1) == 0 ? -bounds.extents.x : bounds.extents.x,
                        (cornerIndex & 2) == 0 ? -bounds.extents.y : bounds.extents.y,
                        (cornerIndex & 4) == 0 ? -bounds.extents.z : bounds.extents.z);
                    var local = prop.InverseTransformPoint(
                        filter.transform.TransformPoint(bounds.center + corner));
                    minimum = Vector3.Min(minimum, local);
                    maximum = Vector3.Max(maximum, local);
                }
            }

            var sourceSize = maximum - minimum;
            // The negated comparisons also reject NaN. A prop with no mesh filters leaves the box
            // at infinity, so it fails here as well.
            if (!(sourceSize.x > 0.01f) || !(sourceSize.y > 0.01f)
                || !(sourceSize.z > 0.01f) || !(sourceSize.sqrMagnitude < float.PositiveInfinity))
                throw new InvalidOperationException(
                    "Vanilla rock prefab " + source.name + " has no usable visual mesh.");

            // Scales each axis to the requested size; e.g. a source 2.6 m wide asked for 5.2 m
            // gets an x scale of 2.
            var scale = new Vector3(
                dimensions.x / sourceSize.x,
                dimensions.y / sourceSize.y,
                dimensions.z / sourceSize.z);
            prop.localScale = scale;
            var sourceCenter = (minimum + maximum) * 0.5f;
            // Shifts the prop so the scaled box centre, not the prefab's pivot, lands on center.
            prop.localPosition = center - rotation * Vector3.Scale(sourceCenter, scale);
        }
    }
}
