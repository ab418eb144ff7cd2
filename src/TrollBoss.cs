using System;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.SilverTrolls
{
    /// <summary>The Troll Tower boss's rage call and its runtime state.</summary>
    internal sealed class TrollBossAttackState : MonoBehaviour
    {
        /// <summary>
        /// Made when rage starts. A public field, so the engine copies it onto every spawned boss.
        /// </summary>
        public GameObject RageCall = null!;

        // Not serialized, so every spawned boss starts calm.
        internal bool Raging;
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class TrollBossRageStart
    {
        /// <summary>
        /// The first hit that leaves the boss alive at half its maximum health or less starts its
        /// rage, once.
        /// </summary>
        private static void Postfix(Character __instance)
        {
            if (!__instance.TryGetComponent(out TrollBossAttackState state) || state.Raging) return;
            float health = __instance.GetHealth();
            if (health <= 0f || health > __instance.GetMaxHealth() * .5f) return;
            state.Raging = true;
            UnityEngine.Object.Instantiate(state.RageCall, __instance.transform.position, Quaternion.identity);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.SelectBestAttack))]
    internal static class TrollBossAttackSelection
    {
        /// <summary>Up close, the melee attacks take turns in this order.</summary>
        private static readonly string[] MeleeTurns =
        {
            SilverTrollsPlugin.ClubSweep,
            SilverTrollsPlugin.ClubOverhead,
            SilverTrollsPlugin.Slam
        };

        private static bool Prefix(
            MonsterAI __instance,
            Humanoid humanoid,
            Character ___m_targetCreature,
            StaticTarget ___m_targetStatic,
            ref ItemDrop.ItemData __result)
        {
            // As with the Hurler, other creatures and bosses already attacking get the vanilla
            // choice, and so does a boss without a target.
            if (!__instance.TryGetComponent(out TrollBossAttackState state) || humanoid.InAttack()) return true;
            if (!HurlerAttackSelection.TryMeasure(humanoid, ___m_targetCreature, ___m_targetStatic, out float distance))
                return true;

            string desired;
            if (state.Raging) desired = SilverTrollsPlugin.Rage;
            else if (distance > HurlerAttackSelection.CloseRange) desired = SilverTrollsPlugin.Boulder;
            else
            {
                // The next melee attack after the one equipped; any other weapon starts the turns.
                ItemDrop.ItemData current = humanoid.GetCurrentWeapon();
                int turn = current?.m_dropPrefab ? Array.IndexOf(MeleeTurns, current.m_dropPrefab.name) : -1;
                desired = MeleeTurns[(turn + 1) % MeleeTurns.Length];
            }
            return !HurlerAttackSelection.TryEquip(humanoid, desired, ref __result);
        }
    }
}
