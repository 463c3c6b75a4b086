/*
 * Sweeps a six-sided tube along a chain of world-space points. Initialize must run before Render,
 * since Render, the highlight methods and ChangeMaterial use the mesh and renderer it stores.
 * Render rebuilds the triangle and UV buffers through RebuildTopology only when the point count
 * changes, then WriteRings overwrites every vertex and normal in this object's local space.
 * Highlight and Unhighlight set two shader values through a shared property block rather than
 * changing the material.
 */
using System.Collections.Generic;
using Velvinex.Core.Visual;
using UnityEngine;

namespace Velvinex.Unity;

/// <summary>
/// Draws one rope as a solid tube swept along the visual point chain.
///
/// The mesh is written in place every frame. The topology is built once per ring
/// count, so the per-frame cost is moving vertices, not allocating a mesh.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public sealed class RopeTubeView : MonoBehaviour
{
    private const int Sides = 6;
    private const float FullTurn = 2f * Mathf.PI;
    private static readonly int InteractableProperty = Shader.PropertyToID("_Interactable");
    private static readonly int EmissionColorProperty = Shader.PropertyToID("_EmissionColor");

    /// <summary>Above this alignment with up, the right axis is used as the reference.</summary>
    private const float NearlyVertical = 0.9f;

    /// <summary>
    /// Vertex, normal and UV lists hold Sides + 1 entries per ring, laid out ring after ring, and
    /// are reused between frames.
    /// </summary>
    private readonly List<Vector3> _vertices = new List<Vector3>();
    private readonly List<Vector3> _normals = new List<Vector3>();
    private readonly List<Vector2> _uvs = new List<Vector2>();
    private readonly List<int> _triangles = new List<int>();

    private Mesh _mesh;
    private MeshRenderer _renderer;
    private MaterialPropertyBlock _properties;
    private Color _highlightEmission;
    private float _radius;
    /// <summary>
    /// Starts at zero, so the first Render with at least two points builds the topology.
    /// </summary>
    private int _builtRings;

    public void Initialize(
        MeshFilter filter,
        MeshRenderer meshRenderer,
        Material material,
        float radius,
        Color highlightEmission)
    {
        _mesh = new Mesh
        {
            name = "RopeTubeView",
        };
        _mesh.MarkDynamic();
        filter.sharedMesh = _mesh;
        _renderer = meshRenderer;
        _renderer.sharedMaterial = material;
        _properties = new MaterialPropertyBlock();
        _highlightEmission = highlightEmission;
        _radius = radius;
    }

    public void Render(IReadOnlyList<System.Numerics.Vector3> points)
    {
        // With fewer than two points the mesh keeps whatever it last drew.
        if (points.Count < 2)
        {
            return;
        }

        // A change in point count, for example 10 to 11, rebuilds indices and UVs before vertices
        // are written.
        if (points.Count != _builtRings)
        {
            RebuildTopology(points.Count);
        }

        WriteRings(points);
        _mesh.SetVertices(_vertices);
        _mesh.SetNormals(_normals);
        // The vertices move every frame, so the bounds are refreshed to keep culling in step with
        // the drawn tube.
        _mesh.RecalculateBounds();
    }

    public void Highlight()
    {
        ApplyHighlight(1f, _highlightEmission);
    }

    public void Unhighlight()
    {
        ApplyHighlight(0f, Color.black);
    }

    public void ChangeMaterial(Material material)
    {
        _renderer.sharedMaterial = material;
    }

    /// <summary>
    /// The mesh made in Initialize is not destroyed with the object.
    /// </summary>
    private void OnDestroy()
    {
        Destroy(_mesh);
    }

    private void ApplyHighlight(float interactable, Color emission)
    {
        // The block is read back first so any other values already on the renderer survive.
        _renderer.GetPropertyBlock(_properties);
        _properties.SetFloat(InteractableProperty, interactable);
        _properties.SetColor(EmissionColorProperty, emission);
        _renderer.SetPropertyBlock(_properties);
    }

    /// <summary>
    /// Every ring gets one vertex more than it has sides, so the seam carries its
    /// own texture coordinate.
    /// </summary>
    private void RebuildTopology(int rings)
    {
        _builtRings = rings;
        _triangles.Clear();
        _uvs.Clear();
        _vertices.Clear();
        _normals.Clear();
        for (int ring = 0; ring < rings; ring++)
        {
            for (int side = 0; side <= Sides; side++)
            {
                // V equals the ring index, so the texture repeats once per link along the tube.
                _uvs.Add(new Vector2(side / (float)Sides, ring));
                _vertices.Add(Vector3.zero);
                _normals.Add(Vector3.up);
            }
        }

        const int stride = Sides + 1;
        // Each pair of neighbouring rings yields two triangles per side; three rings give 21
        // vertices and 24 triangles.
        for (int ring = 0; ring < rings - 1; ring++)
        {
            for (int side = 0; side < Sides; side++)
            {
                int current = ring * stride + side;
                int ahead = current + stride;
                _triangles.Add(current);
                _triangles.Add(ahead);
                _triangles.Add(current + 1);
                _triangles.Add(current + 1);
                _triangles.Add(ahead);
                _triangles.Add(ahead + 1);
            }
        }

        // Clearing first keeps the mesh from holding old indices while the vertex count shrinks.
        _mesh.Clear();
        _mesh.SetVertices(_vertices);
        _mesh.SetNormals(_normals);
        _mesh.SetUVs(0, _uvs);
        _mesh.SetTriangles(_triangles, 0);
    }

    private void WriteRings(IReadOnlyList<System.Numerics.Vector3> points)
    {
        const int stride = Sides + 1;
        Vector3 previousBasis = Vector3.zero;
        for (int ring = 0; ring < points.Count; ring++)
        {
            Vector3 center = transform.InverseTransformPoint(points[ring].ToUnity());
            Vector3 tangent = Tangent(points, ring);
            // Each basis is the previous one projected onto the plane across the new tangent, so
            // the rings do not spin as the rope bends.
            Vector3 basis = ring == 0
                ? Perpendicular(tangent)
                : Vector3.ProjectOnPlane(previousBasis, tangent).normalized;
            // A projection that collapses, when the tangent lines up with the previous basis,
            // falls back to a fresh perpendicular.
            if (basis.sqrMagnitude < Mathf.Epsilon)
            {
                basis = Perpendicular(tangent);
            }

            previousBasis = basis;
            Vector3 third = Vector3.Cross(tangent, basis);
            for (int side = 0; side <= Sides; side++)
            {
                // The last side reaches a full turn, landing on side zero's position to close the
                // seam.
                float angle = side / (float)Sides * FullTurn;
                Vector3 outward = basis * Mathf.Cos(angle) + third * Mathf.Sin(angle);
                _vertices[ring * stride + side] = center + outward * _radius;
                _normals[ring * stride + side] = outward;
            }
        }
    }

    /// <summary>
    /// Central difference with one-sided ends.
    /// </summary>
    private Vector3 Tangent(IReadOnlyList<System.Numerics.Vector3> points, int index)
    {
        int before = Mathf.Max(index - 1, 0);
        int after = Mathf.Min(index + 1, points.Count - 1);
        // Points arrive in world space, so the direction is taken into local space to match the
        // ring centers.
        Vector3 direction = transform.InverseTransformDirection((points[after] - points[before]).ToUnity());
        return direction.sqrMagnitude < Mathf.Epsilon ? Vector3.up : direction.normalized;
    }

    private Vector3 Perpendicular(Vector3 tangent)
    {
        // Near-vertical tangents switch to the right axis so the cross product never works on
        // nearly parallel vectors.
        Vector3 reference = Mathf.Abs(Vector3.Dot(tangent, Vector3.up)) > NearlyVertical
            ? Vector3.right
            : Vector3.up;
        return Vector3.Cross(tangent, reference).normalized;
    }
}
