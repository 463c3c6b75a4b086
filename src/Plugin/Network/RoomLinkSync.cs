/*
 * Keeps the local link registry, the untied-key sweeper and the host-driven settings in step with
 * the room's custom properties. On join, local state is wiped, the registry is bound to the local
 * actor and the whole property set is read as a snapshot; later updates go through the same
 * ReadProperties path, which hands link and end keys to the transport and then applies max length
 * and flags. Whoever is master client publishes its own settings and unties links of departed
 * actors, and every two seconds of Tick time also unties and sweeps stale untied keys.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Data;

namespace Velvinex.Plugin.Network;

/// <summary>
/// Runs room-join snapshotting, live updates, empty-link sweeps and the
/// host's abandoned-link collection. Host duties track <c>IsMasterClient</c>
/// through migration.
/// </summary>
public sealed class RoomLinkSync : PhotonRoomCallbacks
{
    /// <summary>
    /// Seconds of accumulated Tick time between host rounds; at 60 ticks a second that is about 120
    /// ticks per round.
    /// </summary>
    private const float HostChoresInterval = 2f;
    /// <summary>
    /// Maximum age, on the Tick clock, handed to the sweeper's Collect.
    /// </summary>
    private const float SweepMaxAge = 30f;

    private readonly PhotonLinkTransport _transport;
    private readonly LinkRegistry _registry;
    private readonly UntiedKeySweeper _sweeper;
    private readonly DepartedUntieRule _departedRule;
    private readonly LobbyRopeSettings _settings;
    private readonly IReadOnlyList<HostFlag> _flags;
    private readonly PelrirexConfig _config;

    private float _hostTimer;
    /// <summary>
    /// Time from the latest Tick; ReadProperties passes it to Dispatch, so keys seen in a property
    /// update are stamped with that tick's time.
    /// </summary>
    private float _now;
    /// <summary>
    /// Scratch collections kept as fields and refilled on each use.
    /// </summary>
    private readonly HashSet<int> _present = [];
    private readonly List<RopeLink> _departed = [];
    private readonly List<LinkUpdate> _stale = [];

    public RoomLinkSync(PhotonLinkTransport transport, LinkRegistry registry,
        UntiedKeySweeper sweeper, DepartedUntieRule departedRule,
        LobbyRopeSettings settings, IReadOnlyList<HostFlag> flags, PelrirexConfig config)
    {
        _transport = transport;
        _registry = registry;
        _sweeper = sweeper;
        _departedRule = departedRule;
        _settings = settings;
        _flags = flags;
        _config = config;
    }

    /// <summary>
    /// True while the join snapshot is being applied.
    /// </summary>
    public bool IsReadingSnapshot { get; private set; }

    public bool IsHost => PhotonNetwork.IsMasterClient;

    public override void Enable()
    {
        _config.MaxLengthEntry.SettingChanged += OnMaxLengthChanged;
        foreach (var flag in _flags)
        {
            flag.Local.SettingChanged += OnFlagChanged;
        }

        // Handlers are attached first because base.Enable may run OnJoinedRoom at once when
        // already in a room.
        base.Enable();
    }

    public override void Disable()
    {
        base.Disable();
        if (_config.MaxLengthEntry is not null)
        {
            _config.MaxLengthEntry.SettingChanged -= OnMaxLengthChanged;
        }

        foreach (var flag in _flags)
        {
            if (flag.Local is not null)
            {
                flag.Local.SettingChanged -= OnFlagChanged;
            }
        }
    }

    public void Tick(float deltaTime, float now)
    {
        // Stored before the host check, so non-host clients also stamp dispatched keys with a
        // current time.
        _now = now;
        if (!PhotonNetwork.InRoom || !IsHost)
            return;

        _hostTimer += deltaTime;
        if (_hostTimer < HostChoresInterval)
            return;

        // Reset to zero, so time beyond the two seconds is dropped rather than carried over.
        _hostTimer = 0f;
        UntieDeparted();
        SweepUntied();
    }

    public override void OnJoinedRoom()
    {
        // Everything from a previous room is forgotten, so the snapshot replaces local state
        // instead of merging with it.
        _registry.Clear();
        _sweeper.Clear();
        _settings.ForgetHost();
        ForgetFlags();

        // Bound before the snapshot is read, so the registry knows the local actor while receiving
        // those links.
        _registry.Bind(PhotonNetwork.LocalPlayer.ActorNumber);
        IsReadingSnapshot = true;
        ReadProperties(PhotonNetwork.CurrentRoom.CustomProperties);
        IsReadingSnapshot = false;

        // A host publishes after reading, so its own settings overwrite any it found in the
        // snapshot.
        if (IsHost)
        {
            TakeHostDuties();
        }
    }

    public override void OnLeftRoom()
    {
        _registry.Clear();
        _sweeper.Clear();
        _settings.ForgetHost();
        ForgetFlags();
    }

    public override void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
    {
        ReadProperties(propertiesThatChanged);
    }

    public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        // Only the master client unties departed links; Tick repeats the same pass every host
        // round.
        if (IsHost)
        {
            UntieDeparted();
        }
    }

    public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        // A client promoted by migration republishes its settings and runs the untie pass.
        if (IsHost)
        {
            TakeHostDuties();
        }
    }

    private void ReadProperties(ExitGames.Client.Photon.Hashtable properties)
    {
        _transport.Dispatch(properties, _registry, _sweeper, _now);

        if (_transport.TryReadMaxLength(properties, out var maxLength))
        {
            _settings.ApplyHostMaxLength(maxLength);
        }

        foreach (var flag in _flags)
        {
            if (_transport.TryReadFlag(properties, flag.Key, out var value))
            {
                flag.ApplyHost(value);
            }
        }
    }

    private void TakeHostDuties()
    {
        _transport.PublishMaxLength(_config.MaxLength);
        foreach (var flag in _flags)
        {
            _transport.PublishFlag(flag.Key, flag.Local.Value);
        }

        UntieDeparted();
    }

    private void OnMaxLengthChanged(object? sender, EventArgs arguments)
    {
        if (PhotonNetwork.InRoom && IsHost)
        {
            _transport.PublishMaxLength(_config.MaxLength);
        }
    }

    private void OnFlagChanged(object? sender, EventArgs arguments)
    {
        foreach (var flag in _flags)
        {
            // The changed entry is matched by reference; ApplyLocal runs on every client, the
            // publish only on the host.
            if (ReferenceEquals(flag.Local, sender))
            {
                flag.ApplyLocal();
                if (PhotonNetwork.InRoom && IsHost)
                {
                    _transport.PublishFlag(flag.Key, flag.Local.Value);
                }
            }
        }
    }

    private void ForgetFlags()
    {
        foreach (var flag in _flags)
        {
            flag.ForgetHost();
        }
    }

    private void UntieDeparted()
    {
        _present.Clear();
        // Only active players, and their anchors, count as present.
        foreach (var player in PhotonNetwork.PlayerList)
        {
            // Inactive players stay in PlayerList but are left out here, so their links count as
            // departed.
            if (!player.IsInactive)
            {
                _present.Add(player.ActorNumber);
                _present.Add(AnchorActors.Of(player.ActorNumber));
            }
        }

        foreach (var link in _registry.Links)
        {
            KeepLocal(link.FirstActor);
            KeepLocal(link.SecondActor);
        }

        // Departed links are gathered into a separate list before any is untied, so the registry
        // is not changed while its Links are being walked.
        _departedRule.Collect(_registry.Links, _present, _departed);
        foreach (var link in _departed)
        {
            _registry.Untie(link);
        }
    }

    /// <summary>
    /// Keeps negative actors that are not anchors: no room player stands for
    /// them, so they never count as departed.
    /// </summary>
    private void KeepLocal(int actor)
    {
        // For example a negative actor that IsAnchor rejects is kept, while a positive actor no
        // longer in the room is not.
        if (actor < 0 && !AnchorActors.IsAnchor(actor))
        {
            _present.Add(actor);
        }
    }

    private void SweepUntied()
    {
        // Each stale key is deleted only if the room still holds the payload the sweeper observed.
        _sweeper.Collect(_now, SweepMaxAge, _stale);
        foreach (var stale in _stale)
        {
            _transport.DeleteIfUnchanged(stale);
        }
    }
}
