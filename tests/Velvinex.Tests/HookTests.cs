/*
 * Tests the anchor hook through PluginHost, then tests its two pure parts directly. The scene
 * tests set the local player's look direction, run one frame so the camera follows, and hold the
 * anchor key. They then check the RopeAnchor objects that appear, the room's "rkb.anchor.<actor>"
 * properties, the last sound played and the HUD text. Remote hooks are created by writing room
 * properties as the teammate. AnchorPayloadCodec and AnchorLength are tested without a scene, with
 * worked numbers for the payload layout and the length limits.
 */
using System.Globalization;
using System.Linq;
using System.Numerics;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Xunit;
using Object = UnityEngine.Object;
using UnityVector3 = UnityEngine.Vector3;

namespace Velvinex.Tests;

public class HookTests
{
    private const string AnchorKey = "<Keyboard>/t";
    /// <summary>
    /// Nine fields. The teammate test shows that the first three decode to the anchor position (4,
    /// 2, 1).
    /// </summary>
    private const string RemotePayload = "4|2|1|0|1|0|-1|0|0";

    private static RopeAnchor[] Hooks() => Object.FindObjectsOfType<RopeAnchor>();

    /// <summary>Turns the local player's view, lets the camera follow, then aims and releases the anchor key.</summary>
    private static void AimAndRelease(PluginHost host, UnityVector3 look)
    {
        host.World.Local.data.lookDirection = look;
        // Without this frame the camera would not yet face the new direction when the key is held.
        host.Run(0.1f);
        host.Hold(AnchorKey, 0.3f);
    }

    [Fact]
    public void AHookAimedAtTheWallIsPlacedAndASecondPressTakesItBack()
    {
        using var host = new PluginHost();
        AimAndRelease(host, UnityVector3.right);

        RopeAnchor hook = Assert.Single(Hooks());
        Assert.Equal("Velvinex Anchor 1", hook.name);
        // Aiming along +x from the start hits the wall at x = 4, which the HUD then shows as "4".
        Assert.Equal(4f, hook.transform.position.x, 3);
        Assert.True(new AnchorPayloadCodec().TryDecode((string)TieProbe.Room("rkb.anchor.1"), out _));
        // A hook is kept out of the link properties, so placing one publishes no rope link.
        Assert.DoesNotContain(PhotonNetwork.CurrentRoom.CustomProperties.Keys.Cast<string>(), key => key.StartsWith("rkb.link."));
        Assert.Equal("carabiner_lock", host.World.Sfx.played.Last().Clip.name);
        Assert.Contains(host.World.Gui.GetComponentsInChildren<TMP_Text>(), text => text.name == "Velvinex Hook Meters" && text.text == "4");

        // Pressing the key while a hook is out takes it back instead of placing another.
        host.Press(AnchorKey);
        host.Run(0.1f);
        Assert.Empty(Hooks());
        Assert.Null(TieProbe.Room("rkb.anchor.1"));
        Assert.Equal("carabiner_unlock", host.World.Sfx.played.Last().Clip.name);
    }

    [Theory]
    [InlineData(1f, 0f, 1.5f)] // the wall 7 m away: a ghost, but out of reach
    [InlineData(0f, 1f, 0f)] // open sky: nothing hit
    public void AimingOutOfReachOrAtTheSkyPlacesNoHook(float x, float y, float z)
    {
        using var host = new PluginHost();
        AimAndRelease(host, new UnityVector3(x, y, z).normalized);
        // One more frame lets any late placement appear before the test asserts that none was
        // made.
        host.Run(0.1f);

        Assert.Empty(Hooks());
        Assert.Null(TieProbe.Room("rkb.anchor.1"));
    }

    [Fact]
    public void ARemotePlayersHookShowsUntilItsPropertyIsClearedOrThePlayerLeaves()
    {
        using var host = new PluginHost();
        Player teammate = PhotonNetwork.CurrentRoom.GetPlayer(2);
        void Write(string payload)
        {
            PhotonHost.SetRoomProperties(teammate, new Hashtable { ["rkb.anchor.2"] = payload });
            host.Run(0.1f);
        }

        Write(RemotePayload);
        Assert.Equal(new UnityVector3(4f, 2f, 1f), Assert.Single(Hooks(), hook => hook.name == "Velvinex Anchor 2").transform.position);
        // A null value removes the property, and that must remove the teammate's hook.
        Write(null);
        Assert.Empty(Hooks());

        Write(RemotePayload);
        // The property stays set here, so both the hook's removal and the cleared key must come
        // from the player leaving.
        PhotonHost.RemoveRemotePlayer(teammate);
        host.Run(0.1f);
        Assert.Empty(Hooks());
        Assert.Null(TieProbe.Room("rkb.anchor.2"));
    }

    [Fact]
    public void ThePayloadIsNineInvariantFloatsThatRoundTripExactly()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // The German culture writes decimal commas, so the no-comma check below proves the codec
        // formats with the invariant culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var codec = new AnchorPayloadCodec();
            // These values need every digit a float carries, so any encoding that rounds would
            // fail the exact comparison.
            var placement = new AnchorPlacement(new Vector3(1f / 3f, -1234.5678f, 1e-7f),
                new Vector3(0f, 1.0000001f, 0f), new Vector3(-0.70710677f, 0f, 0.70710677f));
            string payload = codec.Encode(placement);

            Assert.Equal(9, payload.Split('|').Length);
            Assert.DoesNotContain(",", payload);
            Assert.True(codec.TryDecode(payload, out AnchorPlacement back));
            Assert.Equal((placement.Position, placement.Forward, placement.Up), (back.Position, back.Forward, back.Up));
        }
        finally
        {
            // The culture is restored in finally so that a failed assertion cannot leak it into
            // other tests.
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("4|2|1|0|1|0|-1|0")]
    [InlineData("4|2|1|0|1|0|-1|0|0|0")]
    [InlineData("4|2|1|0|1|0|-1|0|x")]
    public void APayloadThatIsNotNineNumbersIsRefused(string? payload)
    {
        // Null, empty, eight fields, ten fields and a non-number field are all refused.
        Assert.False(new AnchorPayloadCodec().TryDecode(payload, out _));
    }

    [Theory]
    [InlineData(30f, 14f)] // never beyond the hook length
    [InlineData(3f, 3.2f)] // the path plus slack
    [InlineData(0f, 1f)] // never below the shortest length
    public void AnUnlockedLengthFollowsThePathWithinItsBounds(float path, float expected)
    {
        // When unlocked, the length is the path plus 0.2, clamped to [1, 14]. So 30 gives 14, 3
        // gives 3.2, and 0 gives 0.2, which is raised to 1.
        Assert.Equal(expected, new AnchorLength().Next(path, supported: true, falling: false, 1f, 14f), 4);
    }

    [Fact]
    public void AFallLocksTheLengthWhichRetractsUntilThePlayerIsSupported()
    {
        var length = new AnchorLength();
        // This first falling step has no earlier length, so nothing can lock yet.
        length.Next(5f, supported: false, falling: true, 1f, 14f);
        Assert.False(length.IsLocked); // no length yet to lock

        // Falling now locks the length at the previous step's 5 plus 0.2, ignoring the new path of
        // 8.
        Assert.Equal(5.2f, length.Next(8f, supported: false, falling: true, 1f, 14f), 4);
        Assert.True(length.IsLocked);
        // While locked, the length stays 5.2 after the fall ends, as long as the player is
        // unsupported.
        Assert.Equal(5.2f, length.Next(12f, supported: false, falling: false, 1f, 14f), 4);
        // Retracting 2 from 5.2 gives 3.2. Retracting 10 more stops at the minimum of 1.
        Assert.Equal(3.2f, length.Retract(2f, 1f), 4);
        Assert.Equal(1f, length.Retract(10f, 1f), 4);

        // Support unlocks the length, which jumps to the current path of 12 plus 0.2.
        Assert.Equal(12.2f, length.Next(12f, supported: true, falling: false, 1f, 14f), 4);
        Assert.False(length.IsLocked);
        // Retract leaves an unlocked length unchanged.
        Assert.Equal(12.2f, length.Retract(2f, 1f), 4);
    }
}
