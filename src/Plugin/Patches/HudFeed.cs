/*
 * Derives the HUD state for one actor from the anchor board, anchor ropes, link hold input and
 * registry, then writes it to PelrirexHooks; Clear resets the prompts, reticle, progress and hook.
 * The prompt mode depends on one check. If the actor holds a rope and no link hold action is
 * running, Release, Pull and Unwind are shown. Otherwise Tie or Untie is shown while a hold action
 * runs, and nothing is shown when none does.
 */
using BepInEx.Configuration;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Input;
using Velvinex.Plugin.Links;
using Velvinex.Plugin.Visual;
using Velvinex.Core.Links;

namespace Velvinex.Plugin.Patches
{
    // Everything one local tick publishes for the HUD patches: hook indicator, reticle,
    // hold progress and the prompt lines with their keys. Cleared on every gap.
    public sealed class HudFeed
    {
        const string KeyboardPrefix = "<Keyboard>", DefaultInteractPath = "<Keyboard>/e";

        readonly LinkRegistry _registry;
        readonly LinkHoldInput _linkHold;
        readonly AnchorBoard _anchors;
        readonly Handling.AnchorRopes _anchorRopes;
        readonly ConfigEntry<string> _linkKey, _pullKey, _unwindKey;

        public HudFeed(LinkRegistry registry, LinkHoldInput linkHold, AnchorBoard anchors,
            Handling.AnchorRopes anchorRopes, ConfigEntry<string> linkKey, ConfigEntry<string> pullKey,
            ConfigEntry<string> unwindKey)
        {
            _registry = registry; _linkHold = linkHold; _anchors = anchors; _anchorRopes = anchorRopes;
            _linkKey = linkKey; _pullKey = pullKey; _unwindKey = unwindKey;
        }

        public void Publish(int actor)
        {
            // Without an anchor, the default state shows no hook. With one, the lock, maximum and
            // retracting flags and the meters of the actor's own anchor rope are reported.
            PelrirexHooks.Hook = !_anchors.Has(actor) ? default
                : new HookIndicatorState(true, _anchorRopes.IsOwnLocked, _anchorRopes.IsOwnAtMax,
                    _anchorRopes.IsOwnRetracting, _anchorRopes.OwnMeters);
            PelrirexHooks.ShowCarabinerReticle = _linkHold.HasAction;
            PelrirexHooks.LinkHoldProgress = _linkHold.Progress;
            // Holding a rope gives Release mode only while no link hold action is running; a
            // running action takes over the prompt as Tie or Untie instead.
            PelrirexHooks.ReleasePrompt = _registry.TryGetHeld(actor, out _) && !_linkHold.HasAction;
            PelrirexHooks.PullPrompt = PelrirexHooks.ReleasePrompt ? PelrirexTexts.Pull : null;
            PelrirexHooks.PullKeyPath = _pullKey.Value;
            PelrirexHooks.UnwindPrompt = PelrirexHooks.ReleasePrompt ? PelrirexTexts.Unwind : null;
            PelrirexHooks.UnwindKeyPath = _unwindKey.Value;
            // In Release mode the key shown beside the prompt is the keyboard interact binding
            // rather than the configured link key.
            if (PelrirexHooks.ReleasePrompt) { PelrirexHooks.LinkPrompt = PelrirexTexts.Release; PelrirexHooks.LinkKeyPath = InteractKeyPath(); }
            else
            {
                PelrirexHooks.LinkPrompt = _linkHold.HasAction
                    ? (_linkHold.TargetIsLinked ? PelrirexTexts.Untie : PelrirexTexts.Tie) : null;
                PelrirexHooks.LinkKeyPath = _linkKey.Value;
            }
        }

        public void Clear()
        {
            PelrirexHooks.Hook = default; PelrirexHooks.ShowCarabinerReticle = false;
            PelrirexHooks.LinkHoldProgress = 0f; PelrirexHooks.LinkPrompt = null;
            PelrirexHooks.ReleasePrompt = false; PelrirexHooks.PullPrompt = null;
            PelrirexHooks.UnwindPrompt = null;
        }

        // Interaction is rebindable, so show the player's actual keyboard key.
        string InteractKeyPath()
        {
            // Returns the first binding whose effective path starts with the keyboard prefix. For
            // example, a rebinding to "<Keyboard>/f" yields that path. With no keyboard binding,
            // the default path is used.
            foreach (var binding in CharacterInput.action_interact.bindings)
                if (binding.effectivePath.StartsWith(KeyboardPrefix)) return binding.effectivePath;
            return DefaultInteractPath;
        }
    }
}
