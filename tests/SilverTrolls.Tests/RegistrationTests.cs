/*
 * Checks what loading the plugin registers: its Harmony patches and their removal with the plugin
 * object, the four troll clones with their skins, attacks, armour and ragdoll, the club attacks,
 * the boss's rage call, and the skin tone kept after spawning. Vanilla prefabs are read back to
 * show that only the clones were changed.
 */
using System.Linq;
using HarmonyLib;
using Solrenia.SilverTrolls;
using UnityEngine;
using Xunit;

namespace SilverTrolls.Tests;

[Collection("Host")]
public sealed class RegistrationTests(HostFixture host)
{
    /// <summary>
    /// Counts prefixes, postfixes and transpilers owned by the plugin's id across every patched
    /// method; finalizers are not counted.
    /// </summary>
    private static int OwnPatches() => Harmony.GetAllPatchedMethods()
        .Select(Harmony.GetPatchInfo)
        .Sum(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Count(patch => patch.owner == SilverTrollsPlugin.PluginId));

    [Fact]
    public void LoadAppliesThirteenPatchesUntilDestroyed()
    {
        Assert.Equal(13, OwnPatches());
        // Registration succeeded, so the handler is gone.
        Assert.False(HostFixture.Subscribed());

        UnityEngine.Object.DestroyImmediate(host.Plugin.gameObject);
        Assert.Equal(0, OwnPatches());
        host.Plugin = Host.LoadPlugin();
        // Right after the reload the handler is subscribed again while all 13 patches are already
        // in place, so patching comes with loading, not with registration.
        Assert.True(HostFixture.Subscribed());
        Assert.Equal(13, OwnPatches());
    }

    [Fact]
    public void WithoutTheVanillaTrollNothingIsRegisteredAndTheHandlerStays()
    {
        Assert.False(host.RegisteredWithoutTroll);
        Assert.True(host.SubscribedWithoutTroll);
    }

    [Fact]
    public void CreaturesAreCharcoalSkinnedTrollClonesWithTheirAttacks()
    {
        // Attacks come as default items in this order and the random sets are cleared, so every
        // clone always carries the same attacks.
        var expected = new[]
        {
            (Host.Creatures[0], 1750f, new[] { SilverTrollsPlugin.Boulder, SilverTrollsPlugin.Slam }),
            (Host.Creatures[1], 1800f, new[] { SilverTrollsPlugin.BrawlerPunch, SilverTrollsPlugin.BrawlerSlam, SilverTrollsPlugin.BrawlerBoulder }),
            (Host.Creatures[2], 1850f, new[] { SilverTrollsPlugin.ClubSweep, SilverTrollsPlugin.ClubOverhead }),
            (Host.Creatures[3], 2500f, new[] { SilverTrollsPlugin.Boulder, SilverTrollsPlugin.ClubSweep, SilverTrollsPlugin.ClubOverhead, SilverTrollsPlugin.Slam, SilverTrollsPlugin.Rage })
        };
        foreach (var (id, health, attacks) in expected)
        {
            var troll = HostFixture.Prefab(id);
            var character = troll.GetComponent<Humanoid>();
            Assert.Equal((health, "DLC_SilverTrolls"), (character.m_health, character.m_group));
            Assert.Equal(attacks, character.m_defaultItems.Select(item => item.name));
            Assert.Empty(character.m_randomSets);
            // Skin slots are swapped and the eyes are not; TrollSkinTone sits on exactly the
            // swapped renderers.
            var body = troll.transform.Find("Visual/Body").GetComponent<SkinnedMeshRenderer>();
            Assert.Equal(new[] { TrollArt.CharcoalSkinMaterial, "TrollEyes" }, body.sharedMaterials.Select(m => m.name));
            // The vanilla Body holds skin and eyes and Body_LOD1 holds skin only, so two renderers
            // carry the skin and each gets a tone component.
            Assert.Equal(2, troll.GetComponentsInChildren<TrollSkinTone>(true).Length);
        }
        // The vanilla troll is left as it was.
        Assert.Equal("TrollMat", VanillaContent.Prefabs["Troll"].transform.Find("Visual/Body").GetComponent<Renderer>().sharedMaterials[0].name);

        // The ragdoll is the first death effect, copied under its own name with the charcoal skin
        // and a tone component.
        var ragdoll = HostFixture.Prefab(Host.Creatures[0]).GetComponent<Humanoid>().m_deathEffects.m_effectPrefabs[0].m_prefab;
        Assert.Equal("DLC_SilverTrollRagdoll", ragdoll.name);
        Assert.Equal(TrollArt.CharcoalSkinMaterial, ragdoll.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterials[0].name);
        Assert.NotNull(ragdoll.GetComponentInChildren<TrollSkinTone>(true));
    }

    [Fact]
    public void ArmourPlatesHangUnderTheirBonesInEveryLod()
    {
        var troll = HostFixture.Prefab(SilverTrollsPlugin.Breacher);
        var plates = troll.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name is "cuirass" or "browcap" or "bracer").ToArray();
        // The six plates hang one each under Spine1, Head and each forearm and leg bone.
        Assert.Equal(new[] { "Spine1", "Head", "LeftForeArm", "LeftLeg", "RightForeArm", "RightLeg" }.OrderBy(n => n),
            plates.Select(plate => plate.transform.parent.name).OrderBy(n => n));
        // Subset checks that every plate is in each LOD's renderer list, so no plate vanishes at a
        // distance.
        foreach (var lod in troll.GetComponentInChildren<LODGroup>(true).GetLODs())
            Assert.Subset(lod.renderers.ToHashSet(), plates.Cast<Renderer>().ToHashSet());
    }

    [Fact]
    public void ClubAttacksCarryAClubCopyAndNoLog()
    {
        foreach (var id in new[] { SilverTrollsPlugin.ClubSweep, SilverTrollsPlugin.ClubOverhead, SilverTrollsPlugin.Rage })
        {
            // For each club attack the attach child has no log left, and the club copy scaled 2.5
            // carries exactly one mesh.
            var hand = HostFixture.Prefab(id).transform.Find("attach");
            Assert.Null(hand.Find("log"));
            var club = hand.Find("Silver Troll club");
            Assert.Equal(Vector3.one * 2.5f, club.localScale);
            Assert.NotNull(club.GetComponentsInChildren<MeshFilter>(true).Single().sharedMesh);
        }
        var rage = HostFixture.Prefab(SilverTrollsPlugin.Rage).GetComponent<ItemDrop>().m_itemData.m_shared;
        Assert.Equal((7.6f, .3f, "swing_logv"), (rage.m_aiAttackRange, rage.m_aiAttackInterval, rage.m_attack.m_attackAnimation));
        // The vanilla berserker keeps its own attack.
        Assert.Equal("rage_attack", VanillaContent.Prefabs["GoblinBrute_RageAttack"].GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackAnimation);
    }

    [Fact]
    public void EveryBossCarriesItsRageCall()
    {
        var taunt = VanillaContent.Prefabs["sfx_goblinbrute_taunt"];
        // RageCall is the vanilla taunt prefab itself, not a copy, both on the prefab and on a
        // spawned boss, which also starts out not raging.
        Assert.Same(taunt, HostFixture.Prefab(SilverTrollsPlugin.Boss).GetComponent<TrollBossAttackState>().RageCall);
        var spawned = HostFixture.Spawn<TrollBossAttackState>(SilverTrollsPlugin.Boss, new Vector3(0f, 500f, 0f));
        Assert.Same(taunt, spawned.RageCall);
        Assert.False(spawned.Raging);
    }

    [Fact]
    public void SpawnedTrollKeepsCharcoalToneAfterItsFirstFrame()
    {
        var troll = HostFixture.Spawn<Humanoid>(SilverTrollsPlugin.Hurler, new Vector3(0f, 500f, 0f));
        var block = new MaterialPropertyBlock();
        var body = troll.transform.Find("Visual/Body").GetComponent<Renderer>();
        // The block is read only after a frame has run, so the -1 saturation must survive the
        // first frame's updates.
        Frames.Advance();
        body.GetPropertyBlock(block);
        Assert.Equal(-1f, block.GetFloat("_Saturation"));
        // The level's hue is kept.
        Assert.Equal(troll.GetComponent<LevelEffects>().m_hue, block.GetFloat("_Hue"));
    }
}
