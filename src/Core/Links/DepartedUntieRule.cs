/*
 * Clears result, then adds each link where either actor is absent from presentActors, leaving the
 * caller to act on the list.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    public sealed class DepartedUntieRule
    {
        public void Collect(IReadOnlyCollection<RopeLink> links,
            ICollection<int> presentActors, List<RopeLink> result)
        {
            result.Clear();
            foreach (RopeLink link in links)
                if (!presentActors.Contains(link.FirstActor)
                    || !presentActors.Contains(link.SecondActor))
                    result.Add(link);
        }
    }
}
