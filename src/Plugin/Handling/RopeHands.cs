/*
 * Handles grabbing and releasing ropes by hand for the local actor. Toggle releases a rope already
 * held. Otherwise, if the footing allows holding, it unequips any item, drops every other held
 * rope, grabs this one and starts a 0.5 s grace. Enforce runs every tick and drops all held ropes
 * when the footing no longer permits holding, or when an item is in hand after the grace has run
 * out.
 */
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Plugin.Links;
using UnityEngine;

namespace Velvinex.Plugin.Handling {
    public sealed class RopeHands {
        private const float GrabGraceSeconds = 0.5f;
        private readonly LinkRegistry _registry;
        private readonly RopeHandPolicy _policy;
        private readonly ActorStates _actors;
        private float _grabGrace;

        public RopeHands(LinkRegistry registry, RopeHandPolicy policy, ActorStates actors) {
            _registry = registry;
            _policy = policy;
            _actors = actors;
        }

        public bool IsHolding(int actor) => _registry.TryGetHeld(actor, out _);

        public void Toggle(Character local, RopeLink link) {
            int actor = _registry.LocalActor;
            if (link.IsHeldBy(actor)) {
                _registry.Release(link);
                return;
            }
            if (local == null || !_policy.CanHold(_actors.FootingOf(actor))) {
                return;
            }
            if (local.data.currentItem != null) {
                local.refs.items.EquipSlot(Zorro.Core.Optionable<byte>.None);
            }
            _registry.ReleaseAllHeld();
            _registry.Grab(link);
            _grabGrace = GrabGraceSeconds;
        }

        public void Enforce(Character local, int actor, Footing footing, float deltaTime) {
            _grabGrace -= deltaTime;
            if (!IsHolding(actor)) {
                return;
            }
            // For 0.5 s after a grab, a currentItem that is still set does not count as a fumble.
            // After that, any item in hand drops the ropes.
            bool fumbled = _grabGrace <= 0f && local.data.currentItem != null;
            if (!_policy.CanHold(footing) || fumbled) {
                _registry.ReleaseAllHeld();
            }
        }
    }
}
