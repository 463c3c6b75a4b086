using BepInEx.Configuration;

namespace Velvinex.Plugin.Handling;

/// <summary>
/// A pull from a teammate on the rope frees the local character: it unsticks them and
/// eases the afflictions that hold them in place.
/// </summary>
public sealed class RopeRescue
{
    private readonly ConfigEntry<bool> _enabled;

    public RopeRescue(ConfigEntry<bool> enabled)
    {
        _enabled = enabled;
    }

    /// <summary>
    /// The stuck state is cleared at once. Each affliction drops by 1 per tick, so a heavy web
    /// takes several ticks of pulling.
    /// </summary>
    public void Tick(Character local, bool pulledByTeammate)
    {
        if (!_enabled.Value || !pulledByTeammate) return;

        if (local.IsStuck()) local.UnStick();

        var afflictions = local.refs.afflictions;
        Free(afflictions, CharacterAfflictions.STATUSTYPE.Web);
        Free(afflictions, CharacterAfflictions.STATUSTYPE.Spores);
    }

    private void Free(CharacterAfflictions afflictions, CharacterAfflictions.STATUSTYPE status)
    {
        // A status at zero is left alone.
        if (afflictions.GetCurrentStatus(status) > 0f)
        {
            afflictions.SubtractStatus(status, 1f, false, false);
        }
    }
}
