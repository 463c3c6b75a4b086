/*
 * Builds a per-character pose whose spool angle turns with the rope each actor reels. Refresh sums
 * the Reel of every held end per actor and turns the change since the previous Refresh into
 * degrees at 200 per meter. It then eases a displayed angle toward that value. Refresh swaps the
 * current and previous reel tables, so it is meant to run every frame. Poses holds only actors who
 * hold a rope and are found in the character directory.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Links;
using UnityEngine;

namespace Velvinex.Plugin.Handling {
    public readonly struct RopeHoldPose {
        public RopeHoldPose(int actor, float spoolAngle) {
            Actor = actor;
            SpoolAngle = spoolAngle;
        }
        public int Actor { get; }
        public float SpoolAngle { get; }
    }

    public sealed class RopeHoldPoses {
        private const float SpoolDegreesPerMeter = 200f;
        private const float FullTurn = 360f;
        private const float HalfTurn = 180f;
        private const float SpinFollowRate = 10f;
        private readonly LinkRegistry _registry;
        private readonly CharacterDirectory _characters;
        private readonly Dictionary<int, float> _angles = new Dictionary<int, float>();
        private readonly Dictionary<int, float> _shownAngles = new Dictionary<int, float>();
        private readonly Dictionary<Character, RopeHoldPose> _poses = new Dictionary<Character, RopeHoldPose>();
        private Dictionary<int, float> _heldReels = new Dictionary<int, float>();
        private Dictionary<int, float> _previousReels = new Dictionary<int, float>();

        public RopeHoldPoses(LinkRegistry registry, CharacterDirectory characters) {
            _registry = registry;
            _characters = characters;
        }

        public IReadOnlyDictionary<Character, RopeHoldPose> Poses => _poses;

        public void Refresh(float deltaTime) {
            _poses.Clear();
            _heldReels.Clear();
            foreach (RopeLink link in _registry.Links) {
                CollectHeld(link.First);
                CollectHeld(link.Second);
            }
            foreach (KeyValuePair<int, float> held in _heldReels) {
                _angles.TryGetValue(held.Key, out float angle);
                if (_previousReels.TryGetValue(held.Key, out float previous)) {
                    // On an actor's first held frame there is no previous sum, so the stored angle
                    // stays. A change of 0.5 m adds 100 degrees, and % keeps the result within
                    // (-360, 360), negative when reeling out.
                    angle = (angle + (held.Value - previous) * SpoolDegreesPerMeter) % FullTurn;
                }
                _angles[held.Key] = angle;
                float shown = Follow(held.Key, angle, deltaTime);
                if (_characters.TryFind(held.Key, out Character character)) {
                    _poses[character] = new RopeHoldPose(held.Key, shown);
                }
            }
            // Swapping reuses both dictionaries. An actor who stopped holding is simply absent
            // from the previous table on the next call.
            Dictionary<int, float> swap = _previousReels;
            _previousReels = _heldReels;
            _heldReels = swap;
        }

        /// <summary>
        /// _angles is kept, so a spool resumes from its last angle. _shownAngles is cleared, so the
        /// shown angle snaps to it instead of easing.
        /// </summary>
        public void Clear() {
            _poses.Clear();
            _heldReels.Clear();
            _previousReels.Clear();
            _shownAngles.Clear();
        }

        private float Follow(int actor, float angle, float deltaTime) {
            if (!_shownAngles.TryGetValue(actor, out float shown)) {
                shown = angle;
            }
            // gap is the signed shortest turn from shown to angle, in [-180, 180). For angle 10
            // and shown 350: -160 % 360 = -160, +360 = 200, % 360 = 200, -180 = 20. The step then
            // moves by gap times min(10*deltaTime, 1).
            float gap = ((angle - shown + HalfTurn) % FullTurn + FullTurn) % FullTurn - HalfTurn;
            shown = (shown + gap * System.Math.Min(SpinFollowRate * deltaTime, 1f)) % FullTurn;
            _shownAngles[actor] = shown;
            return shown;
        }

        /// <summary>
        /// Ends held by the same actor on several links add up, so the spool follows their total
        /// reel.
        /// </summary>
        private void CollectHeld(RopeEnd end) {
            if (!end.IsHeld) {
                return;
            }
            _heldReels.TryGetValue(end.Actor, out float reeled);
            _heldReels[end.Actor] = reeled + end.Reel;
        }
    }
}
