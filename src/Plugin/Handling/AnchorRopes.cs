/*
 * Computes the rope length for each anchor on the board every tick and writes it both into the
 * shared HookLengths table and onto the anchor's end of its link. The local actor's own anchor
 * goes through an AnchorLength state. That state is stepped each tick with footing and fall
 * information and then retracted at the configured speed. Other anchors use the measured path
 * length, never below MinLength. OwnMeters, IsOwnAtMax and IsOwnRetracting expose the local result
 * and are zeroed while the local actor has no anchor.
 */
using BepInEx.Configuration;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Plugin.Links;
using Velvinex.Plugin.Visual;
using UnityEngine;

namespace Velvinex.Plugin.Handling {
    public sealed class AnchorRopes {
        private const float FallSpeed = 3f;
        private const float ClosestToHook = 1f;
        /// <summary>
        /// Slack below the length limit within which the own rope still counts as fully paid out.
        /// </summary>
        private const float AtMaxTolerance = 0.05f;

        private readonly LinkRegistry _registry;
        private readonly AnchorBoard _board;
        private readonly RopePresenterPool _ropes;
        private readonly IRopeSettings _settings;
        private readonly ConfigEntry<float> _retractSpeed;
        private readonly ConfigEntry<float> _hookLength;
        private readonly HookLengths _lengths;
        private readonly AnchorLength _ownLength = new AnchorLength();

        public AnchorRopes(LinkRegistry registry, AnchorBoard board, RopePresenterPool ropes,
            IRopeSettings settings, ConfigEntry<float> retractSpeed, ConfigEntry<float> hookLength, HookLengths lengths) {
            _registry = registry;
            _board = board;
            _ropes = ropes;
            _settings = settings;
            _retractSpeed = retractSpeed;
            _hookLength = hookLength;
            _lengths = lengths;
        }

        public bool IsOwnLocked => _ownLength.IsLocked;
        public float OwnMeters { get; private set; }
        public bool IsOwnAtMax { get; private set; }
        public bool IsOwnRetracting { get; private set; }

        public void Tick(Character local, int actor, Footing footing, float deltaTime) {
            // Resetting here when the local actor has no anchor means a later anchor starts from a
            // fresh AnchorLength rather than old state.
            if (!_board.Has(actor)) {
                _ownLength.Reset();
                OwnMeters = 0f;
                IsOwnAtMax = false;
                IsOwnRetracting = false;
            }
            _board.EnsureLinks();
            // Cleared first, so an anchor that left the board, or whose link lookup fails, has no
            // length entry this tick.
            _lengths.Clear();
            foreach (var pair in _board.Anchors) {
                int actorNumber = AnchorActors.Of(pair.Key);
                if (!_registry.TryGet(pair.Key, actorNumber, out RopeLink link)) {
                    continue;
                }
                float path = _ropes.SpanFor(link, pair.Key).PathLength;
                float length = pair.Key == actor ? OwnLength(local, footing, path, deltaTime) : Mathf.Max(path, _settings.MinLength);
                _lengths.Set(link, length);
                // The anchor's end is always marked held. Its Reel is MaxLength minus length,
                // clamped at zero: MaxLength 30 and length 12 gives 18, and any length above 30
                // gives 0.
                RopeEnd end = link.EndOf(actorNumber);
                end.IsHeld = true;
                end.Reel = Mathf.Max(_settings.MaxLength - length, 0f);
            }
        }

        private float OwnLength(Character local, Footing footing, float pathLength, float deltaTime) {
            // Grounded covers standing and climbing. Falling needs airborne or unconscious footing
            // and a vertical average velocity below -3, so slow drifting down in the air does not
            // count.
            bool grounded = footing == Footing.Standing || footing == Footing.Climbing;
            bool falling = (footing == Footing.Airborne || footing == Footing.Unconscious) && local.data.avarageVelocity.y < -FallSpeed;
            // The limit is the configured hook length but never below MinLength: hook 8 with min 2
            // gives 8, and hook 1 gives 2.
            float limit = Mathf.Max(_hookLength.Value, _settings.MinLength);
            float reference = _ownLength.Next(pathLength, grounded, falling, _settings.MinLength, limit);
            // The retract step is the configured speed times deltaTime. The second argument is the
            // larger of ClosestToHook and MinLength. IsOwnRetracting compares the retracted value
            // with the reference returned by Next.
            OwnMeters = _ownLength.Retract(_retractSpeed.Value * deltaTime, Mathf.Max(ClosestToHook, _settings.MinLength));
            IsOwnRetracting = OwnMeters < reference;
            IsOwnAtMax = OwnMeters >= limit - AtMaxTolerance;
            return OwnMeters;
        }
    }
}
