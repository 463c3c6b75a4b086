using UnityEngine;

namespace Velvinex.Plugin.Data;

/// <summary>
/// The game's own rope spool item, looked up lazily: it can be made before the game has loaded
/// its items, and finds the spool on the first read after it exists. Every member reads null
/// until then.
/// </summary>
public sealed class VanillaRopeSpool
{
    /// <summary>
    /// No frame has been searched yet.
    /// </summary>
    private const int NeverSearched = -1;

    private Item _item;
    private RopeSpool _spool;
    private int _searchedFrame = NeverSearched;

    public Item Item
    {
        get
        {
            Find();
            return _item;
        }
    }

    public RopeSpool Spool
    {
        get
        {
            Find();
            return _spool;
        }
    }

    /// <summary>
    /// The spool's tier, which holds the anchor prefabs and the hook's reach.
    /// </summary>
    public RopeTier Tier
    {
        get
        {
            RopeSpool spool = Spool;
            return spool != null ? spool.ropeTier : null;
        }
    }

    public Material RopeMaterial
    {
        get
        {
            RopeTier tier = Tier;
            return tier != null ? tier.ropeMaterial : null;
        }
    }

    private void Find()
    {
        // A found spool is kept until Unity destroys it. While there is none, the search runs at
        // most once a frame, however many callers ask.
        if (_spool != null || _searchedFrame == Time.frameCount)
        {
            return;
        }

        _searchedFrame = Time.frameCount;
        _spool = null;
        _item = null;
        // Unlike FindObjectsOfType, this also sees the loaded item prefab that no one carries and
        // that is not in any scene.
        foreach (RopeSpool spool in Resources.FindObjectsOfTypeAll<RopeSpool>())
        {
            Item item = spool.GetComponent<Item>();
            if (item != null)
            {
                _spool = spool;
                _item = item;
                return;
            }
        }
    }
}
