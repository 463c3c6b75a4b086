/*
 * Chooses a link target by its angle from the camera's forward direction. bestAngle starts at the
 * configured aim angle and shrinks whenever a candidate closer to the centre passes, so the last
 * candidate accepted is the best one. Characters are scanned first, skipping null, self, bots and
 * the dead; placed test dummies come next and can replace any character. Every candidate must be
 * within the interaction distance, with no terrain between the camera and its centre.
 */
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Links;
using UnityEngine;

namespace Velvinex.Plugin.Input
{
    // The living character most in front of the camera, within the configured aim window.
    public sealed class LinkTargetPicker
    {
        private readonly PelrirexConfig _config;
        private readonly TestDummies _dummies;

        public LinkTargetPicker(PelrirexConfig config, TestDummies dummies)
        {
            _config = config;
            _dummies = dummies;
        }

        public bool TryPick(Character self, Transform view, out int target)
        {
            target = 0;
            // A candidate must be strictly inside this angle. For example, with a value of 15, a
            // candidate at 14° is accepted, then one at 9° replaces it.
            float bestAngle = _config.LinkAimAngle.Value;

            foreach (Character candidate in Character.AllCharacters)
                if (candidate != null && candidate != self && !candidate.isBot && !candidate.data.dead
                    && IsBetter(view, candidate.Center, ref bestAngle))
                    target = CharacterDirectory.ActorOf(candidate);

            foreach (TestDummy dummy in _dummies.Placed)
                if (IsDummyAimed(dummy, view, ref bestAngle))
                    target = dummy.Actor;

            return target != 0;
        }

        // A dummy under the crosshair wins outright; otherwise it competes by angle.
        private bool IsDummyAimed(TestDummy dummy, Transform view, ref float bestAngle)
        {
            if (dummy.IsHitBy(new Ray(view.position, view.forward), Interaction.instance.distance))
            {
                // No angle is below zero, so later candidates can only beat this dummy by being
                // hit directly themselves.
                bestAngle = 0f;
                return true;
            }
            return IsBetter(view, dummy.Center, ref bestAngle);
        }

        private bool IsBetter(Transform view, Vector3 center, ref float bestAngle)
        {
            float maxDistance = Interaction.instance.distance;
            // Distance is compared squared against the interaction distance.
            if ((center - view.position).sqrMagnitude > maxDistance * maxDistance)
                return false;

            float angle = Vector3.Angle(view.forward, center - view.position);
            // The blocking line check runs only after the angle test passes, so candidates that
            // could not win skip it.
            if (angle >= bestAngle || IsBlocked(view.position, center))
                return false;

            bestAngle = angle;
            return true;
        }

        private bool IsBlocked(Vector3 from, Vector3 to)
        {
            return HelperFunctions.LineCheck(from, to, HelperFunctions.LayerType.Terrain).collider != null;
        }
    }
}
