using UnityEngine;
using Velvinex.Core.Data;
using Velvinex.Plugin.Visual;

namespace Velvinex.Plugin.Patches
{
    // Sequences the publishers that feed the patches each local tick, and clears them all
    // on every gap so nothing lingers.
    public sealed class PelrirexHookFeed
    {
        readonly HudFeed _hud;
        readonly HeldRopeFeed _heldRope;
        readonly AssistFeed _assist;

        public PelrirexHookFeed(HudFeed hud, HeldRopeFeed heldRope, AssistFeed assist)
        { _hud = hud; _heldRope = heldRope; _assist = assist; }

        public void Publish(int actor, Footing footing, UnityEngine.Transform view, bool hanging)
        {
            // The three publishers write separate hooks and are all refreshed in one tick before
            // the patches read them.
            _assist.Publish(actor, footing, hanging);
            _hud.Publish(actor);
            _heldRope.Publish(actor, footing, view);
        }

        public void Clear()
        {
            // Every publisher is cleared, so a gap leaves only the defaults that mean vanilla
            // behaviour.
            _assist.Clear(); _hud.Clear(); _heldRope.Clear();
        }
    }
}
