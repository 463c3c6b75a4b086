// Host side of the Photon stand-in (not part of PUN): the test or example plays the room server and the
// other players: join and leave, remote players, master switches, remote writes and events.
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun;

public static class PhotonHost
{
    private const int LocalActor = 1;
    private const int FirstRemoteActor = LocalActor + 1;

    private static int _nextActor = FirstRemoteActor;

    /// <summary>Every event RaiseEvent sent, in order.</summary>
    public static IReadOnlyList<(byte Code, object Content, RaiseEventOptions Options)> Sent => PhotonNetwork.SentEvents;

    /// <summary>
    /// The local player joins as actor 1 (leaving first if in a room) and the targets get OnJoinedRoom.
    /// The room is the one remote players were already added to, if any. As master the local player
    /// takes the master role; otherwise the existing master keeps it, or the first remote player to
    /// enter takes it.
    /// </summary>
    public static void JoinRoom(string localNick, bool master = true)
    {
        LeaveRoom();
        PhotonNetwork.Post(() =>
        {
            Room room = PhotonNetwork.ServerRoom ??= new Room();
            Player local = PhotonNetwork.Local;
            local.ActorNumber = LocalActor;
            local.NickName = localNick;
            room.Players[LocalActor] = local;
            if (master)
            {
                room.MasterClientId = LocalActor;
            }

            PhotonNetwork.Notify<IMatchmakingCallbacks>(target => target.OnJoinedRoom());
        });
    }

    /// <summary>The local player leaves (the master role passes on) and the targets get OnLeftRoom.</summary>
    public static void LeaveRoom()
    {
        if (!PhotonNetwork.InRoom)
        {
            return;
        }

        PhotonNetwork.Post(() =>
        {
            Room room = PhotonNetwork.ServerRoom;
            Player local = PhotonNetwork.Local;
            if (room == null || room.GetPlayer(local.ActorNumber) != local)
            {
                return;
            }

            Depart(room, local);
            local.ActorNumber = -1;
            PhotonNetwork.Notify<IMatchmakingCallbacks>(target => target.OnLeftRoom());
        });
    }

    /// <summary>A remote player enters with the next actor number; the targets get OnPlayerEnteredRoom.</summary>
    public static Player AddRemotePlayer(string nick)
    {
        var player = new Player(_nextActor++, nick, false);
        PhotonNetwork.Post(() =>
        {
            Room room = PhotonNetwork.ServerRoom ??= new Room();
            room.Players[player.ActorNumber] = player;
            if (room.GetPlayer(room.MasterClientId) == null)
            {
                room.MasterClientId = player.ActorNumber;
            }

            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnPlayerEnteredRoom(player));
            }
        });
        return player;
    }

    /// <summary>
    /// A remote player leaves. If it was the master, the player with the lowest actor number takes over
    /// before the callbacks: OnPlayerLeftRoom, then OnMasterClientSwitched.
    /// </summary>
    public static void RemoveRemotePlayer(Player player)
    {
        PhotonNetwork.Post(() =>
        {
            Room room = PhotonNetwork.ServerRoom;
            if (room == null || player == null || player.IsLocal || room.GetPlayer(player.ActorNumber) != player)
            {
                return;
            }

            bool wasMaster = room.MasterClientId == player.ActorNumber;
            Depart(room, player);
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnPlayerLeftRoom(player));
            Player master = room.GetPlayer(room.MasterClientId);
            if (wasMaster && master != null)
            {
                PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnMasterClientSwitched(master));
            }
        });
    }

    /// <summary>Makes a player in the room the master client; the targets get OnMasterClientSwitched.</summary>
    public static void SetMaster(Player player)
    {
        PhotonNetwork.Post(() =>
        {
            Room room = PhotonNetwork.ServerRoom;
            if (room == null || player == null || room.GetPlayer(player.ActorNumber) != player
                || room.MasterClientId == player.ActorNumber)
            {
                return;
            }

            room.MasterClientId = player.ActorNumber;
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnMasterClientSwitched(player));
            }
        });
    }

    /// <summary>A player in the room writes room properties (unconditionally); the targets get OnRoomPropertiesUpdate.</summary>
    public static void SetRoomProperties(Player from, Hashtable props)
    {
        if (from == null || props == null || props.Count == 0)
        {
            return;
        }

        Hashtable changes = Room.Copy(props);
        PhotonNetwork.Post(() =>
        {
            Room room = PhotonNetwork.ServerRoom;
            if (room == null || room.GetPlayer(from.ActorNumber) != from)
            {
                return;
            }

            Room.Write(room.CustomProperties, changes, null);
            if (PhotonNetwork.InRoom)
            {
                PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnRoomPropertiesUpdate(changes));
            }
        });
    }

    /// <summary>Writes a player's properties; the targets get OnPlayerPropertiesUpdate.</summary>
    public static void SetPlayerProperties(Player player, Hashtable props)
    {
        if (player == null || props == null || props.Count == 0)
        {
            return;
        }

        player.Send(Room.Copy(props));
    }

    /// <summary>A player in the room raises an event to the local player: IOnEventCallback targets get OnEvent.</summary>
    public static void DeliverEvent(Player from, byte code, object content)
    {
        PhotonNetwork.Post(() =>
        {
            if (from == null || !PhotonNetwork.InRoom || PhotonNetwork.ServerRoom.GetPlayer(from.ActorNumber) != from)
            {
                return;
            }

            var photonEvent = new EventData(code, content, from.ActorNumber);
            PhotonNetwork.Notify<IOnEventCallback>(target => target.OnEvent(photonEvent));
        });
    }

    /// <summary>Clears the room, the players, the callback targets and the sent events.</summary>
    public static void Reset()
    {
        PhotonNetwork.Clear();
        _nextActor = FirstRemoteActor;
    }

    // The player is out of the room; the master role passes to the lowest actor number, and an empty
    // room closes.
    private static void Depart(Room room, Player player)
    {
        room.Players.Remove(player.ActorNumber);
        if (room.MasterClientId == player.ActorNumber)
        {
            room.MasterClientId = room.LowestActor()?.ActorNumber ?? 0;
        }

        if (room.Players.Count == 0)
        {
            PhotonNetwork.ServerRoom = null;
        }
    }
}
