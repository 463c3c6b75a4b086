/*
 * Each tick, checks every rope link joining the local actor whose first actor is not an anchor.
 * For each one it compares the rope path length with the reel's effective length, and takes the
 * character's speed opposite the span direction. Both values go to RopeSnatch under the link key.
 * If the result reaches KnockdownSpeed while the character is vulnerable and not holding that
 * link, the character falls. Path versions are kept per link, so a reshaped path resets that
 * link's snatch history.
 */
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Visual;
using UnityEngine;
using static Velvinex.Unity.VectorConversion;

namespace Velvinex.Plugin.Handling;

public sealed class RopeKnockdown
{
    private readonly RopeSnatch _snatch = new();
    private readonly LinkRegistry _registry;
    private readonly RopeReel _reel;
    private readonly RopePresenterPool _ropes;
    private readonly PelrirexConfig _config;

    private readonly System.Collections.Generic.Dictionary<string, int> _pathVersions = new();

    public RopeKnockdown(LinkRegistry registry, RopeReel reel, RopePresenterPool ropes, PelrirexConfig config)
    {
        _registry = registry;
        _reel = reel;
        _ropes = ropes;
        _config = config;
    }

    public void Tick(Character local, int actor, float deltaTime)
    {
        // Vulnerable only while knockdown is enabled and the character is grounded, not falling,
        // alive and not passed out.
        var vulnerable = _config.EnableKnockdown.Value && local.data.isGrounded
                      && local.data.fallSeconds <= 0f && !local.data.dead && !local.data.passedOut;
        var velocity = local.data.avarageVelocity;

        foreach (var link in _registry.Links)
        {
            if (!link.Contains(actor) || AnchorActors.IsAnchor(link.FirstActor)) continue;
            // Runs before Measure, so a reset affects this tick's sample.
            SkipIfReshaped(link);

            var span = _ropes.SpanFor(link, actor);
            var measured = span.PathLength - _reel.EffectiveLength(link);
            // Only velocity opposite span.Direction counts: with direction (0,0,1), velocity
            // (0,0,-3) gives 3, while moving along it gives 0.
            var outward = Mathf.Max(-Vector3.Dot(velocity, span.Direction.ToUnity()), 0f);
            // Measured before the vulnerability check, so each link's samples keep updating even
            // while the character cannot fall.
            var snatch = _snatch.Measure(link.Key, measured, outward, deltaTime);
            if (!vulnerable || link.IsHeldBy(actor) || snatch < _config.KnockdownSpeed.Value) continue;

            local.Fall(_config.KnockdownSeconds.Value, 0f);
            // Cleared so one tick causes at most one Fall, while later links are still measured.
            vulnerable = false;
        }
    }

    public void Forget(RopeLink link)
    {
        _snatch.Forget(link.Key);
        _pathVersions.Remove(link.Key);
    }

    public void Clear()
    {
        _snatch.Clear();
        _pathVersions.Clear();
    }

    private void SkipIfReshaped(RopeLink link)
    {
        if (!_ropes.TryGetPath(link, out var path)) return;
        // A link seen for the first time just records its version without resetting anything.
        if (_pathVersions.TryGetValue(link.Key, out var seen) && seen != path.Version)
        {
            // A corner appeared since last tick: the length jumped but the reel did not.
            _snatch.Forget(link.Key);
        }
        _pathVersions[link.Key] = path.Version;
    }
}
