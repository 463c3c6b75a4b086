/*
 * Tests room-level rules: host switch keys that publish "rkb.cfg.*" properties, clients following
 * the host's values, joining and leaving a room, host clean-up of links whose players are gone,
 * and the version check. The scene tests run a PluginHost and steer Photon through PhotonHost and
 * TieProbe. The remaining tests drive UntiedKeySweeper, DepartedUntieRule, LinkPayloadCodec and
 * HostFlag directly. Links are room properties keyed "rkb.link.<first>_<second>", and their
 * payload holds a tied flag, a tie id, the writing actor and a sequence number.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Network;
using Xunit;
using Object = UnityEngine.Object;
using Player = Photon.Realtime.Player;

namespace Velvinex.Tests;

public class RoomTests
{
    /// <summary>
    /// Binds F10 to locking links and F11 to allowing hooks, matching LockKey and HooksKey below.
    /// </summary>
    private const string SwitchKeys =
        "[Rope]\n\nLockLinksKey = <Keyboard>/f10\n\n[Hook]\n\nAllowHooksKey = <Keyboard>/f11\n";
    private const string LockKey = "<Keyboard>/f10";
    private const string HooksKey = "<Keyboard>/f11";
    private const string AnchorKey = "<Keyboard>/t";

    private static int Hooks => Object.FindObjectsOfType<RopeAnchor>().Length;

    private static void PlaceOwnHook(PluginHost host)
    {
        // Looking down and forward aims the hook at the ground. The look is then turned back so
        // that later steps aim elsewhere.
        host.World.Local.data.lookDirection = new UnityEngine.Vector3(0f, -1f, 1f).normalized;
        host.Run(0.1f);
        host.Hold(AnchorKey, 0.3f);
        host.World.Local.data.lookDirection = UnityEngine.Vector3.forward;
        host.Run(0.1f);
    }

    private static string HookPayload() =>
        new AnchorPayloadCodec().Encode(new AnchorPlacement(new Vector3(1f, 0f, 3f), Vector3.UnitZ, Vector3.UnitY));

    [Fact]
    public void TheHostsSwitchKeysPublishAnnounceAndLockTiesOrTakeBackHooks()
    {
        using var host = new PluginHost(SwitchKeys);
        // This hold ties the local player to the teammate before the switch keys are tried.
        host.Hold(TieProbe.LinkKey, 0.9f);
        PlaceOwnHook(host);
        Assert.Equal(1, Hooks);

        // The press runs inside TieProbe.Log so that the event-log line it writes can be checked.
        string log = TieProbe.Log(() => host.Press(LockKey));
        Assert.Equal("1", TieProbe.Room("rkb.cfg.lockLinks"));
        Assert.Contains("RopeEventLog: host: tying and untying disabled", log);
        Assert.Contains(PelrirexTexts.TiesForbidden, host.World.ConnectionLog.messages.Last());
        // A hold of this length unties when links are unlocked (see the deletion test below), but
        // here the link stays tied because locking is on.
        host.Hold(TieProbe.LinkKey, 1.3f);
        Assert.True(TieProbe.IsTied());

        host.Press(HooksKey);
        Assert.Equal("0", TieProbe.Room("rkb.cfg.allowHooks"));
        Assert.Contains(PelrirexTexts.HooksForbidden, host.World.ConnectionLog.messages.Last());
        // Hooks are taken back on the next frame, not during the key press itself.
        host.Run(0.1f);
        Assert.Equal(0, Hooks);
        Assert.Null(TieProbe.Room("rkb.anchor.1"));

        ((ConfigEntry<float>)host.Plugin.Config[new ConfigDefinition("Rope", "MaxLength")]).Value = 20f;
        // Changing a setting the host publishes rewrites its room property at once.
        Assert.Equal("20", TieProbe.Room("rkb.cfg.maxLength"));
    }

    [Fact]
    public void OnAClientTheSwitchKeysDoNothingAndTheHostsRuleIsFollowed()
    {
        using var host = new PluginHost(SwitchKeys);
        Player teammate = host.World.Teammate.photonView.Owner;
        // With the teammate as master, the local player is a client, so its switch keys change
        // neither the config nor the room.
        PhotonHost.SetMaster(teammate);
        host.Press(LockKey);
        Assert.False(((ConfigEntry<bool>)host.Plugin.Config[new ConfigDefinition("Rope", "LockLinks")]).Value);
        Assert.Equal("0", TieProbe.Room("rkb.cfg.lockLinks"));

        // Clients follow the master's value, even though the local config still says false.
        TieProbe.RemoteWrite(teammate, "rkb.cfg.lockLinks", "1");
        host.Run(0.1f);
        Assert.Contains(PelrirexTexts.TiesForbidden, host.World.ConnectionLog.messages.Last());
        host.Hold(TieProbe.LinkKey, 1f);
        // No link property is written, so locked links also block new ties.
        Assert.Null(TieProbe.Room(TieProbe.PairKey));
    }

    [Fact]
    public void JoiningReadsLinksAndHooksSilentlyAndLeavingClearsThem()
    {
        using var host = new PluginHost();
        Player teammate = host.World.Teammate.photonView.Owner;
        // The properties are written while the local player is out of the room, so joining must
        // pick up state that already exists.
        PhotonHost.LeaveRoom();
        PhotonHost.SetRoomProperties(teammate, new Hashtable
        {
            [TieProbe.PairKey] = "1|1|8589934593|2|1",
            ["rkb.anchor.2"] = HookPayload(),
        });
        int sounds = host.World.Sfx.played.Count;

        PhotonHost.JoinRoom("Local", master: false);
        host.Run(0.1f);
        // Two ropes are counted, with the one hook in place.
        Assert.Equal(2, TieProbe.Ropes);
        Assert.Equal(1, Hooks);
        // Restoring state on join plays no sound.
        Assert.Equal(sounds, host.World.Sfx.played.Count);

        PhotonHost.LeaveRoom();
        host.Run(0.1f);
        Assert.Equal(0, TieProbe.Ropes);
        Assert.Equal(0, Hooks);
    }

    [Fact]
    public void TheHostUntiesPlayersWhoLeftOrNeverCameAndRepublishesOnBecomingMaster()
    {
        using var host = new PluginHost();
        Player teammate = host.World.Teammate.photonView.Owner;
        Player third = PhotonHost.AddRemotePlayer("Third");
        // Actor 9, the second end of the other link, never joins the room.
        TieProbe.RemoteWrite(teammate, TieProbe.PairKey, "1|1|8589934593|2|1");
        TieProbe.RemoteWrite(third, "rkb.link.3_9", "1|1|12884901889|3|1");
        Assert.True(TieProbe.IsTied());
        Assert.True(TieProbe.IsTied("rkb.link.3_9"));

        PhotonHost.RemoveRemotePlayer(teammate);
        // Removing the teammate unties the pair at once, without running a frame.
        Assert.False(TieProbe.IsTied());
        // The link to the absent actor 9 is untied only after time has passed.
        host.Run(2.1f);
        Assert.False(TieProbe.IsTied("rkb.link.3_9"));

        // While the third player is master, its differing settings fill the room. When the local
        // player becomes master again, it republishes its own values.
        PhotonHost.SetMaster(third);
        TieProbe.RemoteWrite(third, "rkb.cfg.lockLinks", "1");
        TieProbe.RemoteWrite(third, "rkb.cfg.maxLength", "30");
        PhotonHost.SetMaster(PhotonNetwork.LocalPlayer);
        Assert.Equal("0", TieProbe.Room("rkb.cfg.lockLinks"));
        Assert.Equal("14", TieProbe.Room("rkb.cfg.maxLength"));
    }

    [Fact]
    public void TheHostDeletesAKeyUntiedForThirtySecondsOnlyIfItIsUnchanged()
    {
        using var host = new PluginHost();
        host.Hold(TieProbe.LinkKey, 0.9f);
        host.Hold(TieProbe.LinkKey, 1.3f);
        Assert.False(TieProbe.IsTied());
        // A direct call with this update leaves the key in place. Only the timed sweep removes it.
        new PhotonLinkTransport().DeleteIfUnchanged(new LinkUpdate(TieProbe.PairKey, LinkState.Untied, 1, 1));
        Assert.NotNull(TieProbe.Room(TieProbe.PairKey));

        // 27 seconds after untying, the key is still there. Five more seconds pass the 30-second
        // mark and remove it.
        UnityEngine.PlayerLoop.Run(27f, 0.1f);
        Assert.NotNull(TieProbe.Room(TieProbe.PairKey));
        UnityEngine.PlayerLoop.Run(5f, 0.1f);
        Assert.Null(TieProbe.Room(TieProbe.PairKey));
    }

    [Fact]
    public void VersionIsPublishedAndAnotherVersionWarnsOnceWhileAPlayerWithoutItIsSkipped()
    {
        using var host = new PluginHost();
        Assert.Equal(PelrirexPlugin.Version, PhotonNetwork.LocalPlayer.CustomProperties["rkb.ver"]);
        Player teammate = host.World.Teammate.photonView.Owner;

        string log = TieProbe.Log(() =>
        {
            // The new player has no "rkb.ver" property and must not cause a warning.
            PhotonHost.AddRemotePlayer("Third");
            PhotonHost.SetPlayerProperties(teammate, new Hashtable { ["rkb.ver"] = "1.0.0" });
            // The same version written twice warns only once, and the unrelated property change
            // adds nothing.
            PhotonHost.SetPlayerProperties(teammate, new Hashtable { ["rkb.ver"] = "1.0.0" });
            PhotonHost.SetPlayerProperties(teammate, new Hashtable { ["other"] = 1 });
        });

        Assert.Single(log.Split('\n'), line => line.Contains("ModVersionCheck"));
        Assert.Contains("[Warning:", log);
        Assert.Contains("Teammate has Rope Carabiner 1.0.0, you have 1.2.1", log);
        Assert.Single(host.World.ConnectionLog.messages, m => m.Contains("Teammate</color> 1.0.0 \u2260 1.2.1"));
    }

    [Theory]
    [InlineData(39.9f, 0)]
    [InlineData(40f, 1)]
    public void AnUntiedKeyIsCollectedOnceAtThirtySeconds(float now, int collected)
    {
        var sweeper = new UntiedKeySweeper();
        var result = new List<LinkUpdate>();
        sweeper.Observe(new LinkUpdate("rkb.link.1_2", LinkState.Untied, 1, 2), 10f);
        // A key observed at 10 with a 30-second wait is due at 40. So 39.9 collects nothing, and
        // 40 collects it.
        sweeper.Collect(now, 30f, result);
        Assert.Equal(collected, result.Count);
        // A collected key is dropped, so the total over both calls is always exactly one.
        sweeper.Collect(100f, 30f, result);
        Assert.Equal(1 - collected, result.Count);
    }

    [Fact]
    public void ARetiedOrDeletedKeyIsNoLongerSwept()
    {
        var sweeper = new UntiedKeySweeper();
        var result = new List<LinkUpdate>();
        sweeper.Observe(new LinkUpdate("rkb.link.1_2", LinkState.Untied, 1, 2), 0f);
        sweeper.Observe(new LinkUpdate("rkb.link.1_3", LinkState.Untied, 1, 3), 0f);
        // Tying one key again and forgetting the other both take them out of the sweep.
        sweeper.Observe(new LinkUpdate("rkb.link.1_2", new LinkState(true, 5L), 2, 1), 1f);
        sweeper.Forget("rkb.link.1_3");
        sweeper.Collect(100f, 30f, result);
        Assert.Empty(result);
    }

    [Fact]
    public void ALinkIsDepartedWhenEitherEndIsMissingFromThePresentActors()
    {
        var links = new List<RopeLink> { new RopeLink(1, 2, 1L), new RopeLink(2, 3, 2L), new RopeLink(-2, 2, 3L), new RopeLink(-4, 1, 4L) };
        var result = new List<RopeLink>();
        // (2,3) is collected because 3 is absent, and (-4,1) because -4 is absent. Negative ends
        // count as present only when listed, as -2 is.
        new DepartedUntieRule().Collect(links, new HashSet<int> { 1, 2, -2 }, result);
        Assert.Equal(new[] { "rkb.link.2_3", "rkb.link.-4_1" }, result.Select(link => link.Key));
    }

    [Fact]
    public void LinkAndEndPayloadsRoundTrip()
    {
        var codec = new LinkPayloadCodec();
        var update = new LinkUpdate("rkb.link.1_2", new LinkState(true, 4294967298L), 1, 2);
        // The fields are a leading 1, the tied flag, the tie id, the writer actor and the sequence
        // number.
        Assert.Equal("1|1|4294967298|1|2", codec.EncodeLink(update));
        Assert.True(codec.TryDecodeLink(update.Key, codec.EncodeLink(update), out LinkUpdate link));
        Assert.Equal((true, 4294967298L, 1, 2), (link.State.IsTied, link.State.TieId, link.WriterActor, link.Sequence));

        var end = new EndState(4294967298L, true, 2.75f);
        Assert.True(codec.TryDecodeEnd("rkb.end.1_2.1", codec.EncodeEnd(end), out EndUpdate decoded));
        Assert.Equal((4294967298L, true, 2.75f), (decoded.State.TieId, decoded.State.IsHeld, decoded.State.Reel));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("2|1|4294967298|1|2")]
    [InlineData("1|1|4294967298|1")]
    [InlineData("1|1|4294967298|1|2|0")]
    [InlineData("1|1|tie|1|2")]
    [InlineData("1|1|4294967298|one|2")]
    [InlineData("1|1|4294967298|1|2.5")]
    public void ABadLinkPayloadIsRejected(string? payload)
    {
        // Refused: null, a leading 2, four or six fields, and a non-numeric tie id, writer or
        // sequence, including a fractional sequence.
        Assert.False(new LinkPayloadCodec().TryDecodeLink("rkb.link.1_2", payload, out _));
    }

    [Theory]
    [InlineData("1|4294967298|1")]
    [InlineData("2|4294967298|1|0.5")]
    [InlineData("1|4294967298|1|half")]
    public void ABadEndPayloadIsRejected(string payload)
    {
        // An end payload needs four fields, a leading 1 and a numeric reel.
        Assert.False(new LinkPayloadCodec().TryDecodeEnd("rkb.end.1_2.1", payload, out _));
    }

    [Fact]
    public void AHostFlagUsesTheFallbackUntilTheHostsValueArrivesAndAgainOnceItIsForgotten()
    {
        // No PluginHost runs here, so the Photon state is reset by hand.
        PhotonHost.Reset();
        string path = Path.Combine(Path.GetTempPath(), "velvinex-flag-" + System.Guid.NewGuid().ToString("N") + ".cfg");
        ConfigEntry<bool> local = new ConfigFile(path, false).Bind("Rope", "LockLinks", true);
        // The local config says true, but until the host's value arrives the flag uses the
        // fallback value, false.
        var flag = new HostFlag("rkb.cfg.lockLinks", local, false);
        var changes = new List<bool>();
        flag.Changed += changes.Add;

        Assert.False(flag.Value);
        // Applying false keeps the value the same, so no change fires. Applying true fires one
        // change.
        flag.ApplyHost(false);
        flag.ApplyHost(true);
        Assert.True(flag.Value);
        // Forgetting the host returns the flag to the fallback false without raising Changed, as
        // the single recorded change shows.
        flag.ForgetHost();
        Assert.False(flag.Value);
        Assert.Equal(new[] { true }, changes);
        File.Delete(path);
    }
}
