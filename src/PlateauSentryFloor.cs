/*
 * Three Harmony prefixes constrain the plateau encounter. The first blocks plateau spawners unless
 * their floor belongs to a plateau location. The second halts troll-faction movement that would
 * step off firm plateau footing. The third caps troll knockback that would throw a player off the
 * earthen ascent. Each identifies the plateau by walking from a collider up to a Location whose
 * name starts with PlateauLocation.Id.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.SilverTrolls
{
    /// <summary>
    /// Lets Plateau spawners spawn only while they stand on the Plateau itself.
    /// </summary>
    [HarmonyPatch(typeof(CreatureSpawner), nameof(CreatureSpawner.Spawn))]
    internal static class PlateauSentrySpawnFloor
    {
        private static readonly int SolidFloor = LayerMask.GetMask(
            "Default",
            "static_solid",
            "Default_small",
            "piece",
            "terrain");

        /// <summary>
        /// Other spawners run untouched. For plateau spawners, a ray cast from 1 m above and 4 m
        /// long must hit a solid collider within 3 m below the spawner; a miss, or a floor outside
        /// a plateau location, cancels the spawn.
        /// </summary>
        private static bool Prefix(CreatureSpawner __instance)
        {
            if (!__instance.name.StartsWith("DLC_SilverTroll", StringComparison.Ordinal)
                || !Utils.GetPrefabName(__instance.gameObject).EndsWith("PlateauSpawner", StringComparison.Ordinal))
                return true;

            if (!Physics.Raycast(
                    __instance.transform.position + Vector3.up,
                    Vector3.down,
                    out var ground,
                    4f,
                    SolidFloor,
                    QueryTriggerInteraction.Ignore))
                return false;

            var location = ground.collider.GetComponentInParent<Location>();
            return location != null && location.name.StartsWith(
                PlateauLocation.Id,
                StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Stops trolls on the Plateau from walking off where no firm footing lies ahead.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.MoveTowards))]
    internal static class PlateauSentryFooting
    {
        private static readonly int SolidFloor = LayerMask.GetMask(
            "Default",
            "static_solid",
            "piece",
            "terrain");

        /// <summary>
        /// Checks only grounded troll-faction characters whose last ground collider belongs to a
        /// plateau; everything else moves as usual.
        /// </summary>
        private static bool Prefix(BaseAI __instance, Vector3 dir, Character ___m_character)
        {
            if (!___m_character || ___m_character.m_group != SilverTrollsPlugin.TrollFactionGroup
                || !___m_character.IsOnGround())
                return true;

            var collider = ___m_character.GetLastGroundCollider();
            var location = collider ? collider.GetComponentInParent<Location>() : null;
            if (location == null || !location.name.StartsWith(
                    PlateauLocation.Id,
                    StringComparison.Ordinal))
                return true;

            var horizontal = Vector3.ProjectOnPlane(dir, Vector3.up);
            // A move whose horizontal direction is shorter than 0.1 is left alone.
            if (horizontal.sqrMagnitude < 0.01f)
                return true;
            // Probes 2.1 m ahead with a ray that starts 1.25 m up and reaches 2.1 m below the
            // feet. The hit must slope no more than about 54.5 degrees (normal y 0.58). Failing
            // that, the troll turns toward the direction and stops, and the original move is
            // skipped.
            var safeProbe = ___m_character.transform.position + horizontal.normalized * 2.1f
                + Vector3.up * 1.25f;
            if (Physics.Raycast(
                safeProbe,
                Vector3.down,
                out var safeFloor,
                3.35f,
                SolidFloor,
                QueryTriggerInteraction.Ignore)
                && safeFloor.normal.y >= 0.58f)
                return true;

            __instance.LookTowards(dir);
            __instance.StopMoving();
            return false;
        }
    }

    /// <summary>
    /// Limits troll knockback that would push players off the Plateau's earthen ascent.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class PlateauRampKnockback
    {
        private static readonly int SolidFloor = LayerMask.GetMask(
            "Default",
            "static_solid",
            "piece",
            "terrain");

        /// <summary>
        /// Edits the HitData before the damage RPC reads it. This applies only to players on the
        /// collider named Earthen ascent inside a plateau who are hit by the troll faction.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!__instance.IsPlayer() || hit.m_pushForce <= 0f)
                return;

            var collider = __instance.GetLastGroundCollider();
            if (!collider || collider.name != "Earthen ascent")
                return;

            var location = collider.GetComponentInParent<Location>();
            var attacker = hit.GetAttacker();
            if (!location || !location.name.StartsWith(PlateauLocation.Id, StringComparison.Ordinal)
                || !attacker || attacker.m_group != SilverTrollsPlugin.TrollFactionGroup)
                return;

            var playerPosition = __instance.transform.position;
            var awayFromPeak = Vector3.ProjectOnPlane(
                playerPosition - location.transform.position,
                Vector3.up).normalized;
            var blowDirection = Vector3.ProjectOnPlane(hit.m_dir, Vector3.up).normalized;
            // Blows pointing away from the location root are softened: alignment 0.25 or less
            // keeps full force, 1 keeps 42%, and e.g. 0.625 keeps 71%.
            var alignment = Vector3.Dot(awayFromPeak, blowDirection);
            var reductionSlope = Mathf.InverseLerp(0.25f, 1f, alignment);
            hit.m_pushForce *= Mathf.Lerp(1f, 0.42f, reductionSlope);

            // Blows pointing clearly toward the peak, zero-length blows and players without a
            // Rigidbody keep only the reduction above.
            if (alignment < -0.1f || blowDirection == Vector3.zero
                || !__instance.TryGetComponent<Rigidbody>(out var body))
                return;
            // Checks floor at 1.4, 2.8 and 4.2 m along the blow; each point must be firm (normal y
            // 0.55 or more) and in the same location. If all three pass, no cap applies.
            for (var step = 1; step <= 3; ++step)
            {
                var ahead = step * 1.4f;
                if (Physics.Raycast(
                        playerPosition + blowDirection * ahead + Vector3.up * 1.1f,
                        Vector3.down,
                        out var floor,
                        2.75f,
                        SolidFloor,
                        QueryTriggerInteraction.Ignore)
                    && floor.normal.y >= 0.55f
                    && floor.collider.GetComponentInParent<Location>() == location)
                    continue;

                // At the first failing point the push is capped; e.g. at step 1 with no equipment
                // modifier the cap is 0.45 × mass × 2 = 0.9 × mass, and a modifier of -0.1 divides
                // that by 0.9.
                var movementFactor = Mathf.Max(
                    0.15f,
                    Mathf.Clamp01(1f + __instance.GetEquipmentMovementModifier()));
                var safeImpulse = (ahead - 0.95f) * body.mass * 2f / movementFactor;
                hit.m_pushForce = Mathf.Min(hit.m_pushForce, safeImpulse);
                return;
            }
        }
    }
}
