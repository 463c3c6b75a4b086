using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace Velvinex.Plugin.Network;

/// <summary>
/// Subscription handling every Photon room subscriber shares: register with
/// <see cref="PhotonNetwork.AddCallbackTarget"/> in <see cref="Enable"/> and
/// unregister in <see cref="Disable"/>. Callbacks do nothing unless
/// overridden.
/// </summary>
public abstract class PhotonRoomCallbacks : IInRoomCallbacks, IMatchmakingCallbacks
{
    public virtual void Enable()
    {
        // Registered before catching up, so any callback that arrives afterwards is still
        // delivered.
        PhotonNetwork.AddCallbackTarget(this);

        // Registering while already in a room misses OnJoinedRoom, so catch
        // up here.
        if (PhotonNetwork.InRoom)
        {
            // Runs synchronously inside Enable. Subclasses that need their own subscriptions in
            // place for it must add them before calling base.Enable.
            OnJoinedRoom();
        }
    }

    public virtual void Disable()
    {
        // OnLeftRoom is not called here. State gathered in a room stays until the next join or
        // leave callback.
        PhotonNetwork.RemoveCallbackTarget(this);
    }

    public virtual void OnJoinedRoom()
    {
    }

    public virtual void OnLeftRoom()
    {
    }

    public virtual void OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
    {
    }

    public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
    {
    }

    public virtual void OnPlayerEnteredRoom(Player newPlayer)
    {
    }

    public virtual void OnPlayerLeftRoom(Player otherPlayer)
    {
    }

    public virtual void OnMasterClientSwitched(Player newMasterClient)
    {
    }

    /// <summary>
    /// The remaining matchmaking callbacks are not virtual, so subclasses cannot react to them.
    /// </summary>
    public void OnFriendListUpdate(List<FriendInfo> friendList)
    {
    }

    public void OnCreatedRoom()
    {
    }

    public void OnCreateRoomFailed(short returnCode, string message)
    {
    }

    public void OnJoinRoomFailed(short returnCode, string message)
    {
    }

    public void OnJoinRandomFailed(short returnCode, string message)
    {
    }
}
