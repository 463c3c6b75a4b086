using System;
using BepInEx.Configuration;
using Photon.Pun;

namespace Velvinex.Plugin.Data;

/// <summary>
/// A rope fact the host owns: one answer for everyone, whatever the local value might be.
/// </summary>
public sealed class HostFlag
{
    private readonly bool _fallback;
    private bool? _host;

    public HostFlag(string key, ConfigEntry<bool> local, bool fallback)
    {
        Key = key;
        Local = local;
        _fallback = fallback;
    }

    public event Action<bool>? Changed;

    public string Key { get; }
    public ConfigEntry<bool> Local { get; }

    /// <summary>
    /// The host reads its own config. A client uses the host's value once it arrives, and the
    /// fallback until then.
    /// </summary>
    public bool Value => PhotonNetwork.IsMasterClient ? Local.Value : _host ?? _fallback;

    public void ApplyHost(bool value)
    {
        var before = Value;
        _host = value;
        // Fires only when the effective value changes. On the host, _host does not affect Value,
        // so this never fires there.
        if (Value != before) Changed?.Invoke(Value);
    }

    /// <summary>The host's own value changed: everyone's follows it.</summary>
    public void ApplyLocal()
    {
        if (PhotonNetwork.IsMasterClient) Changed?.Invoke(Value);
    }

    public void ForgetHost()
    {
        // Raises no Changed event, even though Value may switch back to the fallback.
        _host = null;
    }
}
