/*
 * Computes and applies the rope pull on the local character each physics step, plus a simpler pull
 * on placed test dummies. Apply walks every link containing the local actor and unties links
 * reported as snapped. For each remaining link it picks an anchor, haul or default solver, sums
 * the forces, and records whether the rope is taut and whether a teammate pulls. The sum then
 * passes through ledge assistance and a mantle push toward the first lip found before being
 * applied as one force. Finally, air time is clamped while hanging or belayed. ReelInWatch keeps
 * history between calls, so Apply belongs in every fixed step.
 */
using System.Collections.Generic;
using System.Numerics;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Links;
using Velvinex.Plugin.Visual;
using Velvinex.Unity;
using UnityEngine;
using NumericsVector3 = System.Numerics.Vector3;
using UVector3 = UnityEngine.Vector3;

namespace Velvinex.Plugin.Handling {
    public sealed class RopeForces {
        /// <summary>
        /// Distance below a held partner's rope point used as the lip when the rope has no
        /// contacts; anchors use zero instead.
        /// </summary>
        private const float HandsAboveFloor = 1f;
        private readonly LinkRegistry _registry;
        private readonly StabilityResolver _stability;
        private readonly TensionSolver _tension;
        private readonly TensionSolver _anchorTension;
        private readonly TensionSolver _haulTension;
        private readonly LinkLengths _lengths;
        private readonly ActorStates _actors;
        private readonly RopePresenterPool _ropes;
        private readonly PelrirexConfig _config;
        private readonly IRopeObstacles _obstacles;
        private readonly LedgeAssist _ledge;
        private readonly MantleAssist _mantle;
        private readonly ReelInWatch _reelWatch = new ReelInWatch();
        private readonly List<RopeLink> _snapped = new List<RopeLink>();

        public RopeForces(LinkRegistry registry, StabilityResolver stability, TensionSolver tension, TensionSolver anchorTension,
            TensionSolver haulTension, LinkLengths lengths, ActorStates actors, RopePresenterPool ropes, PelrirexConfig config,
            IRopeObstacles obstacles, LedgeAssist ledge, MantleAssist mantle) {
            _registry = registry;
            _stability = stability;
            _tension = tension;
            _anchorTension = anchorTension;
            _haulTension = haulTension;
            _lengths = lengths;
            _actors = actors;
            _ropes = ropes;
            _config = config;
            _obstacles = obstacles;
            _ledge = ledge;
            _mantle = mantle;
        }

        public bool IsPulledByTeammate { get; private set; }
        public bool IsOnTautRope { get; private set; }

        public void Apply(Character local, int actor) {
            // Both flags are rebuilt from scratch on every call, so they only describe the latest
            // step.
            IsPulledByTeammate = false;
            IsOnTautRope = false;
            float stability = _stability.Resolve(actor, _registry.Links);
            UVector3 pull = UVector3.zero;
            bool anyHeld = false;
            bool climbHauled = false;
            bool lipKnown = false;
            Footing footing = _actors.FootingOf(actor);
            NumericsVector3 lip = NumericsVector3.Zero;
            NumericsVector3 lipOutside = NumericsVector3.Zero;
            _snapped.Clear();
            _reelWatch.Begin();
            foreach (RopeLink link in _registry.Links) {
                if (!link.Contains(actor)) {
                    continue;
                }
                int partner = link.Partner(actor);
                bool partnerIsAnchor = AnchorActors.IsAnchor(partner);
                bool partnerHeld = link.IsHeldBy(partner);
                // The watch is queried before the rope-point check, so a partner whose point is
                // briefly unavailable still keeps its reel history. Anchors are never queried.
                bool partnerReeling = !partnerIsAnchor && _reelWatch.IsReelingIn(link, partner, Time.fixedDeltaTime);
                if (!_actors.TryGetRopePoint(partner, partnerHeld, out UVector3 partnerPoint)) {
                    continue;
                }
                // Snapped links are only collected here and untied after the loop, so the
                // enumeration of _registry.Links does not depend on Untie. Anchor links are never
                // tested for snapping.
                if (!partnerIsAnchor && _tension.IsSnapped(local.Center.ToNumerics(), partnerPoint.ToNumerics())) {
                    _snapped.Add(link);
                    continue;
                }
                anyHeld |= partnerHeld;
                // An anchor partner uses _anchorTension, and a holding partner who is reeling in
                // uses _haulTension. Anything else uses _tension, for example a teammate who holds
                // but is not reeling.
                TensionSolver solver = partnerIsAnchor ? _anchorTension : partnerHeld && partnerReeling ? _haulTension : _tension;
                RopeSpan span = _ropes.SpanFor(link, actor);
                float length = _lengths.EffectiveLength(link);
                pull += solver.Solve(span, local.data.avarageVelocity.ToNumerics(), length, stability).ToUnity();
                bool loadable = solver.Load(span, length) > 0f;
                // A link only counts as pulling when it is loaded and its other end is an anchor
                // or is held. A loaded rope with a loose partner end still sets IsOnTautRope.
                bool pulling = (partnerIsAnchor || partnerHeld) && loadable;
                IsOnTautRope |= loadable;
                IsPulledByTeammate |= pulling && !partnerIsAnchor;
                // Only the first pulling link that yields a lip is used. Anchors pass a floor of
                // 0, so without contacts the lip is the anchor point itself.
                if (!lipKnown && pulling) {
                    lipKnown = TryGetLip(link, actor, partnerPoint.ToNumerics(), partnerIsAnchor ? 0f : HandsAboveFloor, local.Center.ToNumerics(),
                        out lip, out lipOutside);
                }
                // climbHauled limits the haul drag to one link per step. It only applies while
                // climbing with a reeling teammate and a positive configured force.
                if (!climbHauled && footing == Footing.Climbing && pulling && !partnerIsAnchor && partnerReeling && _config.ClimbHaulForce.Value > 0f) {
                    local.DragTowards(local.Center + span.Direction.ToUnity(), _config.ClimbHaulForce.Value);
                    climbHauled = true;
                }
            }
            _reelWatch.End();
            foreach (RopeLink link in _snapped) {
                _registry.Untie(link);
            }
            // Ledge assistance is only allowed while airborne or unconscious and with a positive
            // LedgePush setting.
            bool ledgeCanAssist = _config.LedgePush.Value > 0f && (footing == Footing.Airborne || footing == Footing.Unconscious);
            pull = _ledge.Adjust(pull.ToNumerics(), local.Center.ToNumerics(), local.data.avarageVelocity.ToNumerics(), ledgeCanAssist,
                _config.LedgePush.Value, Time.fixedDeltaTime, _obstacles).ToUnity();
            // Precedence reads this as (lip found, or mantle already pushing while a rope is held)
            // and not standing. A mantle in progress can therefore continue after the lip is lost,
            // as long as some partner holds.
            bool mantling = (lipKnown || _mantle.IsPushing && anyHeld) && footing != Footing.Standing;
            pull += _mantle.Push(local.Center.ToNumerics(), local.data.avarageVelocity.ToNumerics(), lip, lipOutside, mantling,
                _config.MantleStep.Value, _config.MantlePush.Value, Time.fixedDeltaTime, _obstacles).ToUnity();
            if (pull.sqrMagnitude > 0f) {
                local.AddForce(pull, 1f, 1f);
            }
            // Runs even when the pull is zero; the clamp then depends on the configured threshold
            // alone.
            KeepHangingLight(local, pull);
            if (anyHeld) {
                Belay(local);
            }
        }

        public void ApplyToDummies(TestDummies dummies) {
            foreach (TestDummy dummy in dummies.Placed) {
                ApplyToDummy(dummy);
            }
        }

        /// <summary>
        /// Dummies get only the default solver, with no snapping, ledge, mantle or anchor and held
        /// distinction.
        /// </summary>
        private void ApplyToDummy(TestDummy dummy) {
            float stability = _stability.Resolve(dummy.Actor, _registry.Links);
            UVector3 pull = UVector3.zero;
            foreach (RopeLink link in _registry.Links) {
                if (link.Contains(dummy.Actor)) {
                    pull += _tension.Solve(_ropes.SpanFor(link, dummy.Actor), dummy.Velocity.ToNumerics(), _lengths.EffectiveLength(link), stability).ToUnity();
                }
            }
            if (pull.sqrMagnitude > 0f) {
                dummy.Push(pull);
            }
        }

        /// <summary>
        /// With no wrap contacts, the lip sits floorBelowPartner below the partner point and the
        /// point beyond extends by the local-to-partner vector. For example, partner (0,5,0),
        /// center (0,0,0) and floor 1 give lip (0,4,0) and beyond (0,9,0). With contacts, the
        /// second and third path points from the local actor's end are used, counted from the back
        /// when the local actor is not FirstActor.
        /// </summary>
        private bool TryGetLip(RopeLink link, int actor, NumericsVector3 partnerPoint, float floorBelowPartner, NumericsVector3 center,
            out NumericsVector3 lip, out NumericsVector3 beyondLip) {
            lip = NumericsVector3.Zero;
            beyondLip = NumericsVector3.Zero;
            if (!_ropes.TryGetPath(link, out RopeWrapPath path)) {
                return false;
            }
            if (path.ContactCount == 0) {
                lip = partnerPoint - NumericsVector3.UnitY * floorBelowPartner;
                beyondLip = lip + (partnerPoint - center);
                return true;
            }
            IReadOnlyList<NumericsVector3> points = path.Points;
            bool firstIsActor = actor == link.FirstActor;
            lip = firstIsActor ? points[1] : points[points.Count - 2];
            beyondLip = firstIsActor ? points[2] : points[points.Count - 3];
            return true;
        }

        /// <summary>
        /// While airborne, an upward pull at or above SupportLoadThreshold clamps the
        /// since-grounded value to HangAirTimeCap.
        /// </summary>
        private void KeepHangingLight(Character local, UVector3 pull) {
            if (!local.data.isGrounded && pull.y >= _config.SupportLoadThreshold.Value) {
                local.ClampSinceGrounded(_config.HangAirTimeCap.Value);
            }
        }

        /// <summary>
        /// Only while climbing and out of stamina: outOfStaminaClimbingFor is capped at
        /// BelaySlideCap and the same air-time clamp is applied.
        /// </summary>
        private void Belay(Character local) {
            if (!local.data.isClimbing || !local.OutOfStamina()) {
                return;
            }
            local.data.outOfStaminaClimbingFor = Mathf.Min(local.data.outOfStaminaClimbingFor, _config.BelaySlideCap.Value);
            local.ClampSinceGrounded(_config.HangAirTimeCap.Value);
        }
    }
}
