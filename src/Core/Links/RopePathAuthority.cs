/*
 * Decides which peer drives a rope's path. A link with a non-positive actor, such as an anchor, is
 * owned by every peer. Otherwise, the end held alone owns it; when both or neither are held, the
 * smaller actor does.
 */
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    public sealed class RopePathAuthority
    {
        public bool IsShared(RopeLink link)
            => link.FirstActor > 0 && link.SecondActor > 0;

        public int OwnerOf(RopeLink link)
        {
            if (link.First.IsHeld != link.Second.IsHeld)
                return link.First.IsHeld ? link.FirstActor : link.SecondActor;
            return link.FirstActor;
        }

        public bool Owns(RopeLink link, int localActor)
            => !IsShared(link) || OwnerOf(link) == localActor;
    }
}
