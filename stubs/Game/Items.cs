// Stand-in for the game's items (global namespace): Item, the rope spool item's RopeSpool, its
// RopeTier (anchor prefabs, hook reach, rope material) and the RopeAnchor piton.
using UnityEngine;

public class Item : MonoBehaviour
{
    /// <summary>Where the item is held, in the look transform's space.</summary>
    public Vector3 defaultPos;
    /// <summary>The held item's forward in look space: z along the look, x to the right, y up.</summary>
    public Vector3 defaultForward = Vector3.forward;
    /// <summary>Progress of the item's current use, 0 while it is not being used.</summary>
    public float useProgress;
}

public class RopeSpool : MonoBehaviour
{
    public RopeTier ropeTier;
    /// <summary>The turning wheel, where the rope leaves it, and the spool's base.</summary>
    public Transform ropeSpoolTf;
    public Transform ropeStart;
    public Transform ropeBase;
    /// <summary>Rope left on the spool, in gauge segments.</summary>
    public float segments;
}

public class RopeTier : ScriptableObject
{
    public GameObject anchorPrefab;
    public GameObject anchorPreview;
    public float maxAnchorDistance;
    public float maxAnchorGhostDistance;
    public Material ropeMaterial;
}

public class RopeAnchor : MonoBehaviour
{
    public Transform anchorPoint;
    public GameObject normalPart;
    public GameObject ghostPart;

    private bool ghost;

    /// <summary>Shows the ghost part in place of the normal part while true.</summary>
    public bool Ghost
    {
        get => ghost;
        set
        {
            ghost = value;
            if (normalPart != null) normalPart.SetActive(!value);
            if (ghostPart != null) ghostPart.SetActive(value);
        }
    }
}
