using System.Collections.Generic;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using Velvinex.Plugin.Patches;

namespace Velvinex.Plugin.Network;

/// <summary>
/// Publishes this mod's version in the local player's Photon properties and
/// warns when another player's version differs from ours.
/// <para>
/// Each player's version is reported once per room; it is reported again
/// only when that player's version changes.
/// </para>
/// </summary>
public sealed class ModVersionCheck : PhotonRoomCallbacks
{
    /// <summary>
    /// Other clients look under this exact key, so renaming it hides versions across builds.
    /// </summary>
    private const string VersionKey = "rkb.ver";

    private readonly string _version;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Actor number to the last version reported for it. This stops repeat messages when unrelated
    /// player properties change.
    /// </summary>
    private readonly Dictionary<int, string> _reported = new();

    public ModVersionCheck(string version, ManualLogSource log)
    {
        _version = version;
        _log = log;
    }

    public override void OnJoinedRoom()
    {
        // A new room reports every player again, even ones seen before.
        _reported.Clear();
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [VersionKey] = _version });
        foreach (var player in PhotonNetwork.PlayerListOthers)
        {
            Check(player);
        }
    }

    public override void OnLeftRoom() => _reported.Clear();

    public override void OnPlayerPropertiesUpdate(
        Player targetPlayer, Hashtable changedProps)
    {
        if (changedProps.ContainsKey(VersionKey))
        {
            Check(targetPlayer);
        }
    }

    public override void OnPlayerEnteredRoom(Player newPlayer) => Check(newPlayer);

    public override void OnPlayerLeftRoom(Player otherPlayer)
        => _reported.Remove(otherPlayer.ActorNumber);

    private void Check(Player player)
    {
        // A player without the key is skipped for now. It is checked once the property arrives
        // through OnPlayerPropertiesUpdate.
        if (player.IsLocal
            || player.CustomProperties[VersionKey] is not string version)
        {
            return;
        }

        if (_reported.TryGetValue(player.ActorNumber, out var reported)
            && reported == version)
        {
            return;
        }

        // Stored before comparing, so a matching version is also logged only once.
        _reported[player.ActorNumber] = version;
        if (version == _version)
        {
            _log.LogInfo($"ModVersionCheck: {player.NickName} has Rope Carabiner {version}");
            return;
        }

        Warn(player, version);
    }

    /// <summary>Both sides' versions: theirs first, because that is who to ask.</summary>
    private void Warn(Player player, string version)
    {
        _log.LogWarning(
            $"ModVersionCheck: {player.NickName} has Rope Carabiner {version}, you have {_version} — ropes may behave differently");

        // The in-game log may be missing. The warning then goes only to the BepInEx log.
        var log = PelrirexHooks.ConnectionLog;
        if (log != null)
        {
            log.AddMessage(
                $"Rope Carabiner: {log.GetColorTag(log.userColor)}{player.NickName}</color> {version} \u2260 {_version}");
        }
    }
}
