/*
 * Each tick, this class picks the aimed-at character through LinkTargetPicker, checks whether the
 * local actor is already linked to it, and feeds the key state into a HoldAction. A press starts a
 * hold that uses the untie time or the tie time, depending on that check. When the hold completes,
 * Complete checks the registry again and then ties or unties. _target is reset at the start of
 * every tick, so HasTarget, HasAction and TargetIsLinked describe only the current tick.
 */
using System;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Plugin.Data;

namespace Velvinex.Plugin.Input
{
    // Hold the key on a living character to tie a link, hold it again on the same link to untie it.
    public sealed class LinkHoldInput
    {
        private readonly LinkRegistry _registry;
        private readonly LinkTargetPicker _picker;
        private readonly KeyBinding _key;
        private readonly IRopeSettings _settings;
        private readonly HoldAction _hold = new HoldAction();
        private readonly HostFlag _lock;
        /// <summary>
        /// Fixed at the press, so Complete knows whether the hold was meant to tie or to untie.
        /// </summary>
        private bool _unties;
        private int _target;
        private bool _holdingRope;

        public LinkHoldInput(LinkRegistry registry, LinkTargetPicker picker, KeyBinding key, IRopeSettings settings,
                             HostFlag linkLock)
        {
            _registry = registry;
            _picker = picker;
            _key = key;
            _settings = settings;
            _lock = linkLock;
        }

        // Raised with the partner when a completed hold unties a link.
        public event Action<int> Untied;

        public bool HasTarget => _target != 0;

        /// <summary>
        /// While a rope is held, only tying an untied target is offered; the key reels the held rope otherwise.
        /// </summary>
        public bool HasAction => HasTarget && (!_holdingRope || !TargetIsLinked);

        public bool TargetIsLinked { get; private set; }

        public float Progress => _hold.Progress;

        public void Tick(Character local, int actor, Footing footing, UnityEngine.Transform view, bool holdingRope,
                         float deltaTime)
        {
            _target = 0;
            _holdingRope = holdingRope;
            // While the lock is set, no target is offered and any running hold is dropped.
            if (_lock.Value)
            {
                TargetIsLinked = false;
                _hold.Cancel();
                return;
            }

            if (local.CanDoInput() && footing != Footing.Unconscious
                && _picker.TryPick(local, view, out int target))
                _target = target;

            // Looked up from the local actor to the target. The link itself is discarded.
            TargetIsLinked = HasTarget && _registry.TryGet(actor, _target, out _);

            if (_key.WasPressed && HasAction)
            {
                _unties = TargetIsLinked;
                _hold.Begin(_target, _unties ? _settings.UntieHoldSeconds : _settings.TieHoldSeconds);
            }

            // Advance runs every tick, even without a press, given the current key state and
            // target. A true result completes the hold for this tick's target.
            if (_hold.Advance(_key.IsPressed, _target, deltaTime))
                Complete(actor, _target);
        }

        public void Cancel()
        {
            _target = 0;
            _hold.Cancel();
        }

        private void Complete(int actor, int partner)
        {
            // The registry is checked again because the link may have changed during the hold. A
            // tie hold on a target that has since become linked, or an untie hold on one that has
            // since become unlinked, does nothing.
            bool linked = _registry.TryGet(actor, partner, out RopeLink link);
            if (_unties && linked)
            {
                _registry.Untie(link);
                Untied?.Invoke(partner);
            }
            else if (!_unties && !linked)
            {
                _registry.Tie(actor, partner);
            }
        }
    }
}
