// Stand-in for Photon Realtime's room model (Photon.Realtime): Room and Player with custom properties,
// RaiseEventOptions and the callback interfaces, served by the in-process room in Photon.Pun.PhotonNetwork.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    public class Room
    {
        internal readonly Dictionary<int, Player> Players = new Dictionary<int, Player>();

        /// <summary>Actor number of the master client; 0 while nobody is.</summary>
        internal int MasterClientId;

        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>PUN opens rooms with this option on: a writer gets its own property changes back.</summary>
        public bool BroadcastPropertiesChangeToAll { get; } = true;

        public Player GetPlayer(int id) => Players.TryGetValue(id, out Player player) ? player : null;

        /// <summary>
        /// Sends the write to the room. The room applies it only if every expected key still holds its
        /// expected value (a missing key counts as null); a null value removes its key. Then every
        /// callback target gets OnRoomPropertiesUpdate with the keys written.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0 || PhotonNetwork.CurrentRoom != this)
            {
                return false;
            }

            Hashtable changes = Copy(propertiesToSet);
            Hashtable expected = expectedProperties == null ? null : Copy(expectedProperties);
            PhotonNetwork.Post(() =>
            {
                if (PhotonNetwork.ServerRoom == this && Write(CustomProperties, changes, expected) && PhotonNetwork.InRoom)
                {
                    PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnRoomPropertiesUpdate(changes));
                }
            });
            return true;
        }

        internal Player LowestActor() => Players.Count == 0 ? null : Players[Players.Keys.Min()];

        /// <summary>What the receivers get is the sender's table as it was when sent.</summary>
        internal static Hashtable Copy(Hashtable table)
        {
            var copy = new Hashtable();
            foreach (KeyValuePair<object, object> pair in (Dictionary<object, object>)table)
            {
                copy[pair.Key] = pair.Value;
            }

            return copy;
        }

        /// <summary>Compares the expected values first, then applies the changes; false when a comparison fails.</summary>
        internal static bool Write(Hashtable properties, Hashtable changes, Hashtable expected)
        {
            if (expected != null)
            {
                foreach (KeyValuePair<object, object> pair in (Dictionary<object, object>)expected)
                {
                    if (!Equals(properties[pair.Key], pair.Value))
                    {
                        return false;
                    }
                }
            }

            foreach (KeyValuePair<object, object> pair in (Dictionary<object, object>)changes)
            {
                if (pair.Value == null)
                {
                    properties.Remove(pair.Key);
                }
                else
                {
                    properties[pair.Key] = pair.Value;
                }
            }

            return true;
        }
    }

    public class Player
    {
        internal Player(int actorNumber, string nickName, bool isLocal)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
        }

        public int ActorNumber { get; internal set; }

        public string NickName { get; internal set; }

        public bool IsLocal { get; }

        /// <summary>Players the host removes leave for good (no player time to live), so none is left inactive.</summary>
        public bool IsInactive { get; internal set; }

        public Hashtable CustomProperties { get; } = new Hashtable();

        /// <summary>
        /// Outside a room the local player keeps the values for its next join; in the room they are
        /// applied and every callback target gets OnPlayerPropertiesUpdate.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0)
            {
                return false;
            }

            if (IsLocal && !PhotonNetwork.InRoom)
            {
                Room.Write(CustomProperties, propertiesToSet, null);
                return true;
            }

            if (PhotonNetwork.CurrentRoom?.GetPlayer(ActorNumber) != this)
            {
                return false;
            }

            Send(Room.Copy(propertiesToSet));
            return true;
        }

        /// <summary>The write as the room applies it: only while this player is still in it.</summary>
        internal void Send(Hashtable changes)
        {
            PhotonNetwork.Post(() =>
            {
                if (PhotonNetwork.ServerRoom?.GetPlayer(ActorNumber) != this)
                {
                    return;
                }

                Room.Write(CustomProperties, changes, null);
                if (PhotonNetwork.InRoom)
                {
                    PhotonNetwork.Notify<IInRoomCallbacks>(target => target.OnPlayerPropertiesUpdate(this, changes));
                }
            });
        }
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    /// <summary>A friend's online state; the plug-in only receives the list and ignores it.</summary>
    public class FriendInfo
    {
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);

        void OnPlayerLeftRoom(Player otherPlayer);

        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);

        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);

        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);

        void OnCreatedRoom();

        void OnCreateRoomFailed(short returnCode, string message);

        void OnJoinedRoom();

        void OnJoinRoomFailed(short returnCode, string message);

        void OnJoinRandomFailed(short returnCode, string message);

        void OnLeftRoom();
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}
