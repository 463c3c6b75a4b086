using Photon.Pun;
using Velvinex.Core.Data;
using Velvinex.Plugin.Visual;
using UnityEngine;

namespace Velvinex.Plugin.Links;

/// <summary>
/// Live probe for the neighbour policies and the carabiner's rope tip:
/// <see cref="FootingOf"/> reads character state by actor number and
/// <see cref="TryGetRopePoint"/> the reel's exit, so an actor that still
/// owns a link but cannot produce its state (gone, no body) falls under the
/// existing neighbour rules instead of needing one of its own.
/// </summary>
public sealed class ActorStates : IFootingSource, IActorLifeSource
{
    private readonly CharacterDirectory _characters;
    private readonly AnchorBoard _anchors;
    private readonly SpoolProps _spools;
    private readonly TestDummies _dummies;

    public ActorStates(CharacterDirectory characters, AnchorBoard anchors,
        SpoolProps spools, TestDummies dummies)
    {
        _characters = characters;
        _anchors = anchors;
        _spools = spools;
        _dummies = dummies;
    }

    public Footing FootingOf(int actor)
    {
        // An anchor always counts as grounded.
        if (AnchorActors.IsAnchor(actor))
            return Footing.Grounded;

        // Checked before the character lookup: a dummy's footing comes from
        // the dummy itself.
        if (_dummies.IsDummy(actor))
        {
            return _dummies.TryGet(actor, out var dummy) && dummy.IsGrounded
                ? Footing.Grounded
                : Footing.Airborne;
        }

        // An actor with no character reads as Airborne, not Unconscious.
        if (!_characters.TryFind(actor, out var character))
            return Footing.Airborne;

        var data = character.data;
        // Dead or passed out outranks climbing and grounded.
        if (data.dead || data.passedOut || data.fullyPassedOut)
            return Footing.Unconscious;

        if (data.isClimbingAnything)
            return Footing.Climbing;

        return data.isGrounded ? Footing.Grounded : Footing.Airborne;
    }

    /// <summary>
    /// Only positive actors are looked up, so anchors and other non-positive actors are never dead.
    /// </summary>
    public bool IsDead(int actor) =>
        actor > 0 && _characters.TryFind(actor, out var character)
        && character.data.dead;

    public bool TryGetRopePoint(int actor, bool holding, out Vector3 point)
    {
        if (AnchorActors.IsAnchor(actor))
        {
            return _anchors.TryGetRopePoint(actor, out point);
        }

        // The holder's exit is where its reel feeds rope out; falls back to
        // the hand bone when there is no spool exit.
        if (_dummies.IsDummy(actor))
        {
            var found = _dummies.TryGet(actor, out var dummy);
            // A dummy that is not found gives a zero point and false.
            point = found ? dummy.RopePoint : Vector3.zero;
            return found;
        }

        if (!_characters.TryFind(actor, out var character))
        {
            point = Vector3.zero;
            return false;
        }

        // Only when holding is the spool exit tried. Otherwise the torso is used.
        if (holding && _spools.TryGetRopeExit(character, out point, out _))
        {
            return true;
        }

        point = character.GetBodypart(holding ? BodypartType.Hand_R : BodypartType.Torso)
            .transform.position;
        // A found character always yields a point, through the hand or torso fallback.
        return true;
    }

    public bool TryGetRopeLead(int actor, out Vector3 lead)
    {
        lead = Vector3.zero;
        // No fallback here: a lead exists only for a positive actor with a spool exit.
        return actor > 0 && _characters.TryFind(actor, out var character)
               && _spools.TryGetRopeExit(character, out _, out lead);
    }
}
