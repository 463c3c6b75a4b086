/*
 * Tracks link keys whose last observed update was untied and reports them once they have stayed
 * untied for at least maxAge. A tied update stops tracking a key, and a repeated untied update
 * restarts its clock. Collect removes what it returns, so each entry is reported once.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    public sealed class UntiedKeySweeper
    {
        private readonly Dictionary<string, UntiedEntry> _untied =
            new Dictionary<string, UntiedEntry>();
        private readonly List<string> _expiredKeys = new List<string>();

        public int TrackedCount => _untied.Count;

        public void Observe(LinkUpdate update, float now)
        {
            if (update.State.IsTied)
            {
                _untied.Remove(update.Key);
                return;
            }
            _untied[update.Key] = new UntiedEntry(update, now);
        }

        public void Forget(string key)
        {
            _untied.Remove(key);
        }

        public void Collect(float now, float maxAge, List<LinkUpdate> result)
        {
            result.Clear();
            _expiredKeys.Clear();
            foreach (KeyValuePair<string, UntiedEntry> pair in _untied)
            {
                // With now 10 and maxAge 3, an entry observed at 7 is returned and one observed at
                // 7.5 is kept.
                if (now - pair.Value.ObservedAt < maxAge)
                    continue;
                result.Add(pair.Value.Update);
                _expiredKeys.Add(pair.Key);
            }
            // Keys are removed after the loop, because the dictionary must not change while it is
            // enumerated.
            foreach (string key in _expiredKeys)
                _untied.Remove(key);
        }

        public void Clear()
        {
            _untied.Clear();
        }

        private readonly struct UntiedEntry
        {
            public UntiedEntry(LinkUpdate update, float observedAt)
            {
                Update = update;
                ObservedAt = observedAt;
            }

            public LinkUpdate Update { get; }
            public float ObservedAt { get; }
        }
    }
}
