/*
 * Turns scroll input into a new reel amount for one actor's end of a rope link, together with the
 * stamina that reeling in costs. Non-negative input reels out, lowering the reel toward zero at
 * ReelSpeed, or at AirborneReelOutFactor of it when airborne. Negative input reels in at a speed
 * slowed by load against ArmStrength, capped by stamina and by the room left after the partner's
 * held reel. The hand policy can refuse either direction for the current footing, which leaves the
 * reel unchanged at no cost.
 */
using System;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;

namespace Velvinex.Core.Physics;

public readonly struct ReelStep
{
    public ReelStep(float reel, float staminaCost)
    {
        Reel = reel;
        StaminaCost = staminaCost;
    }

    public float Reel { get; }

    public float StaminaCost { get; }
}

public sealed class RopeReel
{
    public const float MinReelInFactor = 0.15f;
    
    public const float AirborneReelOutFactor = 0.3f;

    private readonly IRopeSettings _settings;

    private readonly RopeHandPolicy _policy;

    public RopeReel(IRopeSettings settings, RopeHandPolicy policy)
    {
        _settings = settings;
        _policy = policy;
    }

    public float FullLength => _settings.MaxLength;

    /// <summary>
    /// More reel means a shorter rope: the length is MaxLength minus the link's TotalReel, kept
    /// within MinLength and MaxLength.
    /// </summary>
    public float EffectiveLength(RopeLink link)
    {
        return Math.Clamp(
            _settings.MaxLength - link.TotalReel,
            _settings.MinLength,
            _settings.MaxLength);
    }

    public ReelStep StepReel(
        RopeLink link,
        int actor,
        float scrollInput,
        float deltaTime,
        float load,
        Footing footing,
        float stamina)
    {
        float current = link.EndOf(actor).Reel;
        if (scrollInput >= 0f)
        {
            return ReelOut(current, scrollInput, deltaTime, footing);
        }

        if (!_policy.CanReelIn(footing))
        {
            return new ReelStep(current, 0f);
        }

        float reelIn = -scrollInput * _settings.ReelSpeed * ReelInFactor(load) * deltaTime;
        float costPerMeter = StaminaPerMeter(load);
        if (costPerMeter > 0f)
        {
            // Example: ReelSpeed 2, input -1, factor 0.7 and deltaTime 0.5 give 0.7 m; at 3
            // stamina per metre with 1.5 stamina left, the cap cuts it to 0.5 m, costing 1.5.
            reelIn = Math.Min(reelIn, Math.Max(stamina, 0f) / costPerMeter);
        }

        float reel = Math.Clamp(current + reelIn, 0f, MaxReel(link, actor));
        float metersReeled = Math.Max(reel - current, 0f);
        return new ReelStep(reel, metersReeled * costPerMeter);
    }

    public float ReelForLength(RopeLink link, int actor, float length)
    {
        float partnerHeld = link.EndOf(link.Partner(actor)).HeldReel;
        return Math.Clamp(_settings.MaxLength - partnerHeld - length, 0f, MaxReel(link, actor));
    }

    public float ReelInFactor(float load)
    {
        if (load <= 0f)
        {
            return 1f;
        }

        if (_settings.ArmStrength <= 0f)
        {
            return 0f;
        }

        // Example: ArmStrength 100 and load 30 give 0.7; load 95 would give 0.05 and is raised to
        // MinReelInFactor.
        return Math.Clamp(1f - load / _settings.ArmStrength, MinReelInFactor, 1f);
    }

    public float StaminaPerMeter(float load)
    {
        if (load <= 0f)
        {
            return 0f;
        }

        float fraction = _settings.ArmStrength <= 0f
            ? 1f
            : Math.Min(load / _settings.ArmStrength, 1f);
        return _settings.ReelStaminaPerMeter * fraction;
    }

    private ReelStep ReelOut(float current, float scrollInput, float deltaTime, Footing footing)
    {
        if (!_policy.CanReelOut(footing))
        {
            return new ReelStep(current, 0f);
        }

        float rate = footing == Footing.Airborne
            ? _settings.ReelSpeed * AirborneReelOutFactor
            : _settings.ReelSpeed;
        return new ReelStep(Math.Max(current - scrollInput * rate * deltaTime, 0f), 0f);
    }

    private float MaxReel(RopeLink link, int actor)
    {
        float partnerHeld = link.EndOf(link.Partner(actor)).HeldReel;
        // Upper bound for this end's reel: the span between MaxLength and MinLength not already
        // taken by the partner's held reel, never negative.
        return Math.Max(_settings.MaxLength - _settings.MinLength - partnerHeld, 0f);
    }
}
