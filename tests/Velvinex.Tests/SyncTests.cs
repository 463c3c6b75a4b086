/*
 * Tests rope path sharing, player-list badges and the stable camera through PluginHost, and tests
 * RopePathAuthority on its own. The path owner raises PathEvent to the other players, carrying the
 * link key, the tie id and a path encoded by RopePathCodec. A receiver draws a path only when it
 * comes from the player who owns it. Sent events are read back from PhotonHost.Sent, and drawn
 * paths from the RopeTubeView mesh.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Data;
using Velvinex.Unity;
using Xunit;
using Object = UnityEngine.Object;
using NVector3 = System.Numerics.Vector3;

namespace Velvinex.Tests;

/// <summary>J13 rope path sync, J14 player-list badges and J15 the stable camera, and the rules they rest on.</summary>
public class SyncTests
{
    private const string LinkKey = "<Keyboard>/g";
    /// <summary>
    /// The Photon event code the path is sent with.
    /// </summary>
    private const byte PathEvent = 173;
    private const string RopeKey = "rkb.link.1_2";

    [Fact]
    public void PathOwnerSendsTheRopePathToTheOthersOnceUntilAPlayerEnters()
    {
        using var host = new PluginHost();
        host.Hold(LinkKey, 1f);
        host.Run(0.2f);

        // Only one event is sent after the tie, although 0.2 s have run.
        var sent = Assert.Single(PathEvents());
        Assert.Equal(ReceiverGroup.Others, sent.Options.Receivers);
        object[] content = (object[])sent.Content;
        Assert.Equal(RopeKey, content[0]);
        Assert.Equal(TieId(), content[1]);
        var contacts = new List<NVector3>();
        var materials = new List<float>();
        Assert.True(new RopePathCodec().TryDecode((float[])content[2], contacts, materials));
        // The path's materials add up to the 14 m rope length.
        Assert.Equal(14f, materials.Sum(), 3);

        host.Run(1f);
        // A path that is not moving is not sent again as time passes.
        Assert.Single(PathEvents());
        PhotonHost.AddRemotePlayer("Newcomer");
        host.Run(0.2f);
        // A newcomer joining makes the owner send the path once more.
        Assert.Equal(2, PathEvents().Length);
    }

    [Fact]
    public void MovingPathIsSentAtMostEveryTenthOfASecondAndAStillOneNotAtAll()
    {
        using var host = new PluginHost();
        // A box between the players gives the path contacts that follow the teammate.
        var box = new GameObject("Terrain Box") { layer = LayerMask.NameToLayer("Terrain") };
        box.transform.position = new Vector3(0f, 0.65f, 1f);
        box.AddComponent<BoxCollider>().size = new Vector3(1f, 1.3f, 0.3f);
        host.Hold(LinkKey, 1f);
        host.Run(3f);

        // After 3 s the path has settled, so one more second adds no events.
        int settled = PathEvents().Length;
        host.Run(1f);
        Assert.Equal(settled, PathEvents().Length);
        for (int frame = 0; frame < 60; frame++)
        {
            // The teammate moves 0.02 each frame, so the path's contacts shift on every one of the
            // 60 frames.
            host.World.Teammate.transform.position += new Vector3(0f, 0f, 0.02f);
            PlayerLoop.Step(PluginHost.Frame);
        }

        // Between 5 and 10 sends over 60 moving frames shows that sending is throttled, not done
        // every frame.
        Assert.InRange(PathEvents().Length - settled, 5, 10);
    }

    [Fact]
    public void PathFromTheRemoteHolderIsDrawnButNotOneFromANonOwner()
    {
        using var host = new PluginHost();
        host.Hold(LinkKey, 1f);
        host.Run(0.2f);
        Player teammate = PhotonNetwork.PlayerListOthers.Single();
        var contact = new Vector3(0f, 3f, 1f);
        float[] path = new RopePathCodec().Encode(
            new[] { NVector3.Zero, new NVector3(contact.x, contact.y, contact.z), NVector3.One }, new[] { 7f, 7f });

        // The local player still owns the path here, so the teammate's path is ignored and no ring
        // sits at the contact.
        PhotonHost.DeliverEvent(teammate, PathEvent, new object[] { RopeKey, TieId(), path });
        host.Run(0.2f);
        Assert.DoesNotContain(RingCenters(), ring => (ring - contact).magnitude < 0.05f);

        // Marking the teammate's end of the link as held makes the teammate the only holder, and
        // so the owner.
        PhotonHost.SetRoomProperties(teammate, new Hashtable { ["rkb.end.1_2.2"] = "1|" + TieId() + "|1|0" });
        host.Run(0.2f);
        int sent = PathEvents().Length;
        PhotonHost.DeliverEvent(teammate, PathEvent, new object[] { RopeKey, TieId(), path });
        host.Run(0.5f);
        Assert.Contains(RingCenters(), ring => (ring - contact).magnitude < 0.05f);
        // Once the local player no longer owns the path, it sends none.
        Assert.Equal(sent, PathEvents().Length);
    }

    [Theory]
    [InlineData(false, false, 1)]
    [InlineData(true, false, 1)]
    [InlineData(false, true, 2)]
    [InlineData(true, true, 1)]
    public void PathBelongsToTheOnlyHolderElseToTheLowerActor(bool firstHeld, bool secondHeld, int owner)
    {
        // The data fits only if First is actor 1's end. First held alone gives 1, Second held
        // alone gives 2, and neither or both give the lower actor, 1.
        var link = new RopeLink(2, 1, 1L);
        link.First.IsHeld = firstHeld;
        link.Second.IsHeld = secondHeld;
        var authority = new RopePathAuthority();

        Assert.True(authority.IsShared(link));
        Assert.Equal(owner, authority.OwnerOf(link));
        Assert.True(authority.Owns(link, owner));
        // Since the actors are 1 and 2, 3 - owner is always the other end.
        Assert.False(authority.Owns(link, 3 - owner));
    }

    [Theory]
    [InlineData(-1)]
    [InlineData(-1000001)]
    public void HookAndDummyPathsAreNotSharedAndEveryClientOwnsThem(int otherEnd)
    {
        // A negative end marks a hook or dummy link. IsShared rejects these, and every actor owns
        // them.
        var link = new RopeLink(otherEnd, 1, 1L);
        var authority = new RopePathAuthority();

        Assert.False(authority.IsShared(link));
        Assert.True(authority.Owns(link, 1));
        Assert.True(authority.Owns(link, 2));
    }

    [Fact]
    public void TiedPlayersGetANumberedBadgeInTheLinkColourGoneWhenUntied()
    {
        using var host = new PluginHost();
        PhotonHost.AddRemotePlayer("Untied");
        host.Hold(LinkKey, 1f);
        host.Run(0.1f);

        Dictionary<int, Image[]> badges = BadgesByActor(host.World.AudioLevels);
        // The third player is listed but not tied, so it gets no badge.
        Assert.Empty(badges[3]);
        foreach (int actor in new[] { 1, 2 })
        {
            Image badge = Assert.Single(badges[actor]);
            // The first link takes the first palette colour and the number 1.
            Assert.Equal(PelrirexColors.LinkPalette[0], badge.color);
            Assert.Equal("1", badge.GetComponentInChildren<TMP_Text>().text);
        }

        // Holding longer unties the link, which removes every badge.
        host.Hold(LinkKey, 1.5f);
        host.Run(0.1f);
        Assert.All(BadgesByActor(host.World.AudioLevels).Values, Assert.Empty);
    }

    [Theory]
    [InlineData(true, true, true)]
    [InlineData(false, true, false)]
    [InlineData(true, false, false)]
    public void StableCameraHoldsTheAimAndTrailsTheSwingOnlyWhileHanging(bool stableCamera, bool hanging, bool steadied)
    {
        using var host = new PluginHost("[Visual]\nStableCamera = " + stableCamera.ToString().ToLowerInvariant() + "\n");
        host.Hold(LinkKey, 1f);
        Character local = host.World.Local;
        // High above the 14 m rope's reach it hangs on the taut rope.
        if (hanging) local.transform.position = new Vector3(0f, 15f, 0f);
        host.Run(0.2f);
        // This shake would move the camera unless the stable camera holds the aim.
        host.World.Gamefeel.AddShake(20f);

        local.transform.position += new Vector3(0.5f, 0f, 0f);
        PlayerLoop.Step(PluginHost.Frame);

        Transform camera = host.World.Camera.transform;
        Vector3 head = local.GetBodypart(BodypartType.Head).transform.position;
        // Steadied means the camera trails away from the head after the 0.5 m move yet still looks
        // exactly along the look direction. Turning off either the setting or the hanging gives
        // the usual camera.
        Assert.Equal(steadied, (camera.position - head).magnitude > 0.1f);
        Assert.Equal(steadied, Vector3.Angle(camera.forward, local.data.lookDirection) < 0.1f);
    }

    private static (byte Code, object Content, RaiseEventOptions Options)[] PathEvents() =>
        PhotonHost.Sent.Where(e => e.Code == PathEvent).ToArray();

    /// <summary>The tie id of the link between the local player and the teammate, read from the room.</summary>
    private static long TieId() =>
        long.Parse(((string)PhotonNetwork.CurrentRoom.CustomProperties[RopeKey]).Split('|')[2]);

    /// <summary>The world centres of the drawn rope's rings (six corners and the seam vertex each).</summary>
    private static Vector3[] RingCenters()
    {
        RopeTubeView tube = Object.FindObjectsOfType<RopeTubeView>().Single();
        Vector3[] vertices = tube.GetComponent<MeshFilter>().sharedMesh.vertices;
        // Each ring uses seven vertices. The first six are averaged and then moved into world
        // space.
        return Enumerable.Range(0, vertices.Length / 7)
            .Select(ring => tube.transform.TransformPoint(vertices.Skip(ring * 7).Take(6).Aggregate(Vector3.zero, (sum, v) => sum + v) / 6f))
            .ToArray();
    }

    /// <summary>The badges shown under each player's avatar, by actor.</summary>
    private static Dictionary<int, Image[]> BadgesByActor(AudioLevels levels) =>
        levels.sliders.Where(slider => slider.player != null).ToDictionary(
            slider => slider.player.ActorNumber,
            slider => slider.m_PlayerUI.playerAvatar.GetComponentsInChildren<Image>()
                .Where(image => image.name == "Carabiner" && image.enabled).ToArray());
}
