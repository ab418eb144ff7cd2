// Stand-in for the Unity engine's assets and rendering components (UnityEngine): meshes,
// materials, textures, sprites, renderers and LOD groups. There is no GPU: what would be drawn is
// only kept, so the mod's code can build it and the host can read it back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] positions = Array.Empty<Vector3>();
        private List<int>[] submeshes = { new() };

        public Vector3[] vertices
        {
            get => positions;
            set
            {
                positions = value;
                RecalculateBounds();
            }
        }

        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Vector2[] uv { get; set; } = Array.Empty<Vector2>();
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get => submeshes.Length;
            set
            {
                var resized = new List<int>[value];
                for (var index = 0; index < value; index++) resized[index] = index < submeshes.Length ? submeshes[index] : new List<int>();
                submeshes = resized;
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        /// <summary>
        /// The channel argument is ignored: every call writes uv, where Unity writes the given UV
        /// channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (triangles.Any(index => index < 0 || index >= positions.Length))
                throw new ArgumentException($"Mesh {name}: triangle index out of range.");
            submeshes[submesh] = triangles.ToList();
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => submeshes[submesh].ToArray();

        public void RecalculateBounds()
        {
            if (positions.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = positions.Aggregate(Vector3.Min), max = positions.Aggregate(Vector3.Max);
            bounds = new Bounds { center = (min + max) * .5f, extents = (max - min) * .5f };
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[positions.Length];
            foreach (var triangles in submeshes)
                for (var index = 0; index + 2 < triangles.Count; index += 3)
                {
                    int a = triangles[index], b = triangles[index + 1], c = triangles[index + 2];
                    var face = Vector3.Cross(positions[b] - positions[a], positions[c] - positions[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            normals = sums.Select(sum => sum.normalized).ToArray();
        }

        // Tangents and the GPU upload only matter to a renderer, which the stand-in has not.
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class Texture : Object { }

    public sealed class Sprite : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new();

        /// <summary>A shader's material with the properties the shader declares.</summary>
        public Material(string name, Texture mainTexture, params string[] shaderProperties)
        {
            this.name = name;
            this.mainTexture = mainTexture;
            foreach (var property in shaderProperties) properties[property] = 0f;
        }

        public Material(Material source)
        {
            name = source.name;
            mainTexture = source.mainTexture;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Texture mainTexture { get; set; }

        public Color color { set => SetColor("_Color", value); }

        public bool HasProperty(string name) => properties.ContainsKey(name);
        /// <summary>
        /// Setting a property the shader lacks adds it here, so HasProperty answers true
        /// afterwards; in Unity HasProperty answers from the shader alone.
        /// </summary>
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetColor(string name, Color value) => properties[name] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        internal Dictionary<string, float> floats = new();
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out var value) ? value : 0f;
    }

    public class Renderer : Component
    {
        private Material[] materials = Array.Empty<Material>();
        private Dictionary<string, float> block = new();

        public Material[] sharedMaterials
        {
            get => (Material[])materials.Clone();
            set => materials = (Material[])value.Clone();
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.floats = new Dictionary<string, float>(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = new Dictionary<string, float>(properties.floats);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        private LOD[] lods = Array.Empty<LOD>();

        // As in the engine, the caller gets a copy and changes nothing until SetLODs.
        public LOD[] GetLODs() => Copy(lods);
        public void SetLODs(LOD[] value) => lods = Copy(value);
        private static LOD[] Copy(LOD[] value) => value.Select(lod => new LOD { renderers = (Renderer[])lod.renderers.Clone() }).ToArray();

        // Culling bounds only matter to a renderer.
        public void RecalculateBounds() { }
    }
}
