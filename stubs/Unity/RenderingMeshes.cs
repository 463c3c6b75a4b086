// Stand-in for Unity's meshes and renderers (UnityEngine.Mesh, MeshFilter, Renderer, MeshRenderer,
// SkinnedMeshRenderer): nothing is drawn; meshes and renderers hold what they are given, bounds are computed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private readonly Dictionary<int, Vector2[]> _uvs = new Dictionary<int, Vector2[]>();
        private readonly List<int[]> _submeshes = new List<int[]> { Array.Empty<int>() };

        /// <summary>Copies in and out, as Unity's array properties do.</summary>
        public Vector3[] vertices
        {
            get => (Vector3[])_vertices.Clone();
            set => AssignVertices(value);
        }

        public Vector3[] normals => (Vector3[])_normals.Clone();

        /// <summary>Bounds of the vertices as of the last RecalculateBounds or SetTriangles.</summary>
        public Bounds bounds { get; private set; }

        /// <summary>Growing adds empty submeshes; shrinking drops the last ones.</summary>
        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                if (value < 0)
                {
                    Debug.LogError("Mesh.subMeshCount can't be negative");
                    return;
                }

                while (_submeshes.Count < value) _submeshes.Add(Array.Empty<int>());
                if (_submeshes.Count > value) _submeshes.RemoveRange(value, _submeshes.Count - value);
            }
        }

        /// <summary>A hint for uploading a mesh that changes often; there is no upload here.</summary>
        public void MarkDynamic()
        {
        }

        public void SetVertices(List<Vector3> inVertices) => AssignVertices(inVertices.ToArray());

        public void SetNormals(List<Vector3> inNormals)
        {
            if (inNormals.Count != _vertices.Length)
            {
                Debug.LogError($"Mesh.SetNormals: {inNormals.Count} normals for {_vertices.Length} vertices");
                return;
            }

            _normals = inNormals.ToArray();
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (uvs.Count != _vertices.Length)
            {
                Debug.LogError($"Mesh.SetUVs: {uvs.Count} uvs for {_vertices.Length} vertices");
                return;
            }

            _uvs[channel] = uvs.ToArray();
        }

        /// <summary>Refused, with an error, when the count is not a multiple of three or an index is no vertex.</summary>
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= _submeshes.Count)
            {
                Debug.LogError($"Mesh.SetTriangles: submesh {submesh} out of range ({_submeshes.Count} submeshes)");
                return;
            }

            if (triangles.Count % 3 != 0)
            {
                Debug.LogError($"Mesh.SetTriangles: {triangles.Count} indices is not a whole number of triangles");
                return;
            }

            foreach (int index in triangles)
            {
                if (index < 0 || index >= _vertices.Length)
                {
                    Debug.LogError($"Mesh.SetTriangles: index {index} out of range ({_vertices.Length} vertices)");
                    return;
                }
            }

            _submeshes[submesh] = triangles.ToArray();
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh >= 0 && submesh < _submeshes.Count) return (int[])_submeshes[submesh].Clone();
            Debug.LogError($"Mesh.GetTriangles: submesh {submesh} out of range ({_submeshes.Count} submeshes)");
            return Array.Empty<int>();
        }

        /// <summary>Empties vertices, their attributes and every submesh's triangles; the submesh count stays.</summary>
        public void Clear()
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _uvs.Clear();
            for (int i = 0; i < _submeshes.Count; i++) _submeshes[i] = Array.Empty<int>();
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }

            Vector3 min = _vertices[0];
            Vector3 max = _vertices[0];
            foreach (Vector3 v in _vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }

            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>A new vertex count drops the attributes that no longer match it.</summary>
        private void AssignVertices(Vector3[] value)
        {
            value ??= Array.Empty<Vector3>();
            if (value.Length != _vertices.Length)
            {
                if (_normals.Length != value.Length) _normals = Array.Empty<Vector3>();
                foreach (int channel in new List<int>(_uvs.Keys))
                    if (_uvs[channel].Length != value.Length) _uvs.Remove(channel);
            }

            _vertices = (Vector3[])value.Clone();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        // Replaced, never changed in place, so a copy made by Instantiate keeps its own values.
        private ShaderValues _block = new ShaderValues();

        public bool enabled { get; set; } = true;

        /// <summary>
        /// No camera draws here, so a renderer counts as seen while it is enabled on an active object.
        /// </summary>
        public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

        /// <summary>The first material; setting it replaces the first slot only.</summary>
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                var materials = _materials.Length > 0 ? (Material[])_materials.Clone() : new Material[1];
                materials[0] = value;
                _materials = materials;
            }
        }

        /// <summary>Copies in and out, as in Unity.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        /// <summary>Fills the block with the values last given to SetPropertyBlock, replacing what it held.</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Values.CopyFrom(_block);
        }

        /// <summary>Keeps a copy of the block's values; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            var block = new ShaderValues();
            if (properties != null) block.CopyFrom(properties.Values);
            _block = block;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Transform[] _bones = Array.Empty<Transform>();

        /// <summary>Copies in and out, as in Unity.</summary>
        public Transform[] bones
        {
            get => (Transform[])_bones.Clone();
            set => _bones = value == null ? Array.Empty<Transform>() : (Transform[])value.Clone();
        }
    }
}
