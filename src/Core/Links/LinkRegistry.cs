/*
 * Holds the local rope links keyed by pair id and keeps them in step with peers through an
 * ILinkTransport. Local Tie and Untie apply at once, then publish a LinkUpdate stamped with the
 * local actor and a rising sequence. Receive applies remote updates, but when the transport echoes
 * own writes, it ignores them while a newer local write to the same key is unechoed. End updates
 * carry a tie id; ones arriving before their link, or for another tie, are parked until Apply
 * creates or reties the matching link. Call Bind before Tie or Grab, or writes carry actor 0.
 */
using System;
using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    public sealed class LinkRegistry
    {
        public event Action<RopeLink> LinkAdded;
        public event Action<RopeLink> LinkRemoved;

        private readonly ILinkTransport _transport;
        /// <summary>
        /// Keyed by LinkKeys.PairId, so there is at most one link per unordered pair.
        /// </summary>
        private readonly Dictionary<long, RopeLink> _links = new Dictionary<long, RopeLink>();
        private readonly Dictionary<string, EndUpdate> _orphanEnds = new Dictionary<string, EndUpdate>();
        /// <summary>
        /// Last sequence sent and last sequence echoed back, per link key; sent greater than echoed
        /// means a write is still in flight.
        /// </summary>
        private readonly Dictionary<string, int> _sentSequences = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _echoedSequences = new Dictionary<string, int>();
        private readonly List<RopeLink> _removalBuffer = new List<RopeLink>();
        private int _localActor;
        /// <summary>
        /// One counter for all keys, so this registry's sequences only ever increase.
        /// </summary>
        private int _sequence;

        public LinkRegistry(ILinkTransport transport)
        {
            _transport = transport;
        }

        public IReadOnlyCollection<RopeLink> Links => _links.Values;

        public int PendingEndCount => _orphanEnds.Count;

        public int LocalActor => _localActor;

        public void Bind(int localActor)
        {
            _localActor = localActor;
        }

        public bool TryGet(int firstActor, int secondActor, out RopeLink link)
        {
            return _links.TryGetValue(LinkKeys.PairId(firstActor, secondActor), out link);
        }

        /// <summary>
        /// Returns the first link found whose end for actor is held.
        /// </summary>
        public bool TryGetHeld(int actor, out RopeLink held)
        {
            foreach (RopeLink link in _links.Values)
            {
                if (!link.IsHeldBy(actor))
                    continue;
                held = link;
                return true;
            }
            held = null;
            return false;
        }

        public void Receive(LinkUpdate update)
        {
            if (!LinkKeys.TryParse(update.Key, out int first, out int second))
                return;

            // Our own write has come back: record the echo, then apply it only if no later write
            // of ours is pending. For example, if Tie sent 4 and Untie sent 5, the echo of 4 finds
            // 4 < 5 and does not re-tie.
            if (update.WriterActor == _localActor)
            {
                _echoedSequences[update.Key] = update.Sequence;
                if (!HasPendingWrite(update.Key))
                    Apply(first, second, update.State);
                return;
            }

            // A remote write is dropped while our own write to this key is unechoed; when that
            // echo arrives, our state is applied.
            if (HasPendingWrite(update.Key))
                return;

            Apply(first, second, update.State);
        }

        public void ReceiveEnd(EndUpdate update)
        {
            if (!LinkKeys.TryParseEnd(update.Key, out int first, out int second, out int actor))
                return;
            // The local end is driven locally, so updates for it are ignored.
            if (actor == _localActor)
                return;

            // Ends for an unknown link or a different tie are parked by key, replacing any earlier
            // parked update for that end.
            if (!TryGet(first, second, out RopeLink link) || link.TieId != update.State.TieId)
            {
                _orphanEnds[update.Key] = update;
                return;
            }

            ApplyEnd(link.EndOf(actor), update.State);
        }

        public void Tie(int firstActor, int secondActor)
        {
            // The tie id joins the local actor and a fresh sequence, so ties written by different
            // actors or at different times get distinct ids.
            int sequence = NextSequence();
            LinkState state = new LinkState(true, LinkState.ComposeTieId(_localActor, sequence));
            Apply(firstActor, secondActor, state);
            Send(LinkKeys.Build(firstActor, secondActor), state, sequence);
        }

        public void Untie(RopeLink link)
        {
            Remove(link.FirstActor, link.SecondActor);
            Send(link.Key, LinkState.Untied, NextSequence());
        }

        public void Grab(RopeLink link)
        {
            // Grabbing restarts the local end's reel at zero.
            RopeEnd end = link.EndOf(_localActor);
            end.IsHeld = true;
            end.Reel = 0f;
            PublishEnd(link, end);
        }

        public void Release(RopeLink link)
        {
            RopeEnd end = link.EndOf(_localActor);
            end.Reset();
            PublishEnd(link, end);
        }

        public void SetReel(RopeLink link, float reel)
        {
            ReelLocally(link, reel);
            PublishOwnEnd(link);
        }

        /// <summary>
        /// Changes the reel without publishing; PublishOwnEnd sends it when the caller chooses.
        /// </summary>
        public void ReelLocally(RopeLink link, float reel)
        {
            link.EndOf(_localActor).Reel = reel;
        }

        public void PublishOwnEnd(RopeLink link)
        {
            PublishEnd(link, link.EndOf(_localActor));
        }

        public void ReleaseAllHeld()
        {
            foreach (RopeLink link in _links.Values)
                if (link.IsHeldBy(_localActor))
                    Release(link);
        }

        /// <summary>
        /// Links are gathered first because Untie removes from _links, which must not change while
        /// it is being enumerated.
        /// </summary>
        public void UntieActor(int actor)
        {
            _removalBuffer.Clear();
            foreach (RopeLink link in _links.Values)
                if (link.Contains(actor))
                    _removalBuffer.Add(link);
            foreach (RopeLink link in _removalBuffer)
                Untie(link);
        }

        /// <summary>
        /// Removes links without publishing, raising LinkRemoved for each, then drops all parked
        /// ends and sequence tracking.
        /// </summary>
        public void Clear()
        {
            _removalBuffer.Clear();
            _removalBuffer.AddRange(_links.Values);
            foreach (RopeLink link in _removalBuffer)
                Remove(link.FirstActor, link.SecondActor);
            _orphanEnds.Clear();
            _sentSequences.Clear();
            _echoedSequences.Clear();
        }

        /// <summary>
        /// No sent record means nothing is pending; a missing echo counts as 0, so sent 3 with no
        /// echo is pending.
        /// </summary>
        private bool HasPendingWrite(string key)
        {
            if (!_sentSequences.TryGetValue(key, out int sent))
                return false;
            _echoedSequences.TryGetValue(key, out int echoed);
            return sent > echoed;
        }

        private int NextSequence()
            => ++_sequence;

        private void Send(string key, LinkState state, int sequence)
        {
            // Sequences are tracked only when echoes come back; otherwise nothing would ever clear
            // them, and every remote write to the key would be ignored.
            if (_transport.EchoesOwnUpdates)
                _sentSequences[key] = sequence;
            _transport.Publish(new LinkUpdate(key, state, _localActor, sequence));
        }

        private void PublishEnd(RopeLink link, RopeEnd end)
        {
            _transport.PublishEnd(new EndUpdate(link.EndKey(end.Actor),
                new EndState(link.TieId, end.IsHeld, end.Reel)));
        }

        /// <summary>
        /// An untied state removes the link; the same tie id changes nothing; a different tie id
        /// reties the existing link, clearing both ends, then adopts matching parked ends; a new
        /// pair creates the link, adopts parked ends and raises LinkAdded.
        /// </summary>
        private void Apply(int firstActor, int secondActor, LinkState state)
        {
            long pairId = LinkKeys.PairId(firstActor, secondActor);
            if (!state.IsTied)
            {
                Remove(firstActor, secondActor);
                return;
            }
            if (_links.TryGetValue(pairId, out RopeLink existing))
            {
                if (existing.TieId == state.TieId)
                    return;
                existing.Retie(state.TieId);
                AdoptOrphans(existing);
                return;
            }
            RopeLink link = new RopeLink(firstActor, secondActor, state.TieId);
            _links.Add(pairId, link);
            AdoptOrphans(link);
            LinkAdded?.Invoke(link);
        }

        private void AdoptOrphans(RopeLink link)
        {
            AdoptOrphan(link, link.First);
            AdoptOrphan(link, link.Second);
        }

        private void AdoptOrphan(RopeLink link, RopeEnd end)
        {
            string key = link.EndKey(end.Actor);
            if (!_orphanEnds.TryGetValue(key, out EndUpdate orphan))
                return;
            // The parked update is consumed whether or not its tie id matches, so a stale one is
            // discarded.
            _orphanEnds.Remove(key);
            if (orphan.State.TieId == link.TieId)
                ApplyEnd(end, orphan.State);
        }

        private void ApplyEnd(RopeEnd end, EndState state)
        {
            end.IsHeld = state.IsHeld;
            // A released end always gets reel 0, whatever value was sent.
            end.Reel = state.IsHeld ? state.Reel : 0f;
        }

        private void Remove(int firstActor, int secondActor)
        {
            long pairId = LinkKeys.PairId(firstActor, secondActor);
            if (!_links.TryGetValue(pairId, out RopeLink link))
                return;
            _links.Remove(pairId);
            // Parked end updates for the pair are dropped along with the link.
            _orphanEnds.Remove(link.EndKey(link.FirstActor));
            _orphanEnds.Remove(link.EndKey(link.SecondActor));
            LinkRemoved?.Invoke(link);
        }
    }
}
