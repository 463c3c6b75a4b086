/*
 * Gathers rope state for the local actor into text lines: a header about the player, lobby
 * settings, then one block per link. Build clears and refills one list and returns it on every
 * call, so the caller must copy it before calling again. Links containing the actor get a detailed
 * block from AddOwnLink; each other link gets a single line. Separate tension settings are used
 * when the partner is an anchor.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Plugin.Links;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// why a rope feels the way it does, laid out line by line for the overlay
public sealed class RopeDebugReport
{
    private const float Percent = 100f;
    private const string AnchorName = "крюк";
    private const string DummyName = "капсула";
    private const string UnknownName = "?";
    /// <summary>
    /// in NameOf, actors at or below this value are named as dummies, after the anchor check has
    /// run.
    /// </summary>
    private const int HighestDummyActor = TestDummies.FirstActor;

    private readonly LinkRegistry _registry;
    private readonly ActorStates _actors;
    private readonly StabilityResolver _stability;
    private readonly TensionSolver _tension;
    /// <summary>
    /// built in the constructor from the anchor settings and used when the partner is an anchor.
    /// </summary>
    private readonly TensionSolver _anchorTension;
    private readonly RopeReel _reel;
    private readonly LinkLengths _lengths;
    private readonly TeamPull _team;
    private readonly LedgeAssist _ledge;
    private readonly MantleAssist _mantle;
    private readonly RopePresenterPool _ropes;
    private readonly IRopeSettings _settings;
    private readonly IRopeSettings _anchorSettings;
    /// <summary>
    /// returned directly by Build and overwritten on the next call.
    /// </summary>
    private readonly List<string> _lines = new();

    public RopeDebugReport (
        LinkRegistry registry,
        ActorStates actors,
        StabilityResolver stability,
        TensionSolver tension,
        RopeReel reel,
        LinkLengths lengths,
        TeamPull team,
        LedgeAssist ledge,
        MantleAssist mantle,
        RopePresenterPool ropes,
        IRopeSettings settings,
        IRopeSettings anchorSettings)
    {
        _registry = registry;
        _actors = actors;
        _stability = stability;
        _tension = tension;
        _reel = reel;
        _lengths = lengths;
        _team = team;
        _ledge = ledge;
        _mantle = mantle;
        _ropes = ropes;
        _settings = settings;
        _anchorSettings = anchorSettings;
        _anchorTension = new TensionSolver(anchorSettings);
    }

    public IReadOnlyList<string> Build (Character local, int actor)
    {
        _lines.Clear();

        // stability is printed as a percent by multiplying it by 100.
        var stability = _stability.Resolve(actor, _registry.Links);
        var velocity = local.data.avarageVelocity;

        _lines.Add(
            $"ТЫ  actor {actor}  опора {_actors.FootingOf(actor)}  устойчивость {stability * Percent:0}%  " +
            $"скорость {velocity.magnitude:0.0} (верт {velocity.y:0.0})  в воздухе {local.data.sinceGrounded:0.00} с  " +
            $"выносливость {local.GetTotalStamina() * Percent:0}%");
        _lines.Add($"язык игры: {(int) LocalizedText.CURRENT_LANGUAGE} {LocalizedText.CURRENT_LANGUAGE}  подсказка «{Data.PelrirexTexts.Grab}»");
        _lines.Add(
            $"уступ: застрял {_ledge.StuckFor:0.00} с{(_ledge.IsPushing ? "  ОТТАЛКИВАНИЕ" : string.Empty)}");
        _lines.Add(
            $"на край: застрял {_mantle.StuckFor:0.00} с{(_mantle.IsPushing ? $"  ТОЛКАЮ к точке ({_mantle.Target.X:0.0}, {_mantle.Target.Y:0.0}, {_mantle.Target.Z:0.0})" : string.Empty)}");
        _lines.Add(
            $"лобби  maxLength {_settings.MaxLength:0.0}  хост {Photon.Pun.PhotonNetwork.IsMasterClient}  " +
            $"твои силы: Stiffness {_settings.Stiffness:0}  Damping {_settings.Damping:0}  MaxPull {_settings.MaxPull:0}  ArmStrength {_settings.ArmStrength:0}");

        // each link yields either an own block or one line, depending on whether it contains the
        // actor.
        foreach (var link in _registry.Links)
        {
            if (link.Contains(actor))
                AddOwnLink(link, actor, stability, velocity);
            else
                _lines.Add(
                    $"{link.Key}  чужая  длина {_lengths.EffectiveLength(link):0.00}  " +
                    $"держат {link.First.IsHeld}/{link.Second.IsHeld}");
        }

        return _lines;
    }

    private void AddOwnLink (RopeLink link, int actor, float stability, Vector3 velocity)
    {
        var partner = link.Partner(actor);
        var restLength = _lengths.EffectiveLength(link);
        var span = _ropes.SpanFor(link, actor);
        // positive means the path is longer than the rest length, e.g. path 5.30 with rest 5.00
        // gives 0.30; negative means slack.
        var stretch = span.PathLength - restLength;

        // the load is measured along the rope's path through its points
        var anchor = AnchorActors.IsAnchor(partner);
        var tension = anchor ? _anchorTension : _tension;
        var load = tension.Load(span, restLength);
        // magnitude of the force Solve returns for this velocity and stability.
        var felt = tension.Solve(span, velocity.ToNumerics(), restLength, stability).Length();
        var cap = anchor ? _anchorSettings.MaxPull : _settings.MaxPull;
        // flagged once the load reaches the cap, e.g. load 620 against a cap of 600.
        var capped = load >= cap;

        _lines.Add(
            $"— {NameOf(partner)} ({link.Key})  держишь {link.IsHeldBy(actor)}  держит партнёр {link.IsHeldBy(partner)}  опора партнёра {_actors.FootingOf(partner)}");
        _lines.Add(
            $"   длина {restLength:0.00}  путь {span.PathLength:0.00}  растяжение {stretch:0.00}  " +
            $"смотано тобой {link.EndOf(actor).Reel:0.00} / партнёром {link.EndOf(partner).Reel:0.00}  точек {_ropes.SegmentsOf(link)}");
        _lines.Add(
            $"   на тебя: нагрузка {load:0.0}/{cap:0}{(capped ? " ПОТОЛОК" : string.Empty)}  " +
            $"тяга с учётом устойчивости {felt:0.0}");

        // the partner's side is only an estimate from the local settings;
        // his own MaxPull decides the actual pull
        if (AnchorActors.IsAnchor(partner)) return;

        var partnerStability = _stability.Resolve(partner, _registry.Links);
        // estimated pull scaled by how unstable the partner is, e.g. load 40 with partner
        // stability 0.75 gives 10.
        var guess = load * (1f - partnerStability);
        _lines.Add(
            $"   на партнёра (оценка по твоим настройкам): устойчивость {partnerStability * Percent:0}%  " +
            $"тяга {guess:0.0}  (решает его MaxPull)");

        // the reeling line appears only while the local actor holds this link.
        if (!link.IsHeldBy(actor)) return;

        var helpers = _team.HelpersFor(link, actor, _registry.Links);
        // the shared load drives the printed reel speed factor and stamina per metre.
        var shared = _team.SharedLoad(link, actor, _registry.Links, load);
        _lines.Add(
            $"   сматывание: скорость {_reel.ReelInFactor(shared) * Percent:0}%  помощников {helpers} (×{_team.Multiplier(helpers):0.00})  " +
            $"нагрузка на руки {shared:0.0}/{_settings.ArmStrength:0}  выносливость {_reel.StaminaPerMeter(shared):0.000}/м");
    }

    private string NameOf (int actor)
    {
        if (AnchorActors.IsAnchor(actor)) return AnchorName;
        if (actor <= HighestDummyActor) return DummyName;

        // outside a room CurrentRoom is null, and unknown actors print as "?".
        var player = Photon.Pun.PhotonNetwork.CurrentRoom?.GetPlayer(actor);
        return player != null ? player.NickName : UnknownName;
    }
}
