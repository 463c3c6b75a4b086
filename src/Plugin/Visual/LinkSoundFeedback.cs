using Velvinex.Core.Data;
using Velvinex.Plugin.Links;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// plays the lock or unlock sound where a link was tied or undone; an anchor link
/// sounds with the hook sounds at the anchor's rope point, any other link at the
/// middle between both ends
public sealed class LinkSoundFeedback
{
    private readonly CarabinerSounds _sounds;
    private readonly ActorStates _actors;

    public LinkSoundFeedback(CarabinerSounds sounds, ActorStates actors)
    {
        _sounds = sounds;
        _actors = actors;
    }

    /// <summary>
    /// nothing plays when the needed rope point is unknown
    /// </summary>
    public void Tied (RopeLink link)
    {
        if (AnchorActors.IsAnchor(link.FirstActor))
        {
            if (_actors.TryGetRopePoint(link.FirstActor, holding: false, out var point))
                _sounds.PlayHookLock(point);
        }
        else if (TryMiddle(link, out var middle))
        {
            _sounds.PlayLock(middle);
        }
    }

    public void Untied (RopeLink link)
    {
        if (AnchorActors.IsAnchor(link.FirstActor))
        {
            if (_actors.TryGetRopePoint(link.FirstActor, holding: false, out var point))
                _sounds.PlayHookUnlock(point);
        }
        else if (TryMiddle(link, out var middle))
        {
            _sounds.PlayUnlock(middle);
        }
    }

    /// <summary>
    /// false when either end has no rope point; e.g. ends (0,0,0) and (2,4,0) give the middle
    /// (1,2,0)
    /// </summary>
    private bool TryMiddle (RopeLink link, out Vector3 middle)
    {
        middle = default;
        if (!_actors.TryGetRopePoint(link.FirstActor, holding: false, out var first)) return false;
        if (!_actors.TryGetRopePoint(link.SecondActor, holding: false, out var second)) return false;
        middle = (first + second) / 2f;
        return true;
    }
}
