using Velvinex.Core.Data;

namespace Velvinex.Plugin.Data;

/// <summary>
/// The local rope settings, except that the maximum length comes from the host once the
/// host has sent one.
/// </summary>
public sealed class LobbyRopeSettings : IRopeSettings
{
    private readonly PelrirexConfig _local;
    /// <summary>
    /// -1 means the host has sent nothing. Any value of zero or less from the host also falls back
    /// to the local maximum.
    /// </summary>
    private float _hostMaxLength = -1f;

    public LobbyRopeSettings(PelrirexConfig local)
    {
        _local = local;
    }

    public float MinLength => _local.MinLength;
    /// <summary>
    /// Only the maximum length follows the host. Every other setting stays local.
    /// </summary>
    public float MaxLength => _hostMaxLength > 0f ? _hostMaxLength : _local.MaxLength;
    public float ReelSpeed => _local.ReelSpeed;
    public float ArmStrength => _local.ArmStrength;
    public float ReelStaminaPerMeter => _local.ReelStaminaPerMeter;
    public float Stiffness => _local.Stiffness;
    public float Damping => _local.Damping;
    public float MaxPull => _local.MaxPull;
    public float SnapDistance => _local.SnapDistance;
    public float BraceResistance => _local.BraceResistance;
    public float GroupBonus => _local.GroupBonus;
    public float ChainSupport => _local.ChainSupport;
    public float MaxStability => _local.MaxStability;
    public float TieHoldSeconds => _local.TieHoldSeconds;
    public float UntieHoldSeconds => _local.UntieHoldSeconds;

    /// <summary>The maximum length the host sent.</summary>
    public void ApplyHostMaxLength(float maxLength)
    {
        _hostMaxLength = maxLength;
    }

    public void ForgetHost()
    {
        // Back to the local maximum. No event is raised.
        _hostMaxLength = -1f;
    }
}
