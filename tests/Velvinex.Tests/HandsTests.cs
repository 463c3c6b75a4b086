/*
 * Covers holding the rope in the hands. At the game level this is grabbing and releasing by
 * interact, putting away the held item and posing the hands on a spool, reeling with the link and
 * unwind keys or the game's scroll input, dropping the rope when an item is equipped, and tying a
 * third player while holding. At the core level, RopeReel is checked directly for its length
 * limits, speeds by footing, and the slowdown and stamina cost under load. HandsSteps,
 * HandsSettings and HandsFootings are shared with the forces tests, which use the same tie and
 * grab steps and the same default settings.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine.InputSystem;
using UnityEngine;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Physics;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Patches;
using Xunit;

namespace Velvinex.Tests;

/// <summary>Steps through the loaded plug-in shared by the hands and forces tests.</summary>
internal static class HandsSteps
{
    public const string LinkKey = "<Keyboard>/g";
    public const string UnwindKey = "<Keyboard>/t";
    /// <summary>
    /// The local actor's end of link 1_2. Its field 2 is the held flag and field 3 is the reel in
    /// meters.
    /// </summary>
    public const string EndKey = "rkb.end.1_2.1";

    /// <summary>Holds the link key on the teammate standing ahead until the rope is tied.</summary>
    public static void Tie(PluginHost host)
    {
        // One second is longer than the 0.8 s tie hold, and the following 0.2 s lets the tie
        // publish.
        host.Hold(LinkKey, 1f);
        host.Run(0.2f);
    }

    /// <summary>Looks at the floor about 0.9 m ahead, where the rope lies, and presses interact.</summary>
    public static void PressInteractOnRope(PluginHost host)
    {
        host.World.Local.data.lookDirection = new Vector3(0f, -1.5f, 1f).normalized;
        host.Run(0.2f);
        host.Press(GameWorld.InteractKeyPath);
        host.Run(0.1f);
    }

    public static void TieAndGrab(PluginHost host)
    {
        Tie(host);
        PressInteractOnRope(host);
    }

    public static string[] EndProperty(PluginHost host) =>
        ((string)PhotonNetwork.CurrentRoom.CustomProperties[EndKey])?.Split('|');

    public static float EndReel(PluginHost host) =>
        float.Parse(EndProperty(host)[3], System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Rope 1-2 with actor 1's end held at the given reel, and actor 2's end held at its own when given.</summary>
    public static RopeLink Link(float reel = 0f, float? partnerReel = null)
    {
        var link = new RopeLink(1, 2, 1L);
        link.First.IsHeld = true;
        link.First.Reel = reel;
        // The partner's end is held only when a partner reel is given.
        link.Second.IsHeld = partnerReel.HasValue;
        link.Second.Reel = partnerReel ?? 0f;
        return link;
    }
}

/// <summary>The rope settings at their defaults (PelrirexConfig), each one settable.</summary>
internal sealed class HandsSettings : IRopeSettings
{
    public float MinLength { get; set; } = 0.1f;
    public float MaxLength { get; set; } = 14f;
    public float ReelSpeed { get; set; } = 10f;
    public float ArmStrength { get; set; } = 90f;
    public float ReelStaminaPerMeter { get; set; } = 0.05f;
    public float Stiffness { get; set; } = 60f;
    public float Damping { get; set; } = 6f;
    public float MaxPull { get; set; } = 80f;
    public float SnapDistance { get; set; } = 60f;
    public float BraceResistance { get; set; } = 0.8f;
    public float GroupBonus { get; set; } = 0.25f;
    public float ChainSupport { get; set; } = 0.6f;
    public float MaxStability { get; set; } = 0.97f;
    public float TieHoldSeconds { get; set; } = 0.8f;
    public float UntieHoldSeconds { get; set; } = 1.2f;
}

/// <summary>Footing by actor; an actor not listed is grounded.</summary>
internal sealed class HandsFootings : IFootingSource
{
    public readonly System.Collections.Generic.Dictionary<int, Footing> Of = new();

    /// <summary>
    /// An actor with no entry counts as grounded, so an empty instance grounds everyone.
    /// </summary>
    public Footing FootingOf(int actor) => Of.TryGetValue(actor, out Footing footing) ? footing : Footing.Grounded;
}

public class HandsTests
{
    [Fact]
    public void InteractOnOwnRopeGrabsItPutsTheItemAwayAndPosesTheHandsThenReleases()
    {
        using var host = new PluginHost();
        Character local = host.World.Local;
        Item torch = new GameObject("Torch").AddComponent<Item>();
        local.refs.items.slots.Add(torch);
        local.data.currentItem = torch;
        // The torch is equipped before the grab, so the grab must put it away.
        HandsSteps.TieAndGrab(host);

        Assert.Equal("1", HandsSteps.EndProperty(host)[2]);
        Assert.Null(local.data.currentItem);
        Assert.Equal("Release", host.World.Gui.interactPromptText.text);
        Assert.Contains(host.World.Gui.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "Teammate");
        Assert.True(PelrirexHooks.HoldPoses.ContainsKey(local));
        Assert.Equal(1f, local.refs.ikRight.weight);
        // The left-hand IK target is placed where the spool would be held, within 1 cm.
        Assert.True((local.refs.items.GetItemPosLeft(host.World.SpoolItem) - local.refs.IKHandTargetLeft.position).magnitude < 0.01f);
        Transform spool = Object.FindObjectsOfType<Transform>().Single(t => t.name == "Velvinex Spool");
        Vector3 hands = (local.GetBodypart(BodypartType.Hand_R).transform.position + local.GetBodypart(BodypartType.Hand_L).transform.position) / 2f;
        // The spool is centered between the two hands.
        Assert.True((spool.position - hands).magnitude < 0.01f);

        host.Press(GameWorld.InteractKeyPath);
        host.Run(0.1f);
        Assert.Equal("0", HandsSteps.EndProperty(host)[2]);
        Assert.Equal("Grab", host.World.Gui.interactPromptText.text);
        // Releasing removes the spool object again.
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(), t => t.name == "Velvinex Spool");
    }

    [Fact]
    public void PullAndUnwindKeysReelTheHeldRopeSpendStaminaAndShowTheTintedGauge()
    {
        using var host = new PluginHost();
        UnityEngine.UI.Image gauge = host.World.Gui.ui_rope.GetComponentsInChildren<UnityEngine.UI.Image>(true).First(i => i.name == "Rope");
        Color untinted = gauge.color;
        HandsSteps.TieAndGrab(host);
        host.World.Teammate.transform.position = new Vector3(0f, 0f, 15f);
        // Counts how often the end property changes over 60 frames. The allowed range of 5 to 11
        // shows that the reel is published now and then while pulling, not on every frame.
        int publishes = 0;
        string last = null;
        Keyboard.Press(HandsSteps.LinkKey);
        for (int frame = 0; frame < 60; frame++)
        {
            PlayerLoop.Step(PluginHost.Frame);
            string now = (string)PhotonNetwork.CurrentRoom.CustomProperties[HandsSteps.EndKey];
            if (now != last) publishes++;
            last = now;
        }

        Keyboard.Release(HandsSteps.LinkKey);
        float reeled = HandsSteps.EndReel(host);
        // The teammate at 15 m is past the 14 m rope, so reeling in works against load and moves
        // only 0.5 to 4 m.
        Assert.InRange(reeled, 0.5f, 4f);
        Assert.InRange(publishes, 5, 11);
        Assert.True(host.World.Local.data.currentStamina < 1f);
        // The gauge shows one segment per 0.25 m of rope left: a reel of 2 m gives (14 - 2) / 0.25
        // = 48.
        Assert.Equal(Mathf.RoundToInt((14f - reeled) / 0.25f), host.World.Gui.ui_rope.shownSegments);
        Assert.NotEqual(untinted, gauge.color);
        string[] texts = host.World.Gui.GetComponentsInChildren<TMPro.TMP_Text>().Select(t => t.text).ToArray();
        Assert.Contains("Reel in", texts);
        Assert.Contains("Let out", texts);

        host.Hold(HandsSteps.UnwindKey, 0.5f);
        host.Run(0.2f);
        Assert.True(HandsSteps.EndReel(host) < reeled);
    }

    [Theory]
    [InlineData(false, true, 0f, true)]
    [InlineData(false, false, -0.4f, true)]
    [InlineData(true, false, -0.4f, false)]
    public void TheGamesScrollInputReelsTooScrollKeysBeforeTheWheel(bool forward, bool backward, float wheel, bool reeledIn)
    {
        using var host = new PluginHost();
        HandsSteps.TieAndGrab(host);
        CharacterInput input = host.World.Local.input;
        input.scrollForwardIsPressed = forward;
        input.scrollBackwardIsPressed = backward;
        input.scrollInput = wheel;
        host.Run(0.5f);
        // The backward scroll key, or a negative wheel, reels in. When the forward key is also
        // pressed it wins over the wheel, and since the reel cannot drop below 0 nothing is reeled
        // in.
        Assert.Equal(reeledIn, HandsSteps.EndReel(host) > 0f);
    }

    [Fact]
    public void AnItemEquippedAfterTheGraceTimeDropsTheRope()
    {
        using var host = new PluginHost();
        HandsSteps.TieAndGrab(host);
        Character local = host.World.Local;
        local.data.currentItem = new GameObject("Torch").AddComponent<Item>();
        host.Run(0.1f);
        // 0.1 s after the item is equipped the rope is still held, which is within the grace time.
        Assert.Equal("1", HandsSteps.EndProperty(host)[2]);

        host.Run(0.4f);
        // By 0.5 s the grace time has run out, and the rope is dropped.
        Assert.Equal("0", HandsSteps.EndProperty(host)[2]);
    }

    [Fact]
    public void WhileTheRopeIsHeldTheLinkKeyTiesAnUntiedPlayerAndReelsOnTheTiedOne()
    {
        using var host = new PluginHost();
        Player third = PhotonHost.AddRemotePlayer("Third");
        host.World.AddCharacter("Third", new Vector3(-1.5f, 0f, 1f), false, third);
        Vector3 atTeammate = host.World.Local.data.lookDirection;
        HandsSteps.TieAndGrab(host);
        // Turns toward the third player, who is not tied yet.
        host.World.Local.data.lookDirection = new Vector3(-1.5f, -0.3f, 1f).normalized;
        host.Run(0.1f);

        Keyboard.Press(HandsSteps.LinkKey);
        host.Run(0.6f);
        // On an untied player the link key starts a tie, shown on the use-item bar, instead of
        // reeling. 0.6 s stays under the 0.8 s tie hold.
        Assert.Equal(0f, HandsSteps.EndReel(host));
        Assert.True(host.World.UseItemProgress.fill.fillAmount > 0.5f);
        Keyboard.Release(HandsSteps.LinkKey);

        host.World.Local.data.lookDirection = atTeammate;
        host.Run(0.1f);
        // Back on the tied teammate while holding, no Untie prompt is offered.
        Assert.DoesNotContain("Untie", TieProbe.Texts(host));
        host.Hold(HandsSteps.LinkKey, 0.6f);
        // On the tied teammate the same key reels in.
        Assert.True(HandsSteps.EndReel(host) > 0f);
        Assert.True(TieProbe.IsTied());
    }

    [Theory]
    [InlineData(13.5f, null, 13.9f)]
    [InlineData(9f, 3f, 10.9f)]
    public void ReelingInStopsAtMinLength(float reel, float? partnerReel, float stop)
    {
        var reeler = new RopeReel(new HandsSettings(), new RopeHandPolicy());
        RopeLink link = HandsSteps.Link(reel, partnerReel);
        ReelStep step = reeler.StepReel(link, 1, -1f, 1f, 0f, Footing.Grounded, 1f);
        // The rope is 14 m, so with MinLength 0.1 one reel stops at 13.9. When the partner has
        // reeled in 3, this reel stops at 14 - 3 - 0.1 = 10.9.
        Assert.Equal(stop, step.Reel, 4);
        link.First.Reel = step.Reel;
        Assert.Equal(0.1f, reeler.EffectiveLength(link), 4);
    }

    [Fact]
    public void LettingOutStopsAtMaxLength()
    {
        var reeler = new RopeReel(new HandsSettings(), new RopeHandPolicy());
        RopeLink link = HandsSteps.Link(2f);
        link.First.Reel = reeler.StepReel(link, 1, 1f, 1f, 0f, Footing.Grounded, 1f).Reel;
        // Letting out 10 m from a reel of 2 is clamped to 0, which leaves the full 14 m.
        Assert.Equal(0f, link.First.Reel);
        Assert.Equal(14f, reeler.EffectiveLength(link));
    }

    [Theory]
    [InlineData(Footing.Grounded, -1f, 7f)]
    [InlineData(Footing.Airborne, -1f, 5f)]
    [InlineData(Footing.Climbing, -1f, 5f)]
    [InlineData(Footing.Grounded, 1f, 3f)]
    [InlineData(Footing.Airborne, 1f, 4.4f)]
    [InlineData(Footing.Unconscious, 1f, 5f)]
    public void ReelingInNeedsTheGroundAndLettingOutInTheAirIsSlower(Footing footing, float scroll, float reel)
    {
        var reeler = new RopeReel(new HandsSettings(), new RopeHandPolicy());
        // A reel speed of 10 over 0.2 s is 2 m. On the ground, reeling in goes 5 → 7 and letting
        // out goes 5 → 3. In the air or climbing, reeling in does nothing. In the air, letting out
        // goes only 0.6 m, to 4.4. Unconscious, letting out does nothing.
        Assert.Equal(reel, reeler.StepReel(HandsSteps.Link(5f), 1, scroll, 0.2f, 0f, footing, 1f).Reel, 4);
    }

    [Theory]
    [InlineData(0f, 1f, 1f, 0f)]
    [InlineData(45f, 1f, 0.5f, 0.0125f)]
    [InlineData(90f, 1f, 0.15f, 0.0075f)]
    [InlineData(90f, 0.002f, 0.04f, 0.002f)]
    public void LoadSlowsReelingInAndCostsStaminaUpToWhatIsLeft(float load, float stamina, float meters, float cost)
    {
        var reeler = new RopeReel(new HandsSettings(), new RopeHandPolicy());
        ReelStep step = reeler.StepReel(HandsSteps.Link(), 1, -1f, 0.1f, load, Footing.Grounded, stamina);
        // Speed falls as 1 - load/90: a load of 45 gives 0.5 m in 0.1 s, and at 90 a floor of 0.15
        // m remains. The cost is meters × 0.05 × load/90: 0.5 × 0.05 × 0.5 = 0.0125. With only
        // 0.002 stamina left, the step is cut to the 0.04 m that this stamina pays for.
        Assert.Equal(meters, step.Reel, 4);
        Assert.Equal(cost, step.StaminaCost, 4);
    }
}
