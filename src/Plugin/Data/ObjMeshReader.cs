/*
 * Parses OBJ text one line at a time into a Unity mesh. Position, texcoord and normal lines fill
 * raw lists in file order. A material line switches the submesh that later faces go to, using
 * SubmeshOf. Each face line goes through AddFace, which turns its three corner tokens into vertex
 * indices with Corner. Corner builds one output vertex per distinct corner token, and caches it in
 * a dictionary shared across the whole read. Once the text ends, the collected vertices, UVs,
 * normals and per-submesh triangle lists are copied into a new Mesh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Velvinex.Plugin.Data;

/// <summary>
/// Reads a triangulated OBJ text into a mesh with one submesh per group of materials: a
/// line naming the material maps the faces that follow it onto that submesh.
/// </summary>
public sealed class ObjMeshReader
{
    /// <summary>
    /// Used with RemoveEmptyEntries, so runs of spaces collapse into one split, but tabs are not
    /// treated as separators.
    /// </summary>
    private const char Separator = ' ';
    private const char IndexSeparator = '/';
    private const string PositionTag = "v";
    private const string TexcoordTag = "vt";
    private const string NormalTag = "vn";
    private const string FaceTag = "f";
    private const string MaterialTag = "usemtl";
    /// <summary>
    /// A face line must carry exactly this many corner tokens after its tag, or AddFace throws.
    /// </summary>
    private const int TriangleCorners = 3;

    /// <param name="submeshMaterials">
    /// Per submesh: the material names whose group belongs to it.
    /// </param>
    public Mesh Read(string text, string name, IReadOnlyList<string[]> submeshMaterials)
    {
        var rawPositions = new List<Vector3>();
        var rawTexcoords = new List<Vector2>();
        var rawNormals = new List<Vector3>();
        var vertices = new List<Vector3>();
        var uvs = new List<Vector2>();
        var vertexNormals = new List<Vector3>();
        // Keyed by the corner token exactly as written, so a "3/1/2" repeated in another face
        // reuses one vertex, while "3/1/2" and "3/2/2" make two vertices that share a position.
        var corners = new Dictionary<string, int>();
        // Index-aligned with submeshMaterials; an empty submeshMaterials leaves current at -1, so
        // the first face line would index out of range.
        var triangles = new List<int>[submeshMaterials.Count];
        for (var i = 0; i < triangles.Length; i++)
        {
            triangles[i] = new List<int>();
        }
        // A part that names no material rides in the last submesh.
        var current = submeshMaterials.Count - 1;

        using (var lines = new StringReader(text))
        {
            string? line;
            while ((line = lines.ReadLine()) != null)
            {
                // Tags outside the switch, such as comments, object or smoothing lines, match no
                // case and are skipped.
                var parts = line.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                switch (parts[0])
                {
                    case PositionTag:
                        // Negating X mirrors the model; normals below get the same flip, and
                        // AddFace reverses winding to match.
                        rawPositions.Add(new Vector3(-Number(parts[1]), Number(parts[2]), Number(parts[3])));
                        break;
                    case TexcoordTag:
                        // Only u and v are read; a third texcoord component is ignored.
                        rawTexcoords.Add(new Vector2(Number(parts[1]), Number(parts[2])));
                        break;
                    case NormalTag:
                        rawNormals.Add(new Vector3(-Number(parts[1]), Number(parts[2]), Number(parts[3])));
                        break;
                    case MaterialTag:
                        // A material name no submesh lists falls back to the last submesh, the
                        // same as faces before any material line.
                        current = SubmeshOf(parts[1], submeshMaterials);
                        break;
                    case FaceTag:
                        // Corners index the raw lists as filled so far, so a face must come after
                        // the data it references.
                        AddFace(parts, triangles[current], corners, rawPositions, rawTexcoords, rawNormals,
                            vertices, uvs, vertexNormals);
                        break;
                }
            }
        }

        var mesh = new Mesh { name = name };
        // Corner adds exactly one entry to each of these three lists, so they always have equal
        // lengths.
        mesh.SetVertices(vertices);
        mesh.SetUVs(0, uvs);
        mesh.SetNormals(vertexNormals);
        // Set before SetTriangles, because Unity rejects a submesh index at or beyond
        // subMeshCount.
        mesh.subMeshCount = triangles.Length;
        for (var i = 0; i < triangles.Length; i++)
        {
            mesh.SetTriangles(triangles[i], i);
        }
        // Callers such as CarabinerModel read mesh.bounds right after, so the bounds must match
        // the final vertices.
        mesh.RecalculateBounds();
        return mesh;
    }

    private void AddFace(string[] parts, List<int> triangles, Dictionary<string, int> corners,
        List<Vector3> positions, List<Vector2> texcoords, List<Vector3> normals,
        List<Vector3> vertices, List<Vector2> uvs, List<Vector3> vertexNormals)
    {
        // The parts include the tag, so "f 1 2 3" has four; a quad "f 1 2 3 4" has five and
        // throws, reporting 4 corners.
        if (parts.Length != TriangleCorners + 1)
            throw new InvalidDataException(
                $"{nameof(ObjMeshReader)}: only triangles are supported, got {parts.Length - 1} corners");

        var a = Corner(parts[1], corners, positions, texcoords, normals, vertices, uvs, vertexNormals);
        var b = Corner(parts[2], corners, positions, texcoords, normals, vertices, uvs, vertexNormals);
        var c = Corner(parts[3], corners, positions, texcoords, normals, vertices, uvs, vertexNormals);
        // Mirroring X flips the winding, so the corners are added in reverse order.
        triangles.Add(a);
        triangles.Add(c);
        triangles.Add(b);
    }

    private int Corner(string corner, Dictionary<string, int> corners,
        List<Vector3> positions, List<Vector2> texcoords, List<Vector3> normals,
        List<Vector3> vertices, List<Vector2> uvs, List<Vector3> vertexNormals)
    {
        if (corners.TryGetValue(corner, out var index)) return index;

        // "5//2" splits to ["5","","2"]: position 5, an empty UV slot giving Vector2.zero, normal
        // 2; a bare "5" also gets Vector3.up as its normal.
        var indices = corner.Split(IndexSeparator);
        index = vertices.Count;
        // OBJ indices are 1-based, so "1" picks rawPositions[0]; a negative relative index ends up
        // out of range and throws.
        vertices.Add(positions[int.Parse(indices[0], CultureInfo.InvariantCulture) - 1]);
        uvs.Add(indices.Length > 1 && indices[1].Length > 0
            ? texcoords[int.Parse(indices[1], CultureInfo.InvariantCulture) - 1]
            : Vector2.zero);
        vertexNormals.Add(indices.Length > 2 && indices[2].Length > 0
            ? normals[int.Parse(indices[2], CultureInfo.InvariantCulture) - 1]
            : Vector3.up);
        // Cached after creation, so the next face with the same token gets this index back.
        corners[corner] = index;
        return index;
    }

    private int SubmeshOf(string material, IReadOnlyList<string[]> submeshMaterials)
    {
        for (var s = 0; s < submeshMaterials.Count; s++)
        {
            // Exact, case-sensitive match; when two submeshes list the same name, the lower index
            // wins.
            if (Array.IndexOf(submeshMaterials[s], material) >= 0) return s;
        }
        return submeshMaterials.Count - 1;
    }

    private float Number(string text)
    {
        // Invariant culture makes "0.5" parse the same on systems whose decimal separator is a
        // comma.
        return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
    }
}
