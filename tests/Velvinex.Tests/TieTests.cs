/*
 * Tests roping a teammate both end to end and as separate parts. The scene tests drive a
 * PluginHost by pressing and holding the link key for set numbers of seconds. They then read the
 * Photon room property, the rope views, the HUD texts, the reticle, the sounds and the captured
 * log through TieProbe. The unit tests feed a LinkRegistry through a recording FakeTransport and
 * check the published updates, the link events, and how incoming updates are ordered against the
 * client's own pending writes. HoldAction is tested alone for cancelling when its target changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Handling;
using Velvinex.Unity;
using Xunit;
using Object = UnityEngine.Object;

namespace Velvinex.Tests;

/// <summary>Reads what the tie jobs leave in the room, on the HUD and in the log.</summary>
internal static class TieProbe
{
    public const string LinkKey = "<Keyboard>/g";
    /// <summary>
    /// Room key for the pair of actors 1 and 2. The registry test shows the lower number comes
    /// first even when Tie is called as (2, 1).
    /// </summary>
    public const string PairKey = "rkb.link.1_2";

    /// <summary>
    /// Raw room property, or null when the key was never written; several tests assert that null to
    /// show nothing was published.
    /// </summary>
    public static object Room(string key) => PhotonNetwork.CurrentRoom.CustomProperties[key];

    /// <summary>
    /// Decodes with the codec the plug-in uses; a property that is not a string reaches the decoder
    /// as null.
    /// </summary>
    public static bool IsTied(string key = PairKey) =>
        new LinkPayloadCodec().TryDecodeLink(key, Room(key) as string, out LinkUpdate update) && update.State.IsTied;

    public static int Ropes => Object.FindObjectsOfType<RopeTubeView>().Length;

    public static List<string> Texts(PluginHost host) =>
        host.World.Gui.GetComponentsInChildren<TMP_Text>().Where(t => t.gameObject.activeInHierarchy).Select(t => t.text).ToList();

    /// <summary>
    /// SingleOrDefault gives null when no reticle is active and throws if two are, so each reticle
    /// assertion also checks that at most one shows.
    /// </summary>
    public static string Reticle(PluginHost host) =>
        host.World.Gui.reticleList.Where(r => r.activeInHierarchy).Select(r => r.name).SingleOrDefault();

    /// <summary>A tie written by a remote player's client, as the room delivers it.</summary>
    public static void RemoteWrite(Photon.Realtime.Player from, string key, string payload) =>
        PhotonHost.SetRoomProperties(from, new Hashtable { [key] = payload });

    /// <summary>Runs the action with standard output (where the plug-in's log goes) captured.</summary>
    public static string Log(Action action)
    {
        // The old writer is restored in finally, so an action that throws cannot leave later tests
        // writing into this buffer.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return log.ToString();
    }
}

public class TieTests
{
    private sealed class FakeTransport : ILinkTransport
    {
        /// <summary>
        /// Every published update in order; tests read Sent[0] for the first write and Sent[1] for
        /// the next.
        /// </summary>
        public readonly List<LinkUpdate> Sent = new List<LinkUpdate>();

        /// <summary>
        /// Read by the registry to decide whether its own writes will come back to it, as the echo
        /// tests show.
        /// </summary>
        public bool EchoesOwnUpdates { get; set; }

        public void Publish(LinkUpdate update) => Sent.Add(update);

        /// <summary>
        /// End updates are dropped; no test here inspects them.
        /// </summary>
        public void PublishEnd(EndUpdate update)
        {
        }
    }

    [Fact]
    public void HoldingTheLinkKeyOnTheTeammateTiesWithReticlePromptProgressColourAndLockSound()
    {
        using var host = new PluginHost();
        host.Run(0.1f);
        Keyboard.Press(TieProbe.LinkKey);
        host.Run(0.4f);
        Assert.Equal("Velvinex Carabiner Reticle", TieProbe.Reticle(host));
        Assert.Contains("Tie", TieProbe.Texts(host));
        Assert.Contains("<sprite name=\"g\">", TieProbe.Texts(host));
        Assert.True(host.World.UseItemProgress.fill.gameObject.activeInHierarchy);
        // After 0.4 s held, the fill lies between 0.4 and 0.6, so the tie hold is near 0.8 s; the
        // key is still down, so nothing is tied yet.
        Assert.InRange(host.World.UseItemProgress.fill.fillAmount, 0.4f, 0.6f);
        Assert.False(TieProbe.IsTied());

        // Another 0.45 s brings the hold to 0.85 s, past the tie time, and one frame after release
        // the pair is tied.
        host.Run(0.45f);
        Keyboard.Release(TieProbe.LinkKey);
        host.Run(PluginHost.Frame);

        Assert.True(TieProbe.IsTied());
        Assert.Equal(1, TieProbe.Ropes);
        Assert.Equal(PelrirexColors.LinkPalette[0], Object.FindObjectOfType<RopeInteractible>().Color);
        SFX_Player.PlayedSound sound = Assert.Single(host.World.Sfx.played);
        Assert.Equal("carabiner_lock", sound.Clip.name);
        // The lock sound plays at the midpoint between the two players' centres.
        Assert.Equal((host.World.Local.Center + host.World.Teammate.Center) / 2f, sound.Position);
        Assert.Contains("Untie", TieProbe.Texts(host));
    }

    [Fact]
    public void HoldingTheLinkKeyOnTheTiedTeammateUntiesWithUnlockSoundAndFeedLine()
    {
        using var host = new PluginHost();
        // A 0.9 s hold ties; after a 0.2 s gap, a 1.3 s hold unties.
        host.Hold(TieProbe.LinkKey, 0.9f);
        host.Run(0.2f);
        string log = TieProbe.Log(() => host.Hold(TieProbe.LinkKey, 1.3f));

        Assert.False(TieProbe.IsTied());
        // Untying rewrites the property as an untied payload rather than removing it.
        Assert.NotNull(TieProbe.Room(TieProbe.PairKey));
        Assert.Equal(0, TieProbe.Ropes);
        Assert.Equal("carabiner_unlock", host.World.Sfx.played.Last().Clip.name);
        Assert.Contains("RopeEventLog: Local untied from Teammate", log);
        string feed = Assert.Single(host.World.ConnectionLog.messages, m => m.Contains("untied from"));
        // The feed wraps the teammate's name in a colour tag with six hex digits.
        Assert.Matches("Local</color> untied from <color=#[0-9A-F]{6}>Teammate</color>", feed);
    }

    [Fact]
    public void ReleasingEarlyNeitherTiesNorUnties()
    {
        using var host = new PluginHost();
        // 0.6 s is short of the tie time, so no property is written.
        host.Hold(TieProbe.LinkKey, 0.6f);
        host.Run(0.2f);
        Assert.Equal(0, TieProbe.Ropes);
        Assert.Null(TieProbe.Room(TieProbe.PairKey));

        host.Hold(TieProbe.LinkKey, 0.9f);
        host.Run(0.2f);
        // The 0.9 s hold ties, but this 1 s hold is released before the longer untie hold
        // completes, so the pair stays tied.
        host.Hold(TieProbe.LinkKey, 1f);
        host.Run(0.2f);
        Assert.True(TieProbe.IsTied());
        Assert.Equal(1, TieProbe.Ropes);
    }

    [Theory]
    [InlineData("out of the aim angle")]
    [InlineData("out of reach")]
    [InlineData("dead")]
    [InlineData("behind terrain")]
    public void ATeammateThatCannotBeAimedAtGetsNoPromptAndNoTie(string teammate)
    {
        using var host = new PluginHost();
        Transform target = host.World.Teammate.transform;
        switch (teammate)
        {
            case "out of the aim angle":
                // 0.7 m sideways at 2 m ahead is outside the aim angle while still within reach.
                target.position = new Vector3(0.7f, 0f, 2f);
                break;
            case "out of reach":
                // 2.6 m straight ahead is past reach.
                target.position = new Vector3(0f, 0f, 2.6f);
                break;
            case "dead":
                host.World.Teammate.data.dead = true;
                break;
            case "behind terrain":
                // A 2 by 3 m terrain slab 1 m ahead blocks the line to the teammate.
                var rock = new GameObject("Rock") { layer = LayerMask.NameToLayer("Terrain") };
                rock.transform.position = new Vector3(0f, 1.5f, 1f);
                rock.AddComponent<BoxCollider>().size = new Vector3(2f, 3f, 0.2f);
                break;
        }

        Keyboard.Press(TieProbe.LinkKey);
        host.Run(0.5f);
        Assert.DoesNotContain("Tie", TieProbe.Texts(host));
        Assert.Equal("ReticleDefault", TieProbe.Reticle(host));
        host.Run(0.5f);
        // The key was held for 1 s, longer than a tie needs, yet release still writes nothing.
        Keyboard.Release(TieProbe.LinkKey);
        host.Run(0.1f);
        Assert.Null(TieProbe.Room(TieProbe.PairKey));
    }

    [Theory]
    [InlineData(2f, true)]
    [InlineData(56f, false)]
    public void AnUntieWrittenByTheTeammatesClientIsNamedUnlessThePairWasSnappedApart(float distance, bool named)
    {
        using var host = new PluginHost();
        Photon.Realtime.Player teammate = host.World.Teammate.photonView.Owner;
        // A tied payload written by the teammate's client makes a rope appear with no local input.
        TieProbe.RemoteWrite(teammate, TieProbe.PairKey, "1|1|8589934593|2|1");
        host.Run(0.1f);
        Assert.Equal(1, TieProbe.Ropes);

        // At 2 m the untie is named; at 56 m it counts as snapped apart and is neither logged nor
        // fed by name.
        host.World.Teammate.transform.position = new Vector3(0f, 0f, distance);
        string log = TieProbe.Log(() =>
        {
            TieProbe.RemoteWrite(teammate, TieProbe.PairKey, "1|0|0|2|2");
            host.Run(PluginHost.Frame);
        });

        Assert.Equal(0, TieProbe.Ropes);
        Assert.Equal(named, log.Contains("RopeEventLog: Teammate untied from Local"));
        Assert.Equal(named, host.World.ConnectionLog.messages.Any(m => m.Contains("Teammate</color> untied from")));
    }

    [Fact]
    public void TieAndUntiePublishThroughTheTransportAndRaiseTheirEvents()
    {
        var transport = new FakeTransport();
        var registry = new LinkRegistry(transport);
        // Bind makes actor 1 local; it becomes the WriterActor of every update this registry
        // publishes.
        registry.Bind(1);
        var added = new List<RopeLink>();
        var removed = new List<RopeLink>();
        registry.LinkAdded += added.Add;
        registry.LinkRemoved += removed.Add;

        // Called as (2, 1) but found as (1, 2) and keyed 1_2, so the argument order does not
        // matter.
        registry.Tie(2, 1);
        Assert.True(registry.TryGet(1, 2, out RopeLink link));
        Assert.Same(link, Assert.Single(added));
        LinkUpdate tie = Assert.Single(transport.Sent);
        // The tie id is composed from the writer actor and the update's own sequence.
        Assert.Equal(("rkb.link.1_2", true, 1, LinkState.ComposeTieId(1, tie.Sequence)),
            (tie.Key, tie.State.IsTied, tie.WriterActor, tie.State.TieId));

        registry.Untie(link);
        Assert.False(registry.TryGet(1, 2, out _));
        Assert.Same(link, Assert.Single(removed));
        LinkUpdate untie = transport.Sent[1];
        Assert.Equal(("rkb.link.1_2", false, 1), (untie.Key, untie.State.IsTied, untie.WriterActor));
        // Each publish takes a higher sequence than the one before.
        Assert.True(untie.Sequence > tie.Sequence);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void ARemoteUpdateIsDroppedOnlyWhileAnEchoedOwnWriteIsPending(bool echoes, bool keptTied)
    {
        // With echoes on, the own Tie stays pending, so the remote untie from actor 2 is dropped
        // and the link stays. With echoes off, nothing is pending and the untie applies.
        var transport = new FakeTransport { EchoesOwnUpdates = echoes };
        var registry = new LinkRegistry(transport);
        registry.Bind(1);
        registry.Tie(1, 2);

        registry.Receive(new LinkUpdate("rkb.link.1_2", LinkState.Untied, 2, 7));
        Assert.Equal(keptTied, registry.TryGet(1, 2, out _));
    }

    [Fact]
    public void AnOlderOwnEchoDoesNotUndoANewerLocalChangeButALaterRemoteOneApplies()
    {
        var transport = new FakeTransport { EchoesOwnUpdates = true };
        var registry = new LinkRegistry(transport);
        registry.Bind(1);
        registry.Tie(1, 2);
        registry.TryGet(1, 2, out RopeLink link);
        registry.Untie(link);

        // The echo of the older tie arrives after the local untie and must not bring the link
        // back.
        registry.Receive(transport.Sent[0]);
        Assert.False(registry.TryGet(1, 2, out _));
        // Once the untie's echo has come back, a remote tie from actor 2 applies even at sequence
        // 1.
        registry.Receive(transport.Sent[1]);
        registry.Receive(new LinkUpdate("rkb.link.1_2", new LinkState(true, LinkState.ComposeTieId(2, 1)), 2, 1));
        Assert.True(registry.TryGet(1, 2, out _));
    }

    [Fact]
    public void AHoldThatMovesToAnotherTargetIsCancelled()
    {
        var hold = new HoldAction();
        // Holds on target 2 for 0.8 s.
        hold.Begin(2, 0.8f);
        Assert.False(hold.Advance(true, 2, 0.5f));
        // After 0.5 s on target 2, switching to target 3 cancels the hold.
        Assert.False(hold.Advance(true, 3, 0.5f));
        Assert.False(hold.IsActive);
        // Uncancelled, 0.5 + 0.5 s would pass 0.8 s; cancelled, the hold returns false.
        Assert.False(hold.Advance(true, 2, 0.5f));
    }
}
