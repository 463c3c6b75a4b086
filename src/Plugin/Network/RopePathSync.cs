/*
 * Shares the contact points and materials of rope paths through Photon raised events. Tick first
 * makes each path this client owns stop following remote data, then every 0.1 s encodes each
 * shared path it owns and sends it to the other players, skipping it when every value is within
 * 0.01 of the last send. OnEvent checks the code, payload shape, link key and tie id, then makes a
 * path this client does not own follow the decoded data. A player entering the room forces the
 * next round to send every owned path.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Visual;
using System.Numerics;

namespace Velvinex.Plugin.Network;

/// <summary>
/// Shares each held link's bent path by raised event. The client that owns a
/// link's path sends it to the others at a fixed interval, skipping sends
/// when the path has not changed; the others follow it.
/// </summary>
public sealed class RopePathSync : PhotonRoomCallbacks, IOnEventCallback
{
    private const byte EventCode = 0xAD;
    private const float SendInterval = 0.1f;
    private const float SameTolerance = 0.01f;
    /// <summary>
    /// Positions in the object array that Send builds and OnEvent unpacks.
    /// </summary>
    private const int KeyIndex = 0;
    private const int TieIndex = 1;
    private const int DataIndex = 2;
    private const int PayloadSize = 3;

    private static readonly RaiseEventOptions ToOthers = new()
    {
        Receivers = ReceiverGroup.Others,
    };

    private readonly LinkRegistry _registry;
    private readonly RopePresenterPool _ropes;
    private readonly RopePathAuthority _authority = new();
    private readonly RopePathCodec _codec = new();
    /// <summary>
    /// Last payload sent per link key; Forget drops an entry so the next send for that key is never
    /// skipped.
    /// </summary>
    private readonly Dictionary<string, float[]> _lastSent = new();
    /// <summary>
    /// Buffers the codec decodes into before they are handed to Follow.
    /// </summary>
    private readonly List<Vector3> _contacts = [];
    private readonly List<float> _materials = [];
    private float _sendTimer;
    private bool _resendAll;

    public RopePathSync(LinkRegistry registry, RopePresenterPool ropes)
    {
        _registry = registry;
        _ropes = ropes;
    }

    /// <param name="localActor">The actor this client acts as.</param>
    public void Tick(int localActor, float deltaTime)
    {
        foreach (var link in _registry.Links)
        {
            // Runs every tick, not only on send rounds, so a path switches to leading as soon as
            // this client owns it.
            if (_authority.Owns(link, localActor)
                && _ropes.TryGetPath(link, out var path)
                && path.IsFollowing)
            {
                // A path this client owns stops following remote data.
                path.Lead();
            }
        }

        _sendTimer += deltaTime;
        if (_sendTimer < SendInterval)
            return;

        _sendTimer = 0f;
        foreach (var link in _registry.Links)
        {
            if (_authority.IsShared(link) && _authority.OwnerOf(link) == localActor)
            {
                Send(link);
            }
        }

        // Cleared after a full round, so one entering player causes one forced round of sends.
        _resendAll = false;
    }

    public void Forget(RopeLink link) => _lastSent.Remove(link.Key);

    public void OnEvent(EventData photonEvent)
    {
        // A tie id that differs from the registry's link drops a path sent for an earlier tie of
        // the same pair.
        if (photonEvent.Code != EventCode
            || photonEvent.CustomData is not object[] { Length: PayloadSize } content
            || content[KeyIndex] is not string key
            || content[TieIndex] is not long tieId
            || content[DataIndex] is not float[] data
            || !LinkKeys.TryParse(key, out var first, out var second)
            || !_registry.TryGet(first, second, out var link)
            || link.TieId != tieId)
        {
            return;
        }

        // The owner never takes remote data for its own path.
        if (_authority.Owns(link, _registry.LocalActor)
            || !_ropes.TryGetPath(link, out var path)
            || !_codec.TryDecode(data, _contacts, _materials))
        {
            return;
        }

        path.Follow(_contacts, _materials);
    }

    public override void OnPlayerEnteredRoom(Player newPlayer) => _resendAll = true;

    private void Send(RopeLink link)
    {
        // Paths with fewer than two points are not sent.
        if (!_ropes.TryGetPath(link, out var path) || path.Points.Count < 2)
            return;

        var data = _codec.Encode(path.Points, path.Materials);
        if (!_resendAll
            && _lastSent.TryGetValue(link.Key, out var last)
            && IsSame(last, data))
        {
            return;
        }

        // Recorded before raising, so the next round compares against this payload.
        _lastSent[link.Key] = data;
        PhotonNetwork.RaiseEvent(EventCode,
            new object[] { link.Key, link.TieId, data },
            ToOthers, SendOptions.SendReliable);
    }

    private bool IsSame(float[] last, float[] data)
    {
        // A different length counts as changed, for example when the path gains a contact.
        if (last.Length != data.Length)
            return false;

        for (var i = 0; i < data.Length; i++)
        {
            // Absolute difference per value: 1.004 against 1.0 counts as the same, 1.02 does not.
            if (Math.Abs(last[i] - data[i]) > SameTolerance)
                return false;
        }

        return true;
    }
}
