/*
 * Fills the PelrirexHooks fields for the held and aimed rope, the tied partners, and the held
 * rope's length, colour and tint, all for one actor. It reads them from the link registry, reel,
 * presenter pool and hold input, and Clear resets them. Partners are gathered first, then the held
 * link's values, then the interactible ropes.
 */
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Visual;

namespace Velvinex.Plugin.Patches
{
    // The held-rope state one tick publishes for the interaction, gauge and badge patches:
    // the held and aimed rope, partner actors for the badges, and the held rope's effective
    // length and colour. Cleared on every gap.
    public sealed class HeldRopeFeed
    {
        readonly LinkRegistry _registry;
        readonly RopeReel _reel;
        readonly RopeHandPolicy _policy;
        readonly RopePresenterPool _ropes;
        readonly Input.LinkHoldInput _linkHold;
        readonly Links.LinkColors _colors;
        readonly BepInEx.Configuration.ConfigEntry<float> _ropeColor;

        public HeldRopeFeed(LinkRegistry registry, RopeReel reel, RopeHandPolicy policy,
            RopePresenterPool ropes, Input.LinkHoldInput linkHold, Links.LinkColors colors,
            BepInEx.Configuration.ConfigEntry<float> ropeColor)
        {
            _registry = registry; _reel = reel; _policy = policy; _ropes = ropes;
            _linkHold = linkHold; _colors = colors; _ropeColor = ropeColor;
        }

        public void Publish(int actor, Footing footing, UnityEngine.Transform view)
        {
            CollectPartners(actor);

            var holding = _registry.TryGetHeld(actor, out var link);
            PelrirexHooks.HeldRopeLength = holding ? _reel.EffectiveLength(link) : 0f;
            // A colour is published only when the actor holds a link, the configured tint is above
            // zero and the link has a colour; otherwise null keeps the vanilla colour.
            PelrirexHooks.HeldRopeColor = holding && _ropeColor.Value > 0f && _colors.TryGetColor(link, out var linkColor)
                ? linkColor : (UnityEngine.Color?)null;
            PelrirexHooks.HeldRopeTint = _ropeColor.Value;

            PelrirexHooks.HeldRope = _ropes.TryGetHeld(actor, out var held) ? held : null;
            // Aiming is skipped while a link hold action is running or the footing cannot hold a
            // rope. The ray starts at the view and points along its forward axis.
            if (!_linkHold.HasAction && _policy.CanHold(footing)
                && _ropes.TryAim(new UnityEngine.Ray(view.position, view.forward), actor, out var aimed, out _))
                PelrirexHooks.AimedRope = aimed;
            else PelrirexHooks.AimedRope = null;
        }

        public void Clear()
        {
            PelrirexHooks.HeldRope = null; PelrirexHooks.AimedRope = null;
            PelrirexHooks.TiedPartners.Clear();
            PelrirexHooks.HeldRopeLength = 0f; PelrirexHooks.HeldRopeColor = null;
        }

        void CollectPartners(int actor)
        {
            // The partner set is rebuilt from scratch each tick, and links whose first actor is an
            // anchor are left out, so anchor links never count as partners.
            PelrirexHooks.TiedPartners.Clear();
            foreach (var link in _registry.Links)
                if (link.Contains(actor) && !AnchorActors.IsAnchor(link.FirstActor))
                    PelrirexHooks.TiedPartners.Add(link.Partner(actor));
        }
    }
}
