/*
 * Decides per link key whether a partner is reeling in by watching the partner end's HeldReel rise
 * between calls, then reports true for 0.5 s after each rise. Queries must sit between Begin and
 * End on each step. End forgets keys not queried since Begin, so a link that reappears starts with
 * no previous reel.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;

namespace Velvinex.Plugin.Handling {
    public sealed class ReelInWatch {
        private const float HoldSeconds = 0.5f;
        private const float MinStep = 0.001f;

        private readonly Dictionary<string, float> _lastReel = new Dictionary<string, float>();
        private readonly Dictionary<string, float> _pullingFor = new Dictionary<string, float>();
        private readonly HashSet<string> _seen = new HashSet<string>();
        private readonly List<string> _stale = new List<string>();

        public void Begin() {
            _seen.Clear();
        }

        public bool IsReelingIn(RopeLink link, int partner, float deltaTime) {
            string key = link.Key;
            float reel = link.EndOf(partner).HeldReel;
            _seen.Add(key);

            float remaining = _pullingFor.TryGetValue(key, out float held) ? held - deltaTime : 0f;
            // A rise of more than 0.001 restarts the window, and the first sight of a key never
            // counts. Reel 2.0 then 2.05 triggers, while 2.0 then 2.0005 only lets the window
            // count down.
            if (_lastReel.TryGetValue(key, out float previous) && reel > previous + MinStep) {
                remaining = HoldSeconds;
            }
            _lastReel[key] = reel;
            _pullingFor[key] = remaining;
            return remaining > 0f;
        }

        public void End() {
            _stale.Clear();
            foreach (string key in _lastReel.Keys) {
                if (!_seen.Contains(key)) {
                    _stale.Add(key);
                }
            }
            foreach (string key in _stale) {
                _lastReel.Remove(key);
                _pullingFor.Remove(key);
            }
        }
    }
}
