/*
 * Wraps one IRopeSettings in another with the same shape. Three of its fifteen values, stiffness,
 * damping and maximum pull, can come from config entries, and the other twelve always come from
 * the wrapped base. Nothing is copied when it is built; every property reads the base or the entry
 * when it is asked.
 */
using BepInEx.Configuration;
using Velvinex.Core.Data;

namespace Velvinex.Plugin.Data;

/// <summary>
/// Another rope's settings with its own stiffness, damping and maximum pull. An entry left null
/// keeps the base value, and every read follows the entry's current value.
/// </summary>
public sealed class RopeSettingsOverride : IRopeSettings
{
    private readonly IRopeSettings _base;
    private readonly ConfigEntry<float>? _stiffness;
    private readonly ConfigEntry<float>? _damping;
    private readonly ConfigEntry<float>? _maxPull;

    public RopeSettingsOverride(IRopeSettings baseSettings, ConfigEntry<float>? stiffness,
        ConfigEntry<float>? damping, ConfigEntry<float>? maxPull)
    {
        _base = baseSettings;
        _stiffness = stiffness;
        _damping = damping;
        _maxPull = maxPull;
    }

    public float MinLength => _base.MinLength;
    public float MaxLength => _base.MaxLength;
    public float ReelSpeed => _base.ReelSpeed;
    public float ArmStrength => _base.ArmStrength;
    public float ReelStaminaPerMeter => _base.ReelStaminaPerMeter;
    /// <summary>
    /// With _stiffness null this is _base.Stiffness; with an entry holding 120 it is 120, whatever
    /// the base says.
    /// </summary>
    public float Stiffness => _stiffness?.Value ?? _base.Stiffness;
    public float Damping => _damping?.Value ?? _base.Damping;
    public float MaxPull => _maxPull?.Value ?? _base.MaxPull;
    public float SnapDistance => _base.SnapDistance;
    public float BraceResistance => _base.BraceResistance;
    public float GroupBonus => _base.GroupBonus;
    public float ChainSupport => _base.ChainSupport;
    public float MaxStability => _base.MaxStability;
    public float TieHoldSeconds => _base.TieHoldSeconds;
    public float UntieHoldSeconds => _base.UntieHoldSeconds;
}
