/*
 * Keeps at most one anchor placement per owner actor and keeps the link registry and the anchor
 * visuals in step with it. Each anchor pairs with a link from its owner to AnchorActors.Of(owner).
 * Set ties that link if it is missing, Remove unties it, and EnsureLinks restores any that are
 * missing. TryGetRopePoint maps an anchor actor back to its owner and prefers the drawn position
 * over the stored placement.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Visual;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Links
{
    // Anchors by owner: a placement is accepted the moment it arrives, and a player holds at most one.
    public sealed class AnchorBoard
    {
        private readonly LinkRegistry _registry;
        private readonly AnchorVisuals _visuals;
        private readonly Dictionary<int, AnchorPlacement> _anchors = new Dictionary<int, AnchorPlacement>();
        /// <summary>
        /// Scratch list used by Clear.
        /// </summary>
        private readonly List<int> _owners = new List<int>();

        public AnchorBoard(LinkRegistry registry, AnchorVisuals visuals)
        {
            _registry = registry;
            _visuals = visuals;
        }

        public IReadOnlyDictionary<int, AnchorPlacement> Anchors => _anchors;

        public bool Has(int owner)
        {
            return _anchors.ContainsKey(owner);
        }

        public void Set(int owner, AnchorPlacement placement)
        {
            // Assigning through the indexer replaces any earlier anchor of this owner instead of
            // throwing.
            _anchors[owner] = placement;
            _visuals.Show(owner, placement);


            // Checked first, so calling Set again for the same owner does not tie a second link.
            if (!_registry.TryGet(owner, AnchorActors.Of(owner), out _))
                _registry.Tie(owner, AnchorActors.Of(owner));
        }

        public void Remove(int owner)
        {
            // Unknown owners are ignored, so removing an owner twice is harmless.
            if (!_anchors.ContainsKey(owner))
                return;
            if (_registry.TryGet(owner, AnchorActors.Of(owner), out RopeLink link))
                _registry.Untie(link);
            _anchors.Remove(owner);
            _visuals.Hide(owner);
        }

        public void EnsureLinks()
        {
            foreach (int owner in _anchors.Keys)
                if (!_registry.TryGet(owner, AnchorActors.Of(owner), out _))
                    _registry.Tie(owner, AnchorActors.Of(owner));
        }

        public void Clear()
        {
            _owners.Clear();
            // The keys are copied first because Remove deletes from _anchors, which cannot change
            // while it is being enumerated.
            _owners.AddRange(_anchors.Keys);
            foreach (int owner in _owners)
                Remove(owner);
            _visuals.Clear();
        }

        // The drawn anchor first, the recorded placement as a fallback.
        public bool TryGetRopePoint(int anchorActor, out Vector3 point)
        {
            int owner = AnchorActors.OwnerOf(anchorActor);
            if (_visuals.TryGetRopePoint(owner, out point))
                return true;
            if (_anchors.TryGetValue(owner, out AnchorPlacement placement))
            {
                point = VectorConversion.ToUnity(placement.Position);
                return true;
            }
            return false;
        }
    }
}
