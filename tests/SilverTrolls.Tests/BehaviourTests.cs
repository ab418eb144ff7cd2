/*
 * Runs spawned Silver Trolls and players through the game's own damage, movement and attack-choice
 * calls and checks what the plugin changes: spawning only on the plateau, stopping at the summit
 * edge, limited knockback off the ascent, raised saved health, attack choice by range, one boss
 * rage, and who may damage camp furniture. Most spawns go far aloft, clear of any floor.
 */
using System.Linq;
using Jotunn.Managers;
using Solrenia.SilverTrolls;
using UnityEngine;
using Xunit;

namespace SilverTrolls.Tests;

/// <summary>Counts the rage calls made.</summary>
public sealed class RageCallMarker : MonoBehaviour
{
    /// <summary>
    /// Static and never reset, so tests compare against a count read before they act rather than
    /// against zero.
    /// </summary>
    public static int Made;
    private void Awake() => Made++;
}

[Collection("Host")]
public sealed class BehaviourTests(HostFixture host)
{
    // Far above the world, where nothing stands.
    private static readonly Vector3 Aloft = new(0f, 900f, 0f);

    /// <summary>
    /// Places the troll aloft and sets its target by hand, so the attack choice depends only on
    /// distance and the troll's own state.
    /// </summary>
    private static (Humanoid troll, MonsterAI ai) Troll(string id, float targetDistance)
    {
        var troll = HostFixture.Spawn<Humanoid>(id, Aloft);
        var ai = troll.GetComponent<MonsterAI>();
        // The player's 0.5 radius is taken off the distance.
        ai.m_targetCreature = HostFixture.Spawn<Character>("Player", Aloft + Vector3.forward * (targetDistance + .5f));
        return (troll, ai);
    }

    /// <summary>
    /// Names the item the AI picks at time zero by its drop prefab, which is the attack id the
    /// plugin registered.
    /// </summary>
    private static string Choice(Humanoid troll, MonsterAI ai) => ai.SelectBestAttack(troll, 0f).m_dropPrefab.name;

    [Fact]
    public void PlateauSpawnersSpawnOnlyOnThePlateau()
    {
        var guard = host.Plateau.GetComponentsInChildren<CreatureSpawner>(true).First();
        Assert.NotNull(guard.Spawn());
        guard.transform.position += Vector3.up * 500f;
        Assert.Null(guard.Spawn());
        // A camp spawner spawns wherever it stands.
        Assert.NotNull(HostFixture.Prefab(SilverTrollsPlugin.Hurler + "CampSpawner").GetComponent<CreatureSpawner>().Spawn());
    }

    /// <summary>
    /// At -43.5 the troll stands about 0.9 short of the edge, so a level outward step is refused
    /// there but not at -40, while a step that is mostly downward with a small outward part still
    /// moves.
    /// </summary>
    [Theory]
    [InlineData(-43.5f, 0f, -1f, false)]
    [InlineData(-40f, 0f, -1f, true)]
    [InlineData(-43.5f, -1f, -.05f, true)]
    public void PlateauTrollsStopWhereNoFloorLiesAhead(float z, float down, float along, bool moves)
    {
        // The summit's edge straight out along -z lies about 44.4 from its centre.
        var start = host.Plateau.position + new Vector3(0f, PlateauLocation.SummitHeight, z);
        var troll = HostFixture.Spawn<MonsterAI>(SilverTrollsPlugin.Hurler, start);
        troll.MoveTowards(new Vector3(0f, down, along), false);
        Assert.Equal(moves, troll.transform.position != start);
    }

    [Theory]
    [InlineData(0f, true, 84f)]
    [InlineData(3.5f, true, 54f)]
    [InlineData(0f, false, 200f)]
    public void KnockbackOffTheAscentIsLimited(float outwardOffset, bool outward, float push)
    {
        const float turn = 3f;
        var away = Vector3.ProjectOnPlane(PlateauTerrain.RoutePoint(turn), Vector3.up).normalized;
        // Starts just above route point 3, moved outwardOffset further out along the level
        // direction from the plateau's centre to that point.
        var start = host.Plateau.position + PlateauTerrain.RoutePoint(turn) + away * outwardOffset + Vector3.up * .05f;
        var player = HostFixture.Spawn<Player>("Player", start);
        var hit = new HitData
        {
            m_pushForce = 200f,
            m_dir = outward ? away : Vector3.Cross(Vector3.up, away),
            m_attacker = HostFixture.Spawn<Character>(SilverTrollsPlugin.Brawler, Aloft)
        };
        // The assertion reads hit back, since the damage handling changes its push force in place;
        // 200 × 0.42 gives the 84, and the cap comes to 54.
        player.RPC_Damage(0L, hit);
        // Straight out is scaled by 0.42; where the floor ahead ends, the cap is
        // (1.4 - 0.95) × 60 kg × 2; across the slope it is left alone.
        Assert.InRange(hit.m_pushForce, push - .5f, push + .5f);
    }

    [Theory]
    [InlineData(840f, 420f, 1750f, 875f)]
    [InlineData(1000f, 500f, 1000f, 500f)]
    public void SavedSilverTrollsGetTheNewHealthOnce(float savedMaximum, float savedHealth, float maximum, float health)
    {
        // Set before spawning, m_initZDO makes the hurler load these saved values: a saved 840
        // maximum becomes 1750 with health kept at half, while a saved 1000 is left as it is.
        var saved = new ZDO();
        saved.Set("max_health", savedMaximum);
        saved.Set("health", savedHealth);
        ZNetView.m_initZDO = saved;
        var hurler = HostFixture.Spawn<Character>(SilverTrollsPlugin.Hurler, Aloft);
        Assert.Equal((maximum, health), (hurler.GetMaxHealth(), hurler.GetHealth()));
    }

    [Theory]
    [InlineData(20f, false, SilverTrollsPlugin.Boulder)]
    [InlineData(3f, false, SilverTrollsPlugin.Slam)]
    [InlineData(3f, true, SilverTrollsPlugin.Boulder)]
    public void HurlerSlamsUpCloseAndThrowsFarther(float distance, bool attacking, string attack)
    {
        var (hurler, ai) = Troll(SilverTrollsPlugin.Hurler, distance);
        if (attacking) hurler.m_currentAttack = new Attack();
        Assert.Equal(attack, Choice(hurler, ai));
    }

    [Fact]
    public void BossThrowsFarAndTakesMeleeTurnsUpClose()
    {
        var (boss, ai) = Troll(SilverTrollsPlugin.Boss, 20f);
        Assert.Equal(SilverTrollsPlugin.Boulder, Choice(boss, ai));
        // 3.5 from the boss puts the target 3 from the player's edge; four choices there go
        // through sweep, overhead and slam and then start over.
        ai.m_targetCreature.transform.position = Aloft + Vector3.forward * 3.5f;
        var turns = Enumerable.Range(0, 4).Select(_ => Choice(boss, ai)).ToArray();
        Assert.Equal(new[] { SilverTrollsPlugin.ClubSweep, SilverTrollsPlugin.ClubOverhead, SilverTrollsPlugin.Slam, SilverTrollsPlugin.ClubSweep }, turns);
    }

    [Fact]
    public void BossRagesOnceAtHalfHealth()
    {
        var (boss, ai) = Troll(SilverTrollsPlugin.Boss, 3f);
        // The inactive shelf keeps the template call from waking, so the marker counts only copies
        // made from it once it is set as the boss's RageCall.
        var shelf = new GameObject("Shelf");
        shelf.SetActive(false);
        var call = new GameObject("Rage call");
        call.transform.SetParent(shelf.transform, false);
        call.AddComponent<RageCallMarker>();
        boss.GetComponent<TrollBossAttackState>().RageCall = call;
        var made = RageCallMarker.Made;
        void Hit(float damage) => boss.RPC_Damage(0L, new HitData { m_damage = { m_blunt = damage } });

        // From 2500, 1000 damage leaves 1500, above the half mark of 1250, so there is no rage
        // yet; 250 more reaches 1250 and makes one call, and a further 100 makes none, though rage
        // is picked from then on.
        Hit(1000f);
        Assert.Equal(1500f, boss.GetHealth());
        Assert.NotEqual(SilverTrollsPlugin.Rage, Choice(boss, ai));
        Hit(250f);
        Assert.Equal(made + 1, RageCallMarker.Made);
        Hit(100f);
        Assert.Equal(made + 1, RageCallMarker.Made);
        Assert.Equal(SilverTrollsPlugin.Rage, Choice(boss, ai));
    }

    [Theory]
    [InlineData("DLC_SilverTrollWorkbench", "", true)]
    [InlineData("DLC_SilverTrollWorkbench", "Player", true)]
    [InlineData("DLC_SilverTrollWorkbench", "tamed", true)]
    [InlineData("DLC_SilverTrollWorkbench", "wild", false)]
    [InlineData("piece_workbench", "wild", true)]
    public void CampFurnitureTakesDamageOnlyFromPlayersTamedAndUnknown(string piece, string attacker, bool damaged)
    {
        // An empty attacker means no attacker at all; "tamed" is a Brawler with m_tamed set.
        Character? source = attacker == "" ? null : HostFixture.Spawn<Character>(attacker == "Player" ? "Player" : SilverTrollsPlugin.Brawler, Aloft);
        if (attacker == "tamed") source!.m_tamed = true;
        var target = Object.Instantiate(PrefabManager.Instance.GetPrefab(piece), Aloft, Quaternion.identity).GetComponent<WearNTear>();
        target.RPC_Damage(0L, new HitData { m_damage = { m_blunt = 10f }, m_attacker = source! });
        Assert.Equal(damaged, target.m_health < 100f);
    }
}
