// Stand-in for PUN 2's network front (Photon.Pun.PhotonNetwork) over an in-process room server: the
// room state lives here, and writes and callbacks are handled one server operation at a time.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun;

public static class PhotonNetwork
{
    /// <summary>The room on the server; it outlives the local player's leave while others are in it.</summary>
    internal static Room ServerRoom;

    internal static Player Local = new Player(-1, string.Empty, true);

    internal static readonly List<object> Targets = new List<object>();

    internal static readonly List<(byte Code, object Content, RaiseEventOptions Options)> SentEvents =
        new List<(byte Code, object Content, RaiseEventOptions Options)>();

    private static readonly Queue<Action> Operations = new Queue<Action>();
    private static bool _handling;

    /// <summary>Set by the game; the room here behaves the same either way.</summary>
    public static bool OfflineMode { get; set; }

    public static bool InRoom => ServerRoom != null && ServerRoom.GetPlayer(Local.ActorNumber) == Local;

    public static Room CurrentRoom => InRoom ? ServerRoom : null;

    public static Player LocalPlayer => Local;

    public static bool IsMasterClient => InRoom && ServerRoom.MasterClientId == Local.ActorNumber;

    /// <summary>Everyone in the room, by actor number.</summary>
    public static Player[] PlayerList =>
        InRoom ? ServerRoom.Players.Values.OrderBy(player => player.ActorNumber).ToArray() : Array.Empty<Player>();

    public static Player[] PlayerListOthers => PlayerList.Where(player => !player.IsLocal).ToArray();

    /// <summary>Registers a target for every callback interface it implements (once).</summary>
    public static void AddCallbackTarget(object target)
    {
        if (target != null && !Targets.Contains(target))
        {
            Targets.Add(target);
        }
    }

    public static void RemoveCallbackTarget(object target)
    {
        Targets.Remove(target);
    }

    /// <summary>Sends an event to the other players: kept in PhotonHost.Sent. False outside a room.</summary>
    public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
        SendOptions sendOptions)
    {
        if (!InRoom)
        {
            return false;
        }

        SentEvents.Add((eventCode, eventContent, raiseEventOptions));
        return true;
    }

    /// <summary>
    /// Runs one server operation (apply a change, then send its callbacks). An operation started by a
    /// callback waits until the current one has finished, as a server answers requests in order.
    /// </summary>
    internal static void Post(Action operation)
    {
        Operations.Enqueue(operation);
        if (_handling)
        {
            return;
        }

        _handling = true;
        try
        {
            while (Operations.Count > 0)
            {
                Operations.Dequeue()();
            }
        }
        finally
        {
            _handling = false;
        }
    }

    /// <summary>Calls every target of the interface, as registered when the callback starts.</summary>
    internal static void Notify<T>(Action<T> callback) where T : class
    {
        foreach (T target in Targets.OfType<T>().ToArray())
        {
            callback(target);
        }
    }

    internal static void Clear()
    {
        ServerRoom = null;
        Local = new Player(-1, string.Empty, true);
        Targets.Clear();
        SentEvents.Clear();
        Operations.Clear();
        _handling = false;
        OfflineMode = false;
    }
}
