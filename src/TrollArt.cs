/*
 * Reads custom binary meshes from the mod's folder and builds renderers from them with vanilla
 * materials. Each mesh and material is loaded once and cached, so every troll, wall and arch
 * shares the same objects. Armor hangs mesh pieces on a troll's bones and adds them to its LOD
 * group. SetCharcoalSkin swaps the troll skin for a grey copy and adds TrollSkinTone to keep it
 * grey. TrollClubArt copies the vanilla club's visible meshes into a troll's hand through
 * Strongholds.PlaceVisual.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Solrenia.SilverTrolls;

// Loads the mod's mesh files and dresses troll models and camp pieces with them.
internal sealed class TrollArt
{
    // Vanilla materials selected by index in the mesh files.
    private static readonly string[] VanillaMaterials =
    [
        "IronArmorChest_mat", "AbominationArmor", "helmet_iron_mat", "stonewall", "stake"
    ];

    /// <summary>
    /// Name given to each charcoal copy of a troll skin material.
    /// </summary>
    internal const string CharcoalSkinMaterial = "Silver Troll charcoal skin";

    /// <summary>
    /// Folder that holds the key.mesh files.
    /// </summary>
    private readonly string path;

    /// <summary>
    /// Cache of loaded meshes and their submesh materials, keyed by file name without extension.
    /// </summary>
    private readonly Dictionary<string, (Mesh mesh, Material[] materials)> assets = new();

    /// <summary>
    /// Cache of resolved materials, keyed by the selector read from the mesh files.
    /// </summary>
    private readonly Dictionary<int, Material> materials = new();

    /// <summary>
    /// Maps each source skin material to its charcoal copy. Every troll that uses the same source
    /// material shares one copy.
    /// </summary>
    private readonly Dictionary<Material, Material> charcoalSkin = new();

    internal TrollArt(string path) => this.path = path;

    // Replaces the troll skin material with one shared charcoal material.
    internal void SetCharcoalSkin(GameObject model)
    {
        foreach (var renderer in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            var materials = renderer.sharedMaterials;
            var changed = false;
            for (var index = 0; index < materials.Length; index++)
            {
                var source = materials[index];
                // Only material slots whose main texture is named troll_diffuse are replaced.
                // Other slots keep their materials.
                if (!source || !source.mainTexture || source.mainTexture.name != "troll_diffuse") continue;
                if (!this.charcoalSkin.TryGetValue(source, out var skin))
                {
                    skin = new Material(source) { name = CharcoalSkinMaterial };
                    skin.color = new Color(0.38f, 0.38f, 0.38f, 1f);
                    if (skin.HasProperty("_Saturation")) skin.SetFloat("_Saturation", -1f);
                    if (skin.HasProperty("_Glossiness")) skin.SetFloat("_Glossiness", 0.12f);
                    if (skin.HasProperty("_Smoothness")) skin.SetFloat("_Smoothness", 0.12f);
                    this.charcoalSkin.Add(source, skin);
                }
                materials[index] = skin;
                changed = true;
            }
            if (!changed) continue;
            // The edited array has to be assigned back for the change to take effect, because
            // sharedMaterials returns a copy.
            renderer.sharedMaterials = materials;
            // Only renderers that had a slot replaced get TrollSkinTone.
            renderer.gameObject.AddComponent<TrollSkinTone>();
        }
    }

    // Attaches armour plates to the skeleton and adds them to every LOD.
    internal void Armor(GameObject troll)
    {
        var root = troll.transform;
        var armature = root.Find("Visual/Armature");
        var transforms = new Dictionary<string, Transform>();
        // TryAdd keeps the first bone found for a name. A missing Spine1, Head, ForeArm, Hand, Leg
        // or Foot bone makes the indexers below throw.
        foreach (var transform in armature.GetComponentsInChildren<Transform>(true)) transforms.TryAdd(transform.name, transform);
        var spine = transforms["Spine1"];
        var head = transforms["Head"];
        var orientation = root.rotation;
        // The cuirass and browcap positions are given in the troll root's local space and turned
        // into world points, which makes them follow the troll's current pose.
        var addedRenderers = new List<Renderer>
        {
            Mount("cuirass", spine, root.TransformPoint(new Vector3(0, 4.28f, .48f)), orientation * Quaternion.Euler(4f, 0f, 0f), new Vector3(4.34f, 3.05f, 3.17f)),
            Mount("browcap", head, root.TransformPoint(new Vector3(0, 6.94f, 1.09f)), orientation * Quaternion.Euler(4f, 0f, 0f), new Vector3(1.91f, 1.13f, 2.15f))
        };
        foreach (var side in new[] { "Left", "Right" })
        {
            // Bracers are placed 53% of the way from forearm to hand, and 48% of the way from leg
            // to foot, each pushed outward along the troll's facing.
            addedRenderers.Add(MountBetween("bracer", transforms[side + "ForeArm"], transforms[side + "Hand"], root.forward, .53f, .28f, new Vector3(1.26f, 1.2f, 1.42f)));
            addedRenderers.Add(MountBetween("bracer", transforms[side + "Leg"], transforms[side + "Foot"], root.forward, .48f, .23f, new Vector3(1.14f, 1.2f, 1.28f)));
        }

        var lodGroup = troll.GetComponentInChildren<LODGroup>(true);
        if (!lodGroup) return;
        var lods = lodGroup.GetLODs();
        // The new renderers are appended to every LOD level, so the LOD group handles them the
        // same way as the body at every distance.
        for (var index = 0; index < lods.Length; index++)
        {
            var renderers = new List<Renderer>(lods[index].renderers);
            renderers.AddRange(addedRenderers);
            lods[index].renderers = renderers.ToArray();
        }
        lodGroup.SetLODs(lods);
        lodGroup.RecalculateBounds();
    }

    /// <summary>
    /// The up direction points from end back to start along the limb. Outward is the troll's
    /// forward with the limb component removed, so the plate faces out from the limb.
    /// </summary>
    private Renderer MountBetween(string key, Transform start, Transform end, Vector3 forward, float offset, float padding, Vector3 size)
    {
        var up = (start.position - end.position).normalized;
        var outward = Vector3.ProjectOnPlane(forward, up).normalized;
        // Offset is a fraction of the way from start to end, and padding is a distance in world
        // units along outward.
        var position = Vector3.Lerp(start.position, end.position, offset) + outward * padding;
        var rotation = Quaternion.LookRotation(outward, up);
        return Mount(key, start, position, rotation, size);
    }

    /// <summary>
    /// The local scale is the requested size divided by the parent's world scale, so the world size
    /// is close to size. A bone at world scale 2 turns a width of 4.34 into a local 2.17.
    /// </summary>
    private Renderer Mount(string key, Transform parent, Vector3 worldPosition, Quaternion worldRotation, Vector3 size)
    {
        var armor = MeshObject(key, parent, Vector3.zero, Quaternion.identity, size);
        armor.transform.SetPositionAndRotation(worldPosition, worldRotation);
        var parentScale = parent.lossyScale;
        armor.transform.localScale = new Vector3(size.x / parentScale.x, size.y / parentScale.y, size.z / parentScale.z);
        return armor.GetComponent<MeshRenderer>();
    }

    /// <summary>
    /// The mesh and materials come from the shared cache. Position, rotation and size are local to
    /// parent.
    /// </summary>
    internal GameObject MeshObject(string key, Transform parent, Vector3 position, Quaternion rotation, Vector3 size)
    {
        var (mesh, materials) = Load(key);
        var root = new GameObject(key);
        root.transform.SetParent(parent, false);
        root.transform.SetLocalPositionAndRotation(position, rotation);
        root.transform.localScale = size;
        root.AddComponent<MeshFilter>().sharedMesh = mesh;
        root.AddComponent<MeshRenderer>().sharedMaterials = materials;
        return root;
    }

    /// <summary>
    /// The file holds a header word and the vertex and submesh counts. Each vertex follows as
    /// position, normal and UV (eight floats). Then, for each submesh, there is a material
    /// selector, an index count and that many indices.
    /// </summary>
    private (Mesh mesh, Material[] materials) Load(string key)
    {
        if (this.assets.TryGetValue(key, out var cached)) return cached;
        using var stream = File.OpenRead(Path.Combine(this.path, key + ".mesh"));
        using var reader = new BinaryReader(stream);
        if (reader.ReadUInt32() != 0x324D5453U) throw new InvalidDataException("Invalid Silver Trolls mesh header for " + key + ".");
        var vertexCount = reader.ReadInt32();
        var submeshCount = reader.ReadInt32();

        // There must be between 3 and 60000 vertices, and no more submeshes than there are vanilla
        // material names (five).
        if (vertexCount < 3 || vertexCount > 60000 || submeshCount < 1 || submeshCount > VanillaMaterials.Length)
        {
            throw new InvalidDataException("Invalid Silver Trolls mesh size for " + key + ".");
        }
        var vertices = new Vector3[vertexCount];
        var normals = new Vector3[vertexCount];
        var uvs = new Vector2[vertexCount];
        for (var index = 0; index < vertexCount; index++)
        {
            vertices[index] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            normals[index] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
            uvs[index] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
        }
        var mesh = new Mesh
        {
            name = key,
            vertices = vertices,
            normals = normals,
            uv = uvs,
            subMeshCount = submeshCount
        };
        var submeshMaterials = new Material[submeshCount];
        for (var submesh = 0; submesh < submeshCount; submesh++)
        {
            submeshMaterials[submesh] = this.GetVanillaMaterial(reader.ReadInt32());
            var indexCount = reader.ReadInt32();

            // An index count must be a positive multiple of 3, no more than 180000, and must fit
            // in the bytes left at four bytes per index.
            if (indexCount < 3 || indexCount > 180000 || indexCount % 3 != 0 || stream.Length - stream.Position < indexCount * 4L)
            {
                throw new InvalidDataException("Invalid Silver Trolls triangle count for " + key + ".");
            }
            var indexes = new int[indexCount];
            for (var index = 0; index < indexCount; index++) indexes[index] = reader.ReadInt32();
            mesh.SetTriangles(indexes, submesh, false);
        }
        // A file with bytes left after the last submesh is rejected.
        if (stream.Position != stream.Length) throw new InvalidDataException("Unexpected trailing data in Silver Trolls mesh " + key + ".");
        mesh.RecalculateBounds();
        mesh.RecalculateTangents();
        // Passing true frees the CPU copy, so the mesh cannot be read or edited afterwards.
        mesh.UploadMeshData(true);
        this.assets.Add(key, (mesh, submeshMaterials));
        return (mesh, submeshMaterials);
    }

    /// <summary>
    /// Resolves a selector to a vanilla material by name. Ids 0 and 2 get tinted copies, and every
    /// other id returns the vanilla material itself.
    /// </summary>
    private Material GetVanillaMaterial(int id)
    {
        if (this.materials.TryGetValue(id, out var cached)) return cached;
        if (id < 0 || id >= VanillaMaterials.Length) throw new InvalidDataException($"Unknown vanilla material selector {id}.");
        var name = VanillaMaterials[id];

        var source = PrefabManager.Cache.GetPrefab<Material>(name);
        // A material that is missing or has no main texture throws and stops the mesh load.
        if (!source || !source.mainTexture) throw new InvalidOperationException("Vanilla texture material '" + name + "' is unavailable.");
        Material material = source;

        // The two metal materials get a slightly silver-tinted copy.
        if (id is 0 or 2)
        {
            material = new Material(source) { name = "Silver Trolls " + source.name };
            // Green and blue above 1 shift the tint slightly toward blue-white.
            if (material.HasProperty("_Color")) material.SetColor("_Color", new Color(1.0f, 1.03f, 1.08f));
        }
        this.materials.Add(id, material);
        return material;
    }
}

// Keeps the vanilla club model and hangs copies of it in troll hands.
internal sealed class TrollClubArt
{
    /// <summary>
    /// The club model whose visible meshes are copied into each troll's hand.
    /// </summary>
    private readonly GameObject model;

    internal TrollClubArt(Transform? model)
    {
        // A missing model stops registration, as a missing prefab does.
        if (!model) throw new InvalidOperationException("Missing Valheim club model Club/attach/model.");
        this.model = model!.gameObject;
    }

    // The copy is 2.5 times the model's size, so it fits a troll's grip.
    internal Transform Mount(Transform hand) =>
        Strongholds.PlaceVisual(this.model, "Silver Troll club", hand, Vector3.zero, Quaternion.identity, 2.5f, false);
}

// Keeps the charcoal tone: the game tints each creature's renderer per level through its property
// block after it is made, which would bring the vanilla colour back.
internal sealed class TrollSkinTone : MonoBehaviour
{
    /// <summary>
    /// Runs once on the renderer after it is created.
    /// </summary>
    private void Start()
    {
        var renderer = this.GetComponent<Renderer>();
        var block = new MaterialPropertyBlock();
        // The block's other values, such as the level's hue, are kept.
        renderer.GetPropertyBlock(block);
        // A saturation of -1 in the property block keeps the skin grey even after the level tint
        // is applied.
        block.SetFloat("_Saturation", -1f);
        renderer.SetPropertyBlock(block);
    }
}
