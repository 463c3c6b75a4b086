/*
 * Lets go of the held rope when the local player reels in a partner who is airborne, unconscious
 * or climbing, is alive, and lies within 3.5 m and 60 degrees of the look direction; it then
 * tracks that partner as Target. While Target is set, every tick zeroes the character's
 * sincePressReach. The attempt ends once the partner has been raised for 0.3 s. If the partner
 * leaves the 4 m keep range or view cone, or 3 s pass, the rope is grabbed back first. Stop clears
 * all state and also runs whenever the option is disabled.
 */
using BepInEx.Configuration;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Plugin.Links;
using UnityEngine;

namespace Velvinex.Plugin.Handling {
    public sealed class AutoHandUp {
        private const float StartRange = 3.5f;
        private const float KeepRange = 4f;
        private const float MaxLookAngle = 60f;
        private const float StandSeconds = 0.3f;
        private const float ArriveRange = 1.5f;
        private const float MaxSeconds = 3f;

        private readonly LinkRegistry _registry;
        private readonly CharacterDirectory _characters;
        private readonly ActorStates _actors;
        private readonly RopeHandPolicy _policy;
        private readonly ConfigEntry<bool> _enabled;
        private float _activeFor;
        private float _standingFor;

        public AutoHandUp(LinkRegistry registry, CharacterDirectory characters, ActorStates actors,
            RopeHandPolicy policy, ConfigEntry<bool> enabled) {
            _registry = registry;
            _characters = characters;
            _actors = actors;
            _policy = policy;
            _enabled = enabled;
        }

        public int Target { get; private set; }

        /// <summary>
        /// A Target of zero means idle; TryStart never stores a partner number of zero or below.
        /// </summary>
        public void Tick(Character local, int actor, bool reelingIn, float deltaTime) {
            if (!_enabled.Value) {
                Stop();
                return;
            }
            if (Target != 0) {
                Keep(local, deltaTime);
                return;
            }
            if (reelingIn && _registry.TryGetHeld(actor, out RopeLink held)) {
                TryStart(local, actor, held);
            }
        }

        public void Stop() {
            Target = 0;
            _activeFor = 0f;
            _standingFor = 0f;
        }

        public static bool IsHelpless(Footing footing) => footing == Footing.Airborne || footing == Footing.Unconscious;

        private void TryStart(Character local, int actor, RopeLink link) {
            int partner = link.Partner(actor);
            Footing footing = _actors.FootingOf(partner);
            // Each check bails out without side effects, so the held rope is only released once
            // every condition, including the reach test, has passed.
            if (partner <= 0 || (!IsHelpless(footing) && footing != Footing.Climbing) || _actors.IsDead(partner) || !_characters.TryFind(partner, out Character target)) {
                return;
            }
            if (!CanReach(local, target, StartRange)) {
                return;
            }
            // The link is released here; GrabBack may grab the same link again if the attempt
            // gives up.
            _registry.Release(link);
            Target = partner;
            _activeFor = 0f;
            _standingFor = 0f;
            local.data.sincePressReach = 0f;
        }

        private void Keep(Character local, float deltaTime) {
            _activeFor += deltaTime;
            if (_actors.IsDead(Target) || !_characters.TryFind(Target, out Character target)) {
                Stop();
                return;
            }
            // Starting needs 3.5 m but keeping allows 4 m, so small movements near the edge do not
            // end the attempt at once.
            if (_activeFor > MaxSeconds || !CanReach(local, target, KeepRange)) {
                GrabBack(local);
                Stop();
                return;
            }
            Footing footing = _actors.FootingOf(Target);
            // Precedence groups this as Standing, or Unconscious and within 1.5 m. An unconscious
            // partner 1.2 m away counts (1.44 < 2.25) but one 2 m away does not. Any other footing
            // resets the standing timer to zero.
            bool raised = footing == Footing.Standing || footing == Footing.Unconscious && (target.Center - local.Center).sqrMagnitude < ArriveRange * ArriveRange;
            _standingFor = raised ? _standingFor + deltaTime : 0f;
            if (_standingFor >= StandSeconds) {
                Stop();
                return;
            }
            local.data.sincePressReach = 0f;
        }

        /// <summary>
        /// Grabs back only with empty hands, no rope already held and a footing the policy allows.
        /// If no link between the local actor and Target is found, nothing happens.
        /// </summary>
        private void GrabBack(Character local) {
            int actor = _registry.LocalActor;
            if (local.data.currentItem != null || _registry.TryGetHeld(actor, out _) || !_policy.CanHold(_actors.FootingOf(actor))) {
                return;
            }
            if (_registry.TryGet(actor, Target, out RopeLink link)) {
                _registry.Grab(link);
            }
        }

        /// <summary>
        /// Distance uses squared lengths. Beyond range and view cone, the local player must also
        /// hold no item and not be climbing.
        /// </summary>
        private bool CanReach(Character local, Character target, float range) {
            Vector3 toTarget = target.Center - local.Center;
            if (toTarget.sqrMagnitude > range * range || Vector3.Angle(local.data.lookDirection, toTarget) > MaxLookAngle) {
                return false;
            }
            return local.data.currentItem == null && !local.data.isClimbingAnything;
        }
    }
}
