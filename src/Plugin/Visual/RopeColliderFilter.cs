using System;
using System.Collections.Generic;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// which colliders the rope passes through (the luggage chests and the scout cannon)
/// and which shell it rests on: the top of hanging bridges, the round crown of trees
/// and the flat top of thin floors
public sealed class RopeColliderFilter : IColliderFilter
{
    private const string LeavesMarker = "Leaves";

    // a floor is a thin box: below THIS fraction of its longest side it is a slab,
    // a blocking wall or pillar is thicker and gets none

    private const float SlabRatio = 1f / 3f;

    private static readonly string[] FloorMarkers = { "Floor", "maze" };

    /// <summary>
    /// answers are cached by instance id until Clear, so a collider keeps its first answer even if
    /// its parents change
    /// </summary>
    private readonly Dictionary<int, bool> _known = new();
    private readonly Dictionary<int, ShellShape> _shells = new();

    public bool Ignores (Collider collider)
    {
        var id = collider.GetInstanceID();
        if (_known.TryGetValue(id, out var ignored)) return ignored;

        // the parent search makes any collider under a chest or the cannon count
        ignored = IsChest(collider) || collider.GetComponentInParent<ScoutCannon>() != null;
        _known[id] = ignored;
        return ignored;
    }

    public ShellShape ShellOf (Collider collider)
    {
        var id = collider.GetInstanceID();
        if (_shells.TryGetValue(id, out var shape)) return shape;

        shape = Classify(collider);
        _shells[id] = shape;
        return shape;
    }

    public void Clear ()
    {
        _known.Clear();
        _shells.Clear();
    }

    private ShellShape Classify (Collider collider)
    {
        // bridges are tested first, so a convex or non-mesh bridge collider still rests the rope
        // on top; every other shell needs a non-convex mesh
        if (IsHangingBridge(collider)) return ShellShape.Top;

        if (collider is not MeshCollider mesh || mesh.convex) return ShellShape.None;

        // leaves win over floor names, so a leaf mesh named like a floor is Round
        if (IsLeafCrown(collider.GetComponent<Renderer>())) return ShellShape.Round;

        if (!IsFloorName(collider.name) || !IsThin(collider.bounds)) return ShellShape.None;
        return ShellShape.Slab;
    }

    /// a breakable bridge, or a jungle vine of the kind a body may stand on
    private bool IsHangingBridge (Collider collider) =>
        collider.GetComponentInParent<BreakableBridge>() != null ||
        collider.GetComponentInParent<JungleVine>() is { colliderType: JungleVine.ColliderType.Stand };

    private bool IsFloorName (string name)
    {
        foreach (var marker in FloorMarkers)
            if (name.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    private bool IsThin (Bounds bounds)
    {
        var size = bounds.size;
        var thinnest = Mathf.Min(size.x, Mathf.Min(size.y, size.z));
        var biggest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        // collider.bounds is the world axis-aligned box; e.g. 10 × 0.5 × 8 gives 0.5 < 10 / 3 ≈
        // 3.33, a slab, while 4 × 3 × 4 gives 3, not below 1.33
        return thinnest < biggest * SlabRatio;
    }

    /// a tree crown: a renderer whose material is named as leaves
    private bool IsLeafCrown (Renderer renderer) =>
        renderer != null &&
        renderer.sharedMaterial != null &&
        renderer.sharedMaterial.name.Contains(LeavesMarker);

    /// luggage and mirage luggage are the chests
    private bool IsChest (Collider collider) =>
        collider.GetComponentInParent<Luggage>() != null ||
        collider.GetComponentInParent<MirageLuggage>() != null;
}
