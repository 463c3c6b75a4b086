/*
 * Turns reel input into a smoothed reel velocity and applies it to every link the local actor
 * holds. It then publishes the actor's own rope ends at most once every 0.1 s. The pull and unwind
 * buttons beat the scroll keys, which beat the analog scroll value, and a negative target means
 * reeling in. For each held link, TensionSolver's load, shared out by TeamPull, feeds RopeReel.
 * RopeReel returns the reel change and a stamina cost, both applied locally before publishing.
 */
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Plugin.Visual;
using UnityEngine;

namespace Velvinex.Plugin.Handling {
    public sealed class ReelDriver {
        private const float PublishInterval = 0.1f;
        private const float ButtonScroll = 0.4f;
        private const float Smoothing = 4f;
        private const float MinVelocity = -1f;
        private const float MaxVelocity = 5f;
        private const float IdleVelocity = 0.001f;

        private readonly LinkRegistry _registry;
        private readonly RopeReel _reel;
        private readonly TensionSolver _tension;
        private readonly RopePresenterPool _ropes;
        private readonly TeamPull _team;
        private float _publishTimer;
        private float _velocity;
        private bool _changed;

        public ReelDriver(LinkRegistry registry, RopeReel reel, TensionSolver tension, RopePresenterPool ropes, TeamPull team) {
            _registry = registry;
            _reel = reel;
            _tension = tension;
            _ropes = ropes;
            _team = team;
        }

        public bool IsReelingIn { get; private set; }

        public void Tick(Character local, int actor, Footing footing, bool pulling, bool unwinding, float deltaTime) {
            float target = ScrollTarget(local.input, pulling, unwinding);
            IsReelingIn = target < 0f;
            // Lerp with t = deltaTime*4 eases toward the target: from 0 toward -0.4 with deltaTime
            // 0.02 gives -0.032. The clamp allows up to 5 outward but only 1 inward. Magnitudes at
            // or below 0.001 skip reeling, so the velocity can decay without touching the links.
            _velocity = Mathf.Clamp(Mathf.Lerp(_velocity, target, deltaTime * Smoothing), MinVelocity, MaxVelocity);
            if (Mathf.Abs(_velocity) > IdleVelocity) {
                Reel(local, actor, footing, _velocity, deltaTime);
            }
            Publish(actor, deltaTime);
        }

        /// <summary>
        /// Zeroing the velocity halts reeling at once instead of easing out. _changed is left
        /// alone, so a pending publish still goes out on the next Tick.
        /// </summary>
        public void Stop() {
            _velocity = 0f;
            IsReelingIn = false;
        }

        private float ScrollTarget(CharacterInput input, bool pulling, bool unwinding) {
            if (pulling) {
                return -ButtonScroll;
            }
            if (unwinding) {
                return ButtonScroll;
            }
            if (input.scrollForwardIsPressed) {
                return ButtonScroll;
            }
            if (input.scrollBackwardIsPressed) {
                return -ButtonScroll;
            }
            return input.scrollInput;
        }

        private void Reel(Character local, int actor, Footing footing, float velocity, float deltaTime) {
            foreach (RopeLink link in _registry.Links) {
                if (!link.IsHeldBy(actor)) {
                    continue;
                }
                float load = _team.SharedLoad(link, actor, _registry.Links, _tension.Load(_ropes.SpanFor(link, actor), _reel.EffectiveLength(link)));
                ReelStep step = _reel.StepReel(link, actor, velocity, deltaTime, load, footing, local.GetTotalStamina());
                if (step.StaminaCost > 0f) {
                    local.UseStamina(step.StaminaCost, true, false);
                }
                _registry.ReelLocally(link, step.Reel);
                _changed = true;
            }
        }

        /// <summary>
        /// The timer keeps growing while nothing changes, so the first change after an idle spell
        /// publishes on that same tick. After a publish, both the timer and the flag reset.
        /// </summary>
        private void Publish(int actor, float deltaTime) {
            _publishTimer += deltaTime;
            if (!_changed || _publishTimer < PublishInterval) {
                return;
            }
            _publishTimer = 0f;
            _changed = false;
            foreach (RopeLink link in _registry.Links) {
                if (link.IsHeldBy(actor)) {
                    _registry.PublishOwnEnd(link);
                }
            }
        }
    }
}
