using UnityEngine;

namespace Velvinex.Plugin.Links
{
    // One link of a carrier, as the partner list shows it: its colour and its one-based number.
    public readonly struct LinkBadge
    {
        public LinkBadge(Color color, int number)
        {
            Color = color;
            Number = number;
        }
        public Color Color { get; }
        /// <summary>
        /// One-based for display, so colour slot 0 shows as 1.
        /// </summary>
        public int Number { get; }
    }
}
