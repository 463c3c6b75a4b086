using Velvinex.Core.Data;
using Velvinex.Plugin.Network;
using Photon.Pun;
using UnityEngine;

namespace Velvinex.Plugin.Links
{
    // Who untied a link on this client: the writer of the event being dispatched, accepted only for a
    // link between two players who are both present and not snapped apart.
    public sealed class UntieWitness
    {
        private const float SnapShare = 0.9f;
        private readonly PhotonLinkTransport _transport;
        private readonly ActorStates _actors;
        private readonly CharacterDirectory _characters;
        private readonly IRopeSettings _settings;

        public UntieWitness(PhotonLinkTransport transport, ActorStates actors,
                            CharacterDirectory characters, IRopeSettings settings)
        {
            _transport = transport;
            _actors = actors;
            _characters = characters;
            _settings = settings;
        }

        public bool TryGetUntier(RopeLink link, out int untier)
        {
            // The writer of the event being dispatched. 0 is rejected.
            untier = _transport.DispatchingWriter;
            // actor > 0 excludes 0, anchors and test dummies, so only links between two players
            // pass.
            if (untier == 0 || !link.Contains(untier) || !IsPlayer(link.FirstActor)
                || !IsPlayer(link.SecondActor))
                return false;

            int partner = link.Partner(untier);
            return IsPresent(untier) && IsPresent(partner) && !Snapped(untier, partner);
        }

        private bool IsPlayer(int actor)
        {
            return actor > 0 && !AnchorActors.IsAnchor(actor);
        }

        private bool IsPresent(int actor)
        {
            // Outside a room, CurrentRoom is null and nobody counts as present.
            return !_actors.IsDead(actor) && PhotonNetwork.CurrentRoom?.GetPlayer(actor) != null;
        }

        // Farther apart than 90% of the snap distance counts as snapped.
        private bool Snapped(int first, int second)
        {
            // If either character cannot be found, the pair does not count as snapped, so the
            // untie stands.
            if (!_characters.TryFind(first, out Character a) || !_characters.TryFind(second, out Character b))
                return false;
            // A snap distance of 10 gives a reach of 9. Squares are compared so no square root is
            // taken.
            float reach = _settings.SnapDistance * SnapShare;
            return (a.Center - b.Center).sqrMagnitude > reach * reach;
        }
    }
}
