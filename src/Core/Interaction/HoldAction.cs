/*
 * Times a press-and-hold on one target. Begin starts the timer, then Advance is called each frame.
 * Advance cancels as soon as the button is released or the target changes, and returns true once
 * when elapsed time reaches the duration, after which the action is inactive again. Target 0 means
 * none, so Begin(0, …) stays inactive.
 */
using System;

namespace Velvinex.Core.Interaction
{
    public sealed class HoldAction
    {
        public const int NoTarget = 0;

        private float _elapsed;
        private float _duration;

        public int Target { get; private set; }

        public bool IsActive => Target != NoTarget;

        public float Progress
        {
            get
            {
                // A zero, negative or NaN duration yields zero progress; the negated comparison
                // also catches NaN.
                if (!IsActive || !(_duration > 0f))
                    return 0f;
                return Math.Min(_elapsed / _duration, 1f);
            }
        }

        public void Begin(int target, float duration)
        {
            Target = target;
            _duration = duration;
            _elapsed = 0f;
        }

        public void Cancel()
        {
            Target = NoTarget;
            _elapsed = 0f;
        }

        public bool Advance(bool isHeld, int currentTarget, float deltaTime)
        {
            if (!IsActive)
                return false;
            if (!isHeld || currentTarget != Target)
            {
                Cancel();
                return false;
            }
            _elapsed += deltaTime;
            // With duration 1 and steps of 0.4, the third call returns true, when elapsed reaches
            // 1.2.
            if (_elapsed < _duration)
                return false;
            Cancel();
            return true;
        }
    }
}
