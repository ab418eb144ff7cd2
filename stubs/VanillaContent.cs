// Stand-in for the game's vanilla content that the mod looks up by name: prefabs with the
// components, children, bones, LOD groups and fields it reads, plain box meshes, and the named
// materials with their textures. The prefabs wait inactive and out of the scene.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class VanillaContent
{
    public static readonly Dictionary<string, GameObject> Prefabs = new();
    /// <summary>Loaded assets other than prefabs, by name.</summary>
    public static readonly Dictionary<string, UnityEngine.Object> Assets = new();

    private static readonly Transform Container = Jotunn.Managers.PrefabManager.Hidden("Vanilla prefabs");

    public static void Load()
    {
        if (Prefabs.Count > 0) return;
        var skin = Material("TrollMat", "troll_diffuse", "_Color", "_Saturation", "_Glossiness");
        var eyes = Material("TrollEyes", "troll_eyes", "_Color");
        var prop = Material("vanilla_prop", "prop_d");
        foreach (var name in new[] { "stonewall", "rock_mistlands", "mudfloor", "rock_heath", "AbominationArmor", "stake" })
            Material(name, name + "_d");
        Material("IronArmorChest_mat", "IronArmorChest_d", "_Color");
        Material("helmet_iron_mat", "helmet_iron_d", "_Color");

        var attacks = new Dictionary<string, GameObject>
        {
            ["troll_groundslam"] = Item("troll_groundslam", 4f, 0f),
            ["troll_throw"] = Item("troll_throw", 25f, 8f),
            ["troll_punch"] = Item("troll_punch", 2.5f, 0f),
            ["troll_log_swing_h"] = Item("troll_log_swing_h", 3.5f, 0f),
            ["troll_log_swing_v"] = Item("troll_log_swing_v", 3.5f, 0f)
        };
        foreach (var swing in new[] { "troll_log_swing_h", "troll_log_swing_v" })
            Visual(Child(Child(attacks[swing], "attach", Vector3.zero), "log", Vector3.up), prop, new Vector3(.5f, 4f, .5f));

        var ragdoll = Prefab("Troll_ragdoll", typeof(Ragdoll));
        Child(ragdoll, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>().sharedMaterials = new[] { skin };

        var troll = Prefab("Troll", typeof(ZNetView), typeof(Rigidbody), typeof(Humanoid), typeof(MonsterAI), typeof(LevelEffects));
        troll.layer = LayerMask.NameToLayer("character");
        var humanoid = troll.GetComponent<Humanoid>();
        humanoid.m_name = "$enemy_troll";
        humanoid.m_group = "troll";
        humanoid.m_health = 600f;
        humanoid.m_radius = 1.2f;
        // troll_punch is in both sets.
        humanoid.m_randomSets = new[]
        {
            new Humanoid.ItemSet { m_items = new[] { attacks["troll_groundslam"], attacks["troll_throw"], attacks["troll_punch"] } },
            new Humanoid.ItemSet { m_items = new[] { attacks["troll_log_swing_h"], attacks["troll_log_swing_v"], attacks["troll_punch"] } }
        };
        humanoid.m_deathEffects = new EffectList
        {
            m_effectPrefabs = new[]
            {
                new EffectList.EffectData { m_prefab = ragdoll, m_inheritParentRotation = true, m_inheritParentScale = true },
                new EffectList.EffectData { m_prefab = Prefab("vfx_troll_death") }
            }
        };
        var visual = Child(troll, "Visual", Vector3.zero);
        var body = Child(visual, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        body.sharedMaterials = new[] { skin, eyes };
        var distant = Child(visual, "Body_LOD1", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
        distant.sharedMaterials = new[] { skin };
        visual.AddComponent<LODGroup>().SetLODs(new[] { new LOD { renderers = new Renderer[] { body } }, new LOD { renderers = new Renderer[] { distant } } });
        var hips = Child(Child(visual, "Armature", Vector3.zero), "Hips", Vector3.up * 3f);
        var spine1 = Child(Child(hips, "Spine", Vector3.up), "Spine1", Vector3.up);
        Child(Child(spine1, "Neck", Vector3.up * 1.2f), "Head", Vector3.up * .6f);
        foreach (var (side, x) in new[] { ("Left", -1f), ("Right", 1f) })
        {
            var arm = Child(Child(spine1, side + "Shoulder", new Vector3(x, .8f, 0f)), side + "Arm", new Vector3(x * .4f, 0f, 0f));
            Child(Child(arm, side + "ForeArm", new Vector3(x * .2f, -1.1f, 0f)), side + "Hand", Vector3.down * 1.1f);
            var leg = Child(Child(hips, side + "UpLeg", new Vector3(x * .6f, 0f, 0f)), side + "Leg", Vector3.down * 1.4f);
            Child(leg, side + "Foot", Vector3.down * 1.3f);
        }

        var club = Prefab("Club");
        Visual(Child(Child(club, "attach", Vector3.zero), "model", Vector3.up), prop, new Vector3(.4f, 1.6f, .4f));
        var rage = Prefab("GoblinBrute_RageAttack", typeof(ItemDrop));
        rage.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack = new Attack { m_attackAnimation = "rage_attack", m_attackRange = 3f };
        foreach (var effect in new[] { "fx_goblinbrute_groundslam", "sfx_goblinbrute_clubhit", "sfx_goblinbrute_taunt" }) Prefab(effect);

        Prefab("Spawner_Troll", typeof(CreatureSpawner)).GetComponent<CreatureSpawner>().m_creaturePrefab = troll;
        var chest = Piece("TreasureChest_plains_stone", prop, typeof(Container));
        // A target on an inactive child, as on pieces whose parts are switched off.
        var hidden = Child(chest, "target", Vector3.zero);
        hidden.AddComponent<StaticTarget>();
        hidden.SetActive(false);
        Piece("piece_workbench", prop, typeof(WearNTear), typeof(CraftingStation));
        Piece("piece_cauldron", prop, typeof(WearNTear));
        Piece("fire_pit", prop, typeof(WearNTear), typeof(Fireplace));
        Piece("piece_chest_wood", prop, typeof(WearNTear), typeof(Container));
        foreach (var name in new[] { "hildir_tent", "goblin_bed", "rock4_forest", "rock4_coast", "stone_wall_4x2" })
            Scenery(name, prop);

        foreach (var name in new[] { "Coins", "Ruby", "AmberPearl", "Silver", "BlackMetalScrap", "Softtissue", "Carapace", "Sap", "Eitr", "YggdrasilWood", "Barley" })
            Prefab(name, typeof(ItemDrop));
        // Unity's Sprite has no public constructor and is made through Sprite.Create from a
        // texture. This stub instead builds a bare sprite that carries only a name, so the
        // trophy's icon holds no image.
        Prefab("TrophyFrostTroll", typeof(ItemDrop)).GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { new Sprite { name = "TrophyFrostTroll" } };
        var player = Prefab("Player", typeof(ZNetView), typeof(Rigidbody), typeof(Player));
        player.layer = LayerMask.NameToLayer("character");
        player.GetComponent<Rigidbody>().mass = 60f;
        player.GetComponent<Player>().m_health = 25f;
    }

    private static Material Material(string name, string texture, params string[] properties)
    {
        // Unity's Material has no constructor that takes a name, a texture and a list of property
        // names; a real material is made from a shader or copied from another material, and its
        // texture is then set through a property. Unity's Texture base class also cannot be
        // created directly with new.
        var material = new Material(name, new Texture { name = texture }, properties);
        Assets[name] = material;
        return material;
    }

    private static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(Container, false);
        foreach (var type in components) prefab.AddComponent(type);
        Prefabs[name] = prefab;
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = position;
        return child;
    }

    private static MeshRenderer Visual(GameObject target, Material material, Vector3 size)
    {
        target.AddComponent<MeshFilter>().sharedMesh = Box(target.name, size);
        var renderer = target.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { material };
        return renderer;
    }

    // A piece: a box visual, and a target creatures can attack.
    private static GameObject Piece(string name, Material material, params Type[] components)
    {
        var piece = Prefab(name, components);
        Visual(piece, material, new Vector3(2f, 1f, 1f));
        piece.AddComponent<StaticTarget>();
        return piece;
    }

    // Scenery with a detailed and a distant box and an LOD group between them.
    private static void Scenery(string name, Material material)
    {
        var scenery = Prefab(name);
        var near = Visual(Child(scenery, name + "_LOD0", Vector3.up), material, new Vector3(3f, 2f, 2.5f));
        var far = Visual(Child(scenery, name + "_LOD1", Vector3.up), material, new Vector3(3f, 2f, 2.5f));
        scenery.AddComponent<LODGroup>().SetLODs(new[] { new LOD { renderers = new Renderer[] { near } }, new LOD { renderers = new Renderer[] { far } } });
    }

    private static GameObject Item(string name, float range, float minimum)
    {
        var item = Prefab(name, typeof(ItemDrop));
        var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_aiAttackRange = range;
        shared.m_aiAttackRangeMin = minimum;
        shared.m_damages.m_blunt = 70f;
        return item;
    }

    private static Mesh Box(string name, Vector3 size)
    {
        var half = size * .5f;
        var corners = new Vector3[8];
        for (var index = 0; index < 8; index++)
            corners[index] = new Vector3((index & 1) == 0 ? -half.x : half.x, (index & 2) == 0 ? -half.y : half.y, (index & 4) == 0 ? -half.z : half.z);
        var mesh = new Mesh { name = name, vertices = corners };
        mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0, true);
        return mesh;
    }
}
