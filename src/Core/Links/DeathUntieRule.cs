/*
 * Selects links to untie because one of their actors is dead. A link qualifies when either actor
 * is dead and that actor is the local one or the caller is the host.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    public sealed class DeathUntieRule
    {
        private readonly IActorLifeSource _lives;

        public DeathUntieRule(IActorLifeSource lives)
        {
            _lives = lives;
        }

        public void Collect(IReadOnlyCollection<RopeLink> links, int localActor,
            bool isHost, List<RopeLink> result)
        {
            // result is cleared first, so it holds only this call's picks.
            result.Clear();
            foreach (RopeLink link in links)
                if (ShouldUntie(link.FirstActor, localActor, isHost)
                    || ShouldUntie(link.SecondActor, localActor, isHost))
                    result.Add(link);
        }

        private bool ShouldUntie(int actor, int localActor, bool isHost)
            => _lives.IsDead(actor) && (actor == localActor || isHost);
    }
}
