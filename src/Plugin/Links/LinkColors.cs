/*
 * Gives each player link a palette slot. Assign picks the lowest slot number not held by another
 * link in the registry, and Release frees a link's slot. Anchor links, recognised by their first
 * actor, get no slot and no colour. Slot numbers beyond the palette's length wrap around, so two
 * links can share a colour while their badge numbers differ.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Data;

namespace Velvinex.Plugin.Links
{
    // Tells player links apart. Each link keeps the colour of the lowest free slot, so a colour keeps
    // meaning the same link while links are made and untied.
    public sealed class LinkColors
    {
        private readonly LinkRegistry _registry;
        private readonly Dictionary<string, int> _slots = new Dictionary<string, int>();
        private readonly HashSet<int> _used = new HashSet<int>();

        public LinkColors(LinkRegistry registry)
        {
            _registry = registry;
        }

        public void Assign(RopeLink link)
        {
            // Anchor links are skipped here and in every lookup below.
            if (AnchorActors.IsAnchor(link.FirstActor))
                return;

            _used.Clear();
            // Only links still in the registry count as holding a slot, so a stale entry for a
            // link that is gone does not block its slot.
            foreach (RopeLink other in _registry.Links)
                if (other.Key != link.Key && _slots.TryGetValue(other.Key, out int slot))
                    _used.Add(slot);

            // Finds the lowest free slot. For example, with slots 0 and 2 in use, the loop stops
            // at 1.
            int result = 0;
            while (_used.Contains(result))
                result++;
            // The link's own earlier slot is excluded from the used set, so calling Assign again
            // can move the link to a lower free slot.
            _slots[link.Key] = result;
        }

        public void Release(RopeLink link)
        {
            _slots.Remove(link.Key);
        }

        public bool TryGetColor(RopeLink link, out UnityEngine.Color color)
        {
            color = UnityEngine.Color.white;
            if (AnchorActors.IsAnchor(link.FirstActor) || !_slots.TryGetValue(link.Key, out int slot))
                return false;
            color = ColorOf(slot);
            return true;
        }

        // Every coloured player link of one carrier, in the registry's order.
        public void CollectFor(int actor, List<LinkBadge> badges)
        {
            badges.Clear();
            foreach (RopeLink link in _registry.Links)
                if (link.Contains(actor) && !AnchorActors.IsAnchor(link.FirstActor)
                    && _slots.TryGetValue(link.Key, out int slot))
                    badges.Add(new LinkBadge(ColorOf(slot), slot + 1));
        }

        private UnityEngine.Color ColorOf(int slot)
        {
            // Wraps around the palette. With a palette of n colours, slot n uses the first colour
            // again.
            return PelrirexColors.LinkPalette[slot % PelrirexColors.LinkPalette.Length];
        }
    }
}
