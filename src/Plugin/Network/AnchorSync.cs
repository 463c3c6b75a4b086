using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Links;
using UnityEngine.SceneManagement;

namespace Velvinex.Plugin.Network;

/// <summary>
/// Publishes the vest anchors through the room's custom properties, keyed by
/// the owning player's actor number — the same convention as
/// <see cref="PhotonLinkTransport"/>, one key per writer, so nobody overwrites
/// anybody else. When a player leaves, the host clears that player's key.
/// </summary>
public sealed class AnchorSync : PhotonRoomCallbacks
{
    private readonly AnchorBoard _board;
    private readonly HostFlag _rule;
    private readonly AnchorPayloadCodec _codec = new();

    public AnchorSync(AnchorBoard board, HostFlag rule)
    {
        _board = board;
        _rule = rule;
    }

    /// <summary>
    /// True while the join snapshot is being read.
    /// </summary>
    public bool IsReadingSnapshot { get; private set; }

    public override void Enable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
        base.Enable();
    }

    public override void Disable()
    {
        base.Disable();
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    /// <summary>Anchor where this client's player stands, and share it.</summary>
    public void Place(AnchorPlacement placement)
    {
        var actor = Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
        // Read always skips our own actor, so this is the only place our anchor enters the board.
        _board.Set(actor, placement);
        Write(actor, _codec.Encode(placement));
    }

    /// <summary>Drop this client's anchor and tell everyone to stop drawing it.</summary>
    public void RemoveOwn()
    {
        var actor = Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
        _board.Remove(actor);
        Write(actor, null);
    }

    public override void OnJoinedRoom()
    {
        // Our anchor goes too, since the cleared key below means it is no longer shared.
        _board.Clear();
        // A client that reconnected into the same room still publishes its
        // stale anchor: clear it before reading, so nobody ever draws it.
        Write(Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber, null);
        IsReadingSnapshot = true;
        Read(Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties);
        IsReadingSnapshot = false;
    }

    public override void OnLeftRoom()
    {
        _board.Clear();
    }

    public override void OnRoomPropertiesUpdate(
        ExitGames.Client.Photon.Hashtable propertiesThatChanged)
    {
        Read(propertiesThatChanged);
    }

    public override void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        // Every client forgets the anchor locally, but only one write is needed to erase the key.
        _board.Remove(otherPlayer.ActorNumber);
        // The anchor's writer is gone, so nobody else would erase the dead
        // key: the host sweeps it out.
        if (Photon.Pun.PhotonNetwork.IsMasterClient)
        {
            Write(otherPlayer.ActorNumber, null);
        }
    }

    private void Read(ExitGames.Client.Photon.Hashtable properties)
    {
        var localActor = Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber;
        foreach (var entry in properties)
        {
            if (entry.Key is not string key
                || !_codec.TryParseKey(key, out var actor)
                || actor == localActor)
            {
                continue; // our own anchor is already on the board
            }

            // A turned-off rule, a cleared (null) or undecodable payload, or an actor no longer in
            // the room all remove the anchor rather than keep an old one.
            if (_rule.Value
                && entry.Value is string payload
                && _codec.TryDecode(payload, out var placement)
                && Photon.Pun.PhotonNetwork.CurrentRoom.GetPlayer(actor) is not null)
            {
                _board.Set(actor, placement);
            }
            else
            {
                _board.Remove(actor);
            }
        }
    }

    private void Write(int owner, string? payload)
    {
        // Outside a room there is nowhere to publish; board changes stay local.
        if (!Photon.Pun.PhotonNetwork.InRoom)
        {
            return;
        }

        // A null value deletes the key from the room properties. Only the owner's key is touched.
        Photon.Pun.PhotonNetwork.CurrentRoom.SetCustomProperties(
            new ExitGames.Client.Photon.Hashtable { [_codec.KeyOf(owner)] = payload });
    }

    /// <summary>
    /// A new level starts on every scene load: drop this client's anchor and
    /// forget everyone else's.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (!Photon.Pun.PhotonNetwork.InRoom)
        {
            return;
        }

        // Writes only when we actually had an anchor, so a scene load without one sends nothing.
        if (_board.Has(Photon.Pun.PhotonNetwork.LocalPlayer.ActorNumber))
        {
            RemoveOwn();
        }

        // Everyone else's anchors are dropped locally only. Their owners clear their own keys on
        // their own scene load.
        _board.Clear();
    }
}
