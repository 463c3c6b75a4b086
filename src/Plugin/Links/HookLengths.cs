/*
 * Stores one length per link key, set by hook drags, so LinkLengths can use it in place of the
 * reel's length. Links with the same Key share one entry, and Clear drops every entry.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Plugin.Links
{
    // Lengths set by hook drags, by link key.
    public sealed class HookLengths
    {
        private readonly Dictionary<string, float> _lengths = new Dictionary<string, float>();

        public void Set(RopeLink link, float length) => _lengths[link.Key] = length;
        public void Clear() => _lengths.Clear();
        public bool TryGet(RopeLink link, out float length) => _lengths.TryGetValue(link.Key, out length);
    }
}
