/*
 * Drives anchor placement and removal for the local player, one call per tick. Tick checks its
 * conditions in a fixed order: the host flag, then removal of a held anchor, then whether another
 * feature has the key, then the wait-for-release latch, and only then placement or aiming. Aim
 * casts against terrain from the camera out to the spool tier's ghost distance and shows a ghost
 * at the hit. It keeps a pending placement only when the hit is within the tier's anchor distance,
 * and releasing the key sends that placement through AnchorSync. Cancel clears the pending
 * placement and hides the ghost.
 */
using Velvinex.Core.Data;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Links;
using Velvinex.Plugin.Network;
using Velvinex.Plugin.Visual;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Input
{
    // Holding the key aims an anchor at the terrain the player looks at; releasing it places the
    // anchor. While one is held the key removes it, as do death and moving too far from it.
    public sealed class AnchorInput
    {
        private readonly AnchorBoard _board;
        private readonly AnchorSync _sync;
        private readonly AnchorVisuals _visuals;
        private readonly VanillaRopeSpool _spool;
        private readonly KeyBinding _key;
        private readonly IRopeSettings _settings;
        private readonly HostFlag _rule;
        /// <summary>
        /// The placement sent on key release. It is null when nothing is aimed at or when the aimed
        /// point is out of reach.
        /// </summary>
        private AnchorPlacement? _pending;
        /// <summary>
        /// Latch that keeps a press that is still held from starting to aim a new anchor. It is
        /// cleared only on a tick when the key is no longer down.
        /// </summary>
        private bool _waitForRelease;

        public AnchorInput(AnchorBoard board, AnchorSync sync, AnchorVisuals visuals,
                           VanillaRopeSpool spool, KeyBinding key, IRopeSettings settings, HostFlag rule)
        {
            _board = board;
            _sync = sync;
            _visuals = visuals;
            _spool = spool;
            _key = key;
            _settings = settings;
            _rule = rule;
        }

        public void Tick(Character local, int actor, Footing footing, Transform view, bool keyTaken)
        {
            bool held = _board.Has(actor);
            // With the host flag off, this player's anchor is removed and aiming is cleared on
            // every tick.
            if (!_rule.Value)
            {
                if (held)
                    _sync.RemoveOwn();
                Cancel();
                return;
            }

            if (held)
            {
                // A key press counts as a removal only when no other feature has taken the key
                // this tick.
                if (local.data.dead || (!keyTaken && _key.WasPressed) || IsTooFar(local, actor))
                {
                    _sync.RemoveOwn();
                    // Without this latch, the same press that removed the anchor would start
                    // aiming a new one on the next tick, while the key is still down.
                    _waitForRelease = true;
                    return;
                }
            }

            // While another feature takes the key, wait for its release before acting on it.
            if (keyTaken)
            {
                // Copying the current press state here means a key still held when the other
                // feature lets go is ignored until it is released.
                _waitForRelease = _key.IsPressed;
                Cancel();
                return;
            }

            if (_waitForRelease)
            {
                _waitForRelease = _key.IsPressed;
                return;
            }

            // Release places only if the last aim tick found a reachable point. A release with
            // nothing pending falls through to Cancel below, because the key is no longer pressed.
            if (_key.WasReleased && _pending.HasValue)
            {
                _sync.Place(_pending.Value);
                Cancel();
                return;
            }

            // Aiming needs all of these: no held anchor, the key down, a standing footing, input
            // allowed and a living character. Any other state clears the ghost.
            if (!held && _key.IsPressed && footing == Footing.Standing && local.CanDoInput() && !local.data.dead)
                Aim(local, view);
            else
                Cancel();
        }

        public void Cancel()
        {
            _pending = null;
            _visuals.HideGhost();
        }

        private bool IsTooFar(Character local, int actor)
        {
            // Compares squared lengths so no square root is needed. For example, a SnapDistance of
            // 10 gives a threshold of 100.
            return (_board.Anchors[actor].Position.ToUnity() - local.Center).sqrMagnitude
                > _settings.SnapDistance * _settings.SnapDistance;
        }

        private void Aim(Character local, Transform view)
        {
            RopeTier tier = _spool.Tier;
            // Terrain-only line check from the camera. A miss leaves the collider null.
            RaycastHit hit = HelperFunctions.LineCheck(view.position,
                                                       view.position + view.forward * tier.maxAnchorGhostDistance,
                                                       HelperFunctions.LayerType.Terrain);
            if (hit.collider == null)
            {
                Cancel();
                return;
            }

            // The second vector is the cross product of the camera's right and the surface normal.
            // It is perpendicular to the normal, so it lies in the surface.
            var place = new AnchorPlacement(
                hit.point.ToNumerics(),
                Vector3.Cross(view.right, hit.normal).ToNumerics(),
                hit.normal.ToNumerics());

            // Reach is measured from the character's centre, not from the camera. For example, a
            // maxAnchorDistance of 5 needs a squared distance under 25. The ghost is shown either
            // way, flagged with whether the point is reachable.
            bool reachable = (hit.point - local.Center).sqrMagnitude < tier.maxAnchorDistance * tier.maxAnchorDistance;
            _visuals.ShowGhost(place, reachable);
            _pending = reachable ? place : (AnchorPlacement?)null;
        }
    }
}
