/*
 * Checks the f9 test-dummy key through a PluginHost. Each test sets the local player's look
 * direction, runs briefly so the new look applies, presses the key and then finds the dummies by
 * name among all rigid bodies. A second press of the same key clears the dummies along with their
 * ropes. Config text passed to the host sets how many dummies are placed, and the overlay test
 * switches a Debug option while reading the lines GuiHost collected.
 */
using System.Linq;
using UnityEngine;
using Velvinex.Unity;
using Xunit;
using Object = UnityEngine.Object;

namespace Velvinex.Tests;

public class DebugToolsTests
{
    private const string DummyKey = "<Keyboard>/f9";

    /// <summary>The view from the eyes down to the floor 1.65 m ahead, where the ring is placed.</summary>
    private static readonly Vector3 DownAhead = new Vector3(0f, -1f, 1f).normalized;

    /// <summary>Down to the floor 1.65 m behind, where no one stands.</summary>
    private static readonly Vector3 DownBehind = new Vector3(0f, -1f, -1f).normalized;

    /// <summary>
    /// Matches by name only, so other rigid bodies in the scene are ignored; an empty array means
    /// no dummy was placed.
    /// </summary>
    private static Rigidbody[] Dummies() =>
        Object.FindObjectsOfType<Rigidbody>().Where(body => body.name == "Velvinex Test Dummy").ToArray();

    private static void LookAndPress(PluginHost host, Vector3 look)
    {
        host.World.Local.data.lookDirection = look;
        host.Run(0.1f);
        host.Press(DummyKey);
    }

    [Fact]
    public void DummyKeyPlacesARingOfDummiesThatTieAndArePulledThenRemovesThemAndTheirRopes()
    {
        using var host = new PluginHost();
        LookAndPress(host, DownAhead);
        Rigidbody[] dummies = Dummies();
        Assert.Equal(8, dummies.Length);
        Assert.All(dummies, d => Assert.Equal(0.8f, d.position.y, 3));

        // The nearest dummy stands 0.85 m behind the player, within reach.
        Rigidbody near = dummies.OrderBy(d => (d.position - host.World.Camera.transform.position).sqrMagnitude).First();
        // Aiming straight at the nearest dummy before holding g makes it the one tied, so exactly
        // one rope view must exist afterwards.
        host.World.Local.data.lookDirection = (near.position - host.World.Camera.transform.position).normalized;
        host.Run(0.1f);
        host.Hold("<Keyboard>/g", 1f);
        Assert.Single(Object.FindObjectsOfType<RopeTubeView>());

        // Moving the player 20 m back along −z stretches the rope, so after 0.2 s the tied dummy
        // must be moving that way faster than 1 m/s.
        host.World.Local.transform.position = new Vector3(0f, 0f, -20f);
        host.Run(0.2f);
        Assert.True(near.linearVelocity.z < -1f);

        host.Press(DummyKey);
        host.Run(0.1f);
        Assert.Empty(Dummies());
        Assert.Empty(Object.FindObjectsOfType<RopeTubeView>());
    }

    [Theory]
    [InlineData(1, 0f)] // a lone dummy on the spot looked at
    [InlineData(3, 2.5f)] // the others on a ring round it
    public void DummiesStandOnTheRingOfTheirCount(int count, float radius)
    {
        using var host = new PluginHost($"[Debug]\nTestDummyCount = {count}\n");
        LookAndPress(host, DownBehind);
        Rigidbody[] dummies = Dummies();
        Assert.Equal(count, dummies.Length);
        // Eyes at 1.65 looking 45° down and back meet the floor at (0, 0, −1.65); raised to the
        // dummies' height of 0.8, that point is the centre used here.
        Assert.All(dummies, d => Assert.Equal(radius, Vector3.Distance(d.position, new Vector3(0f, 0.8f, -1.65f)), 2));
    }

    [Fact]
    public void NoDummyIsPlacedWithoutTerrainInView()
    {
        using var host = new PluginHost();
        // A level view never meets the floor, so nothing is placed.
        LookAndPress(host, Vector3.forward);
        Assert.Empty(Dummies());
    }

    [Fact]
    public void TheOverlayDrawsTheRopeReportWhileItsOptionIsOn()
    {
        using var host = new PluginHost();
        var option = EditorSteps.Entry(host, "Debug", "ShowDebugOverlay");
        host.Run(0.1f);
        Assert.Empty(GuiHost.Drawn);

        option.BoxedValue = true;
        host.Hold("<Keyboard>/g", 1f);
        Assert.Contains(GuiHost.Drawn, line => line.StartsWith("ТЫ  actor 1"));
        Assert.Contains(GuiHost.Drawn, line => line.StartsWith("— Teammate (rkb.link.1_2)"));

        option.BoxedValue = false;
        host.Run(0.1f);
        Assert.Empty(GuiHost.Drawn);
    }
}
