using BepInEx.Configuration;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Handling;

namespace Velvinex.Plugin.Patches
{
    // Publishes the camera and hand-up state of one local tick: whether the stable camera
    // is wanted, whether the player hangs, the hand-up target and whether the local player
    // needs a hand. Cleared on every gap.
    public sealed class AssistFeed
    {
        readonly LinkRegistry _registry;
        readonly AutoHandUp _handUp;
        readonly ConfigEntry<bool> _stableCamera;

        public AssistFeed(LinkRegistry registry, AutoHandUp handUp, ConfigEntry<bool> stableCamera)
        { _registry = registry; _handUp = handUp; _stableCamera = stableCamera; }

        public void Publish(int actor, Footing footing, bool hanging)
        {
            // True only when the stable camera setting is on and the player hangs.
            PelrirexHooks.CameraHanging = _stableCamera.Value & hanging;
            // Any link containing the actor counts, anchor links included.
            PelrirexHooks.StableCamera = _stableCamera.Value && IsTied(actor);
            PelrirexHooks.HandUpTarget = _handUp.Target;
            // Does not check links. HandUpPatches limits help to tied partners.
            PelrirexHooks.LocalNeedsHand = AutoHandUp.IsHelpless(footing) || footing == Footing.Climbing;
        }

        public void Clear()
        {
            PelrirexHooks.StableCamera = false; PelrirexHooks.CameraHanging = false;
            PelrirexHooks.HandUpTarget = 0; PelrirexHooks.LocalNeedsHand = false;
        }

        bool IsTied(int actor)
        {
            foreach (var link in _registry.Links) if (link.Contains(actor)) return true;
            return false;
        }
    }
}
