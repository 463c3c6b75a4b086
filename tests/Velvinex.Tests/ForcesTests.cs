/*
 * Checks the rope forces at two levels. At the game level, a hosted game with a tied teammate is
 * run to show pulling, snapping, air-time and wall-slide caps, freeing a stuck player, catching a
 * fall, knockdown by yank, helping a partner up and untying the dead. At the core level, the
 * solvers are called directly with small worked inputs: TensionSolver, StabilityResolver,
 * TeamPull, RopeSnatch, DeathUntieRule and LedgeAssist. The teammate's client is imitated by
 * writing its room properties through PhotonHost, and the link state is read back from the
 * "rkb.link.1_2" property.
 */
using System.Globalization;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Core.Visual;
using Velvinex.Unity;
using Xunit;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Vec3 = System.Numerics.Vector3;

namespace Velvinex.Tests;

public class ForcesTests
{
    private const string LinkProperty = "rkb.link.1_2";

    /// <summary>The teammate's client writes its end of the rope as held, reeled in by the given meters.</summary>
    private static void TeammateHolds(float reel = 0f)
    {
        // Field 2 of the link property is its tie id, which the teammate's end must repeat to
        // count for this tie.
        string tieId = ((string)PhotonNetwork.CurrentRoom.CustomProperties[LinkProperty]).Split('|')[2];
        PhotonHost.SetRoomProperties(PhotonNetwork.PlayerListOthers[0], new Hashtable
        {
            ["rkb.end.1_2.2"] = "1|" + tieId + "|1|" + reel.ToString("R", CultureInfo.InvariantCulture)
        });
    }

    private static bool Tied() =>
        ((string)PhotonNetwork.CurrentRoom.CustomProperties[LinkProperty])?.Split('|')[1] == "1";

    [Fact]
    public void TeammateBeyondTheRopePullsTheLocalPlayerTowardItAndPastSnapDistanceUnties()
    {
        using var host = new PluginHost();
        Character local = host.World.Local;
        HandsSteps.Tie(host);
        host.Run(0.5f);
        // After half a second with the teammate inside the 14 m rope, the rope exerts no pull.
        Assert.Equal(Vector3.zero, local.data.avarageVelocity);

        host.World.Teammate.transform.position = new Vector3(0f, 0f, 16f);
        host.Run(0.2f);
        // At 16 m the rope is 2 m over its length, so the local player is pulled in +z, toward the
        // teammate.
        Assert.True(local.data.avarageVelocity.z > 1f);

        host.World.Teammate.transform.position = new Vector3(0f, 0f, 70f);
        // At 70 m the distance is past the 60 m snap distance, so the rope unties and its tube
        // view is destroyed.
        host.Run(0.1f);
        Assert.False(Tied());
        Assert.Empty(Object.FindObjectsOfType<RopeTubeView>());
    }

    [Fact]
    public void HangingOnTheRopeCapsAirTimeAndAHeldRopeCapsTheWallSlide()
    {
        using var host = new PluginHost();
        Character local = host.World.Local;
        HandsSteps.Tie(host);
        local.transform.position = new Vector3(0f, 3f, 0f);
        // The teammate is about 16 m above, past the 14 m rope, so the local player hangs on it
        // and its time since grounded is held at or below 0.35 s.
        host.World.Teammate.transform.position = new Vector3(0f, 19f, 1f);
        host.Run(1f);
        Assert.InRange(local.data.sinceGrounded, 0f, 0.35f);

        TeammateHolds();
        local.data.isClimbing = true;
        local.data.currentStamina = 0f;
        host.Run(3f);
        // Climbing with no stamina would normally slide, but with the teammate holding the rope,
        // the out-of-stamina time stays at about 2 s or less.
        Assert.InRange(local.data.outOfStaminaClimbingFor, 0f, 2.05f);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void TeammatePullingTheRopeFreesTheStuckAndWebbedPlayer(bool teammateHolds)
    {
        using var host = new PluginHost();
        Character local = host.World.Local;
        HandsSteps.Tie(host);
        local.data.isStuck = true;
        local.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Web, 2.5f);
        local.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Spores, 0.5f);
        host.World.Teammate.transform.position = new Vector3(0f, 0f, 16f);
        if (teammateHolds) TeammateHolds();
        host.Run(0.1f);
        // Only a held rope frees the player: stuck status, web and spores all clear when the
        // teammate holds, and stay unchanged when it does not.
        Assert.Equal(!teammateHolds, local.IsStuck());
        Assert.Equal(teammateHolds ? 0f : 2.5f, local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Web));
        Assert.Equal(teammateHolds ? 0f : 0.5f, local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Spores));
    }

    [Fact]
    public void FallingPlayerOnARopeATeammateHoldsComesTo()
    {
        using var host = new PluginHost();
        Character local = host.World.Local;
        HandsSteps.Tie(host);
        local.transform.position = new Vector3(0f, 3f, 0f);
        host.World.Teammate.transform.position = new Vector3(0f, 19f, 1f);
        TeammateHolds();
        local.Fall(5f);
        host.Run(0.1f);
        // A held rope over a falling player clears its fall time within 0.1 s.
        Assert.Equal(0f, local.data.fallSeconds);
    }

    [Theory]
    [InlineData(0.2f, false, true)]
    [InlineData(0.05f, false, false)]
    [InlineData(0.2f, true, false)]
    public void RopeYankedFasterThanKnockdownSpeedKnocksTheGroundedPlayerDownUnlessHeld(float metersPerFrame, bool holding, bool knockedDown)
    {
        using var host = new PluginHost();
        Character local = host.World.Local;
        if (holding) HandsSteps.TieAndGrab(host);
        else HandsSteps.Tie(host);
        host.World.Teammate.transform.position = new Vector3(0f, 0f, 12f);
        host.Run(0.5f);
        // Tracks the largest fall time over the yank, since any knockdown shows as a fall time
        // above zero.
        float maxFall = 0f;
        for (int frame = 0; frame < 60; frame++)
        {
            host.World.Teammate.transform.position += new Vector3(0f, 0f, metersPerFrame);
            PlayerLoop.Step(PluginHost.Frame);
            maxFall = Mathf.Max(maxFall, local.data.fallSeconds);
            // Stops once the teammate passes 18 m, so every case yanks over the same distance.
            if (host.World.Teammate.transform.position.z > 18f) break;
        }

        // 0.2 m per frame is fast enough to knock the player down and 0.05 m is not, while holding
        // the rope prevents the knockdown even at the fast speed.
        Assert.Equal(knockedDown, maxFall > 0f);
    }

    [Theory]
    [InlineData(false, 2f, true)]
    [InlineData(true, 2f, true)]
    [InlineData(false, 4f, false)]
    public void ReelingInAHelplessPartnerInReachLetsGoReachesForItAndGrabsBackOnTimeout(bool climbing, float distance, bool handUp)
    {
        using var host = new PluginHost();
        Character teammate = host.World.Teammate;
        HandsSteps.TieAndGrab(host);
        teammate.transform.position = new Vector3(0f, 0f, distance);
        // A partner counts as helpless when passed out or climbing, and only at 2 m is it within
        // reach; at 4 m reeling in keeps the rope held.
        teammate.data.passedOut = !climbing;
        teammate.data.isClimbing = climbing;
        Keyboard.Press(HandsSteps.LinkKey);
        host.Run(0.2f);
        Keyboard.Release(HandsSteps.LinkKey);
        host.Run(0.1f);
        // Field 2 of the local end is its held flag: "0" means the player let go to reach for the
        // partner.
        Assert.Equal(handUp ? "0" : "1", HandsSteps.EndProperty(host)[2]);
        Assert.Equal(handUp, host.World.Local.GetComponent<CharacterGrabbing>().helpedCharacter == teammate);
        Assert.Equal(handUp, CharacterGrabbing.TargetCanBeHelped(teammate, host.World.Local));

        host.Run(3f);
        // After 3 s the hand-up times out and the rope is grabbed again.
        Assert.Equal("1", HandsSteps.EndProperty(host)[2]);
    }

    [Fact]
    public void DeadTeammateIsUntiedByTheHostButKeepsItsHook()
    {
        using var host = new PluginHost();
        HandsSteps.Tie(host);
        // The teammate's client publishes a hook of its own, giving two rope views: the link and
        // the hook.
        PhotonHost.SetRoomProperties(PhotonNetwork.PlayerListOthers[0], new Hashtable { ["rkb.anchor.2"] = "4|1|2|0|0|1|-1|0|0" });
        host.Run(0.1f);
        Assert.Equal(2, Object.FindObjectsOfType<RopeTubeView>().Length);

        host.World.Teammate.data.dead = true;
        host.Run(0.1f);
        Assert.False(Tied());
        // The host unties the dead teammate's link, but the rope view of its hook stays.
        Assert.Equal("Velvinex Rope rkb.link.-2_2", Assert.Single(Object.FindObjectsOfType<RopeTubeView>()).name);
    }

    private sealed class Lives(params int[] dead) : IActorLifeSource
    {
        /// <summary>
        /// An actor is dead only when it is listed in the constructor's array.
        /// </summary>
        public bool IsDead(int actor) => System.Array.IndexOf(dead, actor) >= 0;
    }

    /// <summary>A wall facing -x at x = 1: any probe reaching it hits with normal -x.</summary>
    private sealed class WallAtOne : IRopeObstacles
    {
        /// <summary>
        /// Never moves the probe: only TryHit reports the wall.
        /// </summary>
        public Vec3 Resolve(Vec3 from, Vec3 to, float radius) => to;

        public bool TryHit(Vec3 from, Vec3 to, float radius, out Vec3 point, out Vec3 normal)
        {
            // A probe of radius r reaches the wall once its end is within r of x = 1.
            bool hit = to.X + radius >= 1f;
            point = hit ? new Vec3(1f, to.Y, to.Z) : Vec3.Zero;
            normal = hit ? -Vec3.UnitX : Vec3.Zero;
            return hit;
        }
    }

    private sealed class Vec3Near : System.Collections.Generic.IEqualityComparer<Vec3>
    {
        public bool Equals(Vec3 a, Vec3 b) => Vec3.Distance(a, b) < 1e-3f;

        /// <summary>
        /// Every value gets the same hash, so all comparison falls to Equals, with its 1 mm
        /// tolerance.
        /// </summary>
        public int GetHashCode(Vec3 v) => 0;
    }

    /// <summary>Link 1-2 with the ends held as given.</summary>
    private static RopeLink Held(int first, int second, bool firstHeld, bool secondHeld)
    {
        var link = new RopeLink(first, second, 1L);
        // The 1L is the tie id also used by the other core tests.
        link.EndOf(first).IsHeld = firstHeld;
        link.EndOf(second).IsHeld = secondHeld;
        return link;
    }

    [Theory]
    [InlineData(1.5f, 0f, 0f, 30f)]
    [InlineData(0.5f, 0f, 0f, 0f)]
    [InlineData(3f, 0f, 0f, 90f)]
    [InlineData(1.5f, 0f, 0.8f, 6f)]
    [InlineData(1.2f, -2f, 0f, 24f)]
    [InlineData(1.2f, 2f, 0f, 12f)]
    public void TensionPullsTowardThePartnerPastTheLengthCappedDampedAndScaledByStability(float path, float velocityX, float stability, float pull)
    {
        // The pull is 60 times the excess of path over the 1 m length, capped at MaxPull 90. Path
        // 1.5 gives 30 and path 3 gives 90, not 120. Stability 0.8 scales 30 down to 6. At path
        // 1.2 the spring gives 12: moving away at -2 adds 12 more, for 24, and moving toward the
        // partner adds nothing.
        var solver = new TensionSolver(new HandsSettings { MaxPull = 90f });
        Vec3 force = solver.Solve(new RopeSpan(Vec3.UnitX, path), new Vec3(velocityX, 0f, 0f), 1f, stability);
        Assert.Equal(new Vec3(pull, 0f, 0f), force, new Vec3Near());
        // Load is the undamped, unscaled spring force with the same cap, so stability and velocity
        // do not change it.
        Assert.Equal(System.MathF.Min(60f * System.MathF.Max(path - 1f, 0f), 90f), solver.Load(new RopeSpan(Vec3.UnitX, path), 1f), 3);
    }

    [Theory]
    [InlineData(59f, false)]
    [InlineData(61f, true)]
    public void RopeSnapsOnlyPastSnapDistance(float distance, bool snapped)
    {
        var solver = new TensionSolver(new HandsSettings());
        // The snap distance is 60 m: 59 m keeps the rope and 61 m snaps it.
        Assert.Equal(snapped, solver.IsSnapped(Vec3.Zero, new Vec3(0f, distance, 0f)));
    }

    [Theory]
    [InlineData(Footing.Grounded, true, false, 0.8f)]
    [InlineData(Footing.Airborne, true, false, 0f)]
    [InlineData(Footing.Grounded, false, false, 0f)]
    [InlineData(Footing.Grounded, true, true, 0.922f)]
    public void BracingOnTheGroundWithTheRopeLowersThePull(Footing footing, bool holding, bool partnerBraces, float stability)
    {
        var footings = new HandsFootings();
        footings.Of[1] = footing;
        var resolver = new StabilityResolver(new HandsSettings(), new RopeHandPolicy(), footings);
        // Partner 2 holds the rope on the ground when it braces; 1 - 0.2 * (1 - 0.6 * 0.8) = 0.896, then the
        // group bonus takes a quarter of the remaining 0.104.
        RopeLink link = Held(1, 2, holding, partnerBraces);
        // A grounded player holding the rope gets the 0.8 brace resistance. Being airborne or not
        // holding gives 0.
        Assert.Equal(stability, resolver.Resolve(1, new[] { link }), 3);
    }

    [Fact]
    public void StabilityIsCappedAtMaxStability()
    {
        var resolver = new StabilityResolver(new HandsSettings { BraceResistance = 1f }, new RopeHandPolicy(), new HandsFootings());
        // With a brace resistance of 1, the result is clamped to the 0.97 MaxStability.
        Assert.Equal(0.97f, resolver.Resolve(1, new[] { Held(1, 2, true, false) }), 4);
    }

    [Theory]
    [InlineData(Footing.Grounded, true, 60f)]
    [InlineData(Footing.Airborne, true, 96f)]
    [InlineData(Footing.Grounded, false, 96f)]
    public void TeammatesHoldingRopesToTheSamePlayerShareTheLoad(Footing allyFooting, bool allyHolds, float load)
    {
        var footings = new HandsFootings();
        footings.Of[3] = allyFooting;
        var team = new TeamPull(new RopeHandPolicy(), footings);
        RopeLink own = Held(1, 2, true, false);
        RopeLink ally = Held(3, 2, allyHolds, false);
        // A grounded ally holding its own rope to the same player 2 cuts the 96 load to 60. An
        // airborne ally, or one not holding, shares nothing.
        Assert.Equal(load, team.SharedLoad(own, 1, new[] { own, ally }, 96f), 3);
    }

    [Theory]
    [InlineData(2, 2f)]
    [InlineData(10, 2.7688f)]
    public void EachFurtherHelperAddsLess(int helpers, float multiplier)
    {
        var team = new TeamPull(new RopeHandPolicy(), new HandsFootings());
        // Two helpers double the pull, but ten give only about 2.77, so each further helper adds
        // less.
        Assert.Equal(multiplier, team.Multiplier(helpers), 3);
    }

    [Fact]
    public void SnatchIsTheStretchGrowthBeyondTheOwnSpeedIgnoringJumps()
    {
        var snatch = new RopeSnatch();
        // The first sample for a key only seeds it and returns 0.
        Assert.Equal(0f, snatch.Measure("a", 0.1f, 0f, 0.1f));
        // From 0.1 to 1 in 0.1 s is 9 per second of growth, less the third argument 1, which gives
        // 8.
        Assert.Equal(8f, snatch.Measure("a", 1f, 1f, 0.1f), 3);
        // A jump to 3.5 in one step counts as a jump, not a snatch, and returns 0.
        Assert.Equal(0f, snatch.Measure("a", 3.5f, 0f, 0.1f));
        // A stretch that shrinks returns 0.
        Assert.Equal(0f, snatch.Measure("a", -1f, 0f, 0.1f));
        Assert.Equal(5f, snatch.Measure("a", 0.5f, 0f, 0.1f), 3);
    }

    [Theory]
    [InlineData(2, 1, false, false)]
    [InlineData(2, 1, true, true)]
    [InlineData(1, 1, false, true)]
    [InlineData(2, 2, false, true)]
    public void DeadPlayersLinksAreUntiedByTheirOwnClientOrTheHost(int dead, int local, bool isHost, bool untied)
    {
        var rule = new DeathUntieRule(new Lives(dead));
        var found = new System.Collections.Generic.List<RopeLink>();
        // The rope is untied by the dead actor's own client or by the host: a non-host bystander
        // collects nothing.
        rule.Collect(new[] { new RopeLink(1, 2, 1L), new RopeLink(3, 4, 2L) }, local, isHost, found);
        Assert.Equal(untied ? 1 : 0, found.Count);
    }

    [Fact]
    public void LedgePushTurnsAPullIntoTheWallIntoAPushOffItAfterBeingStuck()
    {
        var ledge = new LedgeAssist();
        var pull = new Vec3(10f, 5f, 0f);
        var center = new Vec3(0.7f, 0f, 0f);
        for (int step = 0; step < 2; step++)
            Assert.Equal(pull, ledge.Adjust(pull, center, Vec3.Zero, true, 10f, 0.125f, new WallAtOne()));
        // On the third still step, the x part of the pull, which points into the wall, is turned
        // around into a push off it.
        Assert.Equal(new Vec3(-10f, 5f, 0f), ledge.Adjust(pull, center, Vec3.Zero, true, 10f, 0.125f, new WallAtOne()));
        // With a velocity of (1,0,0) the player is no longer still, and the pull passes unchanged
        // again.
        Assert.Equal(pull, ledge.Adjust(pull, center, new Vec3(1f, 0f, 0f), true, 10f, 0.125f, new WallAtOne()));
    }
}
