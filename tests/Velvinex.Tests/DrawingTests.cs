/*
 * Checks the rope drawing and belt gear at two levels. Scene tests start a PluginHost, tie the
 * local player to the teammate by holding the g path, and inspect the tube mesh, carabiners and
 * spool that appear. The remaining tests drive RopeWrapPath, RopeSag, RopeSegmentation,
 * RopePathCodec and ObjMeshReader directly with hand-made inputs. TerrainBox puts colliders on the
 * Terrain layer; the wrap tests reach those boxes through PhysicsRopeObstacles, or use OpenSpace,
 * where nothing is ever hit. Colour checks compare hue only, leaving saturation and value free.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Velvinex.Core.Data;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Data;
using Velvinex.Unity;
using Xunit;
using Object = UnityEngine.Object;
using NVector3 = System.Numerics.Vector3;

namespace Velvinex.Tests;

/// <summary>J11 rope drawing and J12 belt carabiners and spools, and the rules they rest on.</summary>
public class DrawingTests
{
    private const string LinkKey = "<Keyboard>/g";
    private const float Thickness = 0.045f;
    /// <summary>
    /// Each ring has six corners plus a seam vertex that repeats the first; RingCenters splits the
    /// mesh into rings by this count.
    /// </summary>
    private const int RingVertices = 7;

    [Theory]
    [InlineData(true, "Scouts/Rope")]
    [InlineData(false, "Universal Render Pipeline/Lit")]
    public void TiedRopeIsATubeInTheLinkColourOverABoxBetweenThePlayersAndHiddenWithAnEndMissing(bool gameMaterial, string shader)
    {
        using var host = new PluginHost("[Visual]\nRopeColor = 1\nUseVanillaRopeMaterial = " + gameMaterial.ToString().ToLowerInvariant() + "\n");
        // Under the line of sight from the eyes (1.65) to the teammate, above the rope's ends.
        Bounds box = TerrainBox(new Vector3(0f, 0.65f, 1f), new Vector3(1f, 1.3f, 0.3f));
        // Sunk by the tube's radius (a ring may rest on the surface) and a little more.
        var core = new Bounds(box.center, box.size - Vector3.one * (4f * Thickness));
        // An accent colour of the game's material, which the fallback material has not.
        host.World.Tier.ropeMaterial.SetColor("_Color2", new Color(0.3f, 0.8f, 0.4f));
        // The box spans y 0 to 1.3 and z 0.85 to 1.15. Its core is 4 × 0.045 = 0.18 smaller in
        // every size, giving 0.82 × 1.12 × 0.12, so a tube that grazes a face by up to two radii
        // still stays outside the core.
        host.Hold(LinkKey, 1f);
        host.Run(1f);

        RopeTubeView tube = Assert.Single(Object.FindObjectsOfType<RopeTubeView>());
        Mesh mesh = tube.GetComponent<MeshFilter>().sharedMesh;
        Vector3[] rings = RingCenters(tube, mesh);
        // The tube must start before z 0.35 and end past 1.65, so it crosses the box's whole depth
        // from 0.85 to 1.15.
        Assert.True(rings.First().z < 0.35f && rings.Last().z > 1.65f);
        // Vertex 0 is a corner of the first ring, so its distance to that ring's centre, measured
        // in the tube's local space, is the radius.
        Assert.Equal(Thickness, (mesh.vertices[0] - tube.transform.InverseTransformPoint(rings[0])).magnitude, 3);
        // Some ring within the box's depth must sit no lower than 1.3 − 0.045 = 1.255, which means
        // the rope passes over the top of the box.
        Assert.Contains(rings, r => r.z > box.min.z && r.z < box.max.z && r.y > box.max.y - Thickness);
        // Points taken every 2 cm along the centre line must all miss the core, so no straight
        // piece between two rings cuts through the box.
        Assert.DoesNotContain(Along(rings), core.Contains);
        Material material = tube.GetComponent<MeshRenderer>().sharedMaterial;
        Assert.Equal(shader, material.shader.name);
        // RopeColor 1 is expected to give the hue of LinkPalette[0]; saturation and value are
        // discarded, so only the hue has to match.
        Color.RGBToHSV(material.GetColor("_BaseColor"), out float hue, out _, out _);
        Color.RGBToHSV(PelrirexColors.LinkPalette[0], out float linkHue, out _, out _);
        Assert.Equal(linkHue, hue, 3);
        if (gameMaterial)
        {
            // The accent was set to green before tying, so an accent with the link hue shows it
            // was recoloured as well.
            Color.RGBToHSV(material.GetColor("_Color2"), out float accentHue, out _, out _);
            Assert.Equal(linkHue, accentHue, 3);
        }

        // Destroying the teammate leaves one end without a wearer; the tube object remains, but
        // its renderer is switched off.
        Object.Destroy(host.World.Teammate.gameObject);
        host.Run(0.1f);
        Assert.False(tube.GetComponent<MeshRenderer>().enabled);
    }

    [Fact]
    public void EachRopeEndGetsACarabinerOnItsWearersBeltInTheLinkColour()
    {
        using var host = new PluginHost("[Visual]\nShowOwnCarabiners = true\n");
        host.Hold(LinkKey, 1f);
        host.Run(0.2f);

        MeshRenderer[] carabiners = Carabiners();
        Assert.Equal(2, carabiners.Length);
        foreach (Character wearer in new[] { host.World.Local, host.World.Teammate })
        {
            Vector3 hip = wearer.GetBodypart(BodypartType.Hip).transform.position;
            MeshRenderer worn = Assert.Single(carabiners, c => (c.transform.position - hip).magnitude < 0.5f);
            Assert.Equal(CarabinerModel.SubmeshCount, worn.sharedMaterials.Length);
            Color.RGBToHSV(worn.sharedMaterials[CarabinerModel.BodySubmesh].GetColor("_BaseColor"), out float hue, out _, out _);
            Color.RGBToHSV(PelrirexColors.LinkPalette[0], out float linkHue, out _, out _);
            Assert.Equal(linkHue, hue, 3);
        }

        // With ShowOwnCarabiners off, only the local player's carabiner is hidden, so the one left
        // must be at the teammate's hip; turning BeltCarabiners off then hides both.
        host.Plugin.Config[new ConfigDefinition("Visual", "ShowOwnCarabiners")].BoxedValue = false;
        host.Run(0.1f);
        Vector3 teammateHip = host.World.Teammate.GetBodypart(BodypartType.Hip).transform.position;
        Assert.True((Assert.Single(Carabiners()).transform.position - teammateHip).magnitude < 0.5f);
        host.Plugin.Config[new ConfigDefinition("Visual", "BeltCarabiners")].BoxedValue = false;
        host.Run(0.1f);
        Assert.Empty(Carabiners());
    }

    [Fact]
    public void HeldRopeShowsASpoolBetweenTheHandsThatTurnsAsTheRopeIsReeled()
    {
        using var host = new PluginHost();
        // The rope is tied first; looking down and pressing interact then puts it in hand, after
        // which the spool must sit within 0.5 m of the midpoint between the hands.
        host.Hold(LinkKey, 1f);
        host.World.Local.data.lookDirection = new Vector3(0f, -1f, 1f).normalized;
        host.Run(0.1f);
        host.Press(GameWorld.InteractKeyPath);
        host.Run(0.2f);

        Transform spool = Assert.Single(Object.FindObjectsOfType<Transform>(), t => t.name == "Velvinex Spool");
        Vector3 hands = (host.World.Local.GetBodypart(BodypartType.Hand_R).transform.position
            + host.World.Local.GetBodypart(BodypartType.Hand_L).transform.position) * 0.5f;
        Assert.True((spool.position - hands).magnitude < 0.5f);
        Transform wheel = spool.GetComponentsInChildren<Transform>().First(t => t.name == "Spool");
        Quaternion before = wheel.localRotation;
        // The pull key is the link key: held with the rope in hand, it reels in.
        host.Hold(LinkKey, 0.5f);
        Assert.True(Quaternion.Angle(before, wheel.localRotation) > 1f);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WrapPathWrapsTheEdgesItIsSweptOntoAndUnwrapsWhenClearAgain(bool startMoves)
    {
        // Reset also runs in finally, so it still happens when an assertion throws.
        PlayerLoop.Reset();
        try
        {
            // Box one spans x −0.5 to 0.5 and y 0 to 1; box two spans x 1.2 to 1.8 and y 0 to 0.4.
            // Their top corners give the three expected edges.
            TerrainBox(new Vector3(0f, 0.5f, 0f), Vector3.one);
            TerrainBox(new Vector3(1.5f, 0.2f, 0f), new Vector3(0.6f, 0.4f, 1f));
            var obstacles = new PhysicsRopeObstacles(LayerMask.GetMask("Terrain"), null, new NoColliderFilter());
            var path = new RopeWrapPath();
            // The fixed end sits at (−2, −2, 0), below and to the left of both boxes. The moving
            // end runs down x = 2 from y 8 to −1 in steps of 0.1, about 91 updates, and later back
            // up.
            var still = new NVector3(-2f, -2f, 0f);
            var length = new RopeLengthState(12f, 0f, 0f);
            // From below the boxes the rope is swept down onto the first box's top left edge, then
            // from there onto its top right edge and the second, lower box's top right edge.
            for (float y = 8f; y >= -1f; y -= 0.1f) Sweep(path, startMoves, still, new NVector3(2f, y, 0f), length, obstacles);

            NVector3[] edges = { new(-0.5f, 1f, 0f), new(0.5f, 1f, 0f), new(1.8f, 0.4f, 0f) };
            // Points holds the start, then ContactCount contacts, then the end, so skipping one
            // and taking ContactCount leaves only the wrap contacts.
            NVector3[] contacts = path.Points.Skip(1).Take(path.ContactCount).ToArray();
            // Checking both ways, each edge near some contact and each contact near some edge
            // within 0.25 m, means no contact lies anywhere else.
            Assert.All(edges, edge => Assert.Contains(contacts, contact => NVector3.Distance(contact, edge) < 0.25f));
            Assert.All(contacts, contact => Assert.Contains(edges, edge => NVector3.Distance(contact, edge) < 0.25f));
            Assert.Equal(12f, path.Materials.Sum(), 3);

            for (float y = -1f; y <= 8f; y += 0.1f) Sweep(path, startMoves, still, new NVector3(2f, y, 0f), length, obstacles);
            Assert.Equal(0, path.ContactCount);
            Assert.Equal(12f, Assert.Single(path.Materials), 3);
        }
        finally
        {
            PlayerLoop.Reset();
        }
    }

    [Fact]
    public void WrapPathFollowsARemotePathUntilItLeads()
    {
        var path = new RopeWrapPath();
        var open = new OpenSpace();
        var length = new RopeLengthState(5f, 0f, 0f);
        var contact = new NVector3(0f, 3f, 1f);
        path.Update(NVector3.Zero, new NVector3(0f, 0f, 2f), length, 0.05f, 0.02f, open);
        path.Follow(new[] { contact }, new[] { 2f, 2f });
        path.Update(NVector3.Zero, new NVector3(0f, 0f, 2f), length, 0.05f, 0.02f, open);

        // Of the total 5, the first segment keeps the remote 2 and the end segment gets 5 − 2 = 3,
        // replacing the remote's second 2.
        Assert.Equal(new[] { NVector3.Zero, contact, new NVector3(0f, 0f, 2f) }, path.Points);
        // The end segment takes what the remote lengths miss of the total.
        Assert.Equal(new[] { 2f, 3f }, path.Materials);

        // After Lead the path works out its own route again, and in open space nothing holds the
        // contact, so the next Update leaves none.
        path.Lead();
        path.Update(NVector3.Zero, new NVector3(0f, 0f, 2f), length, 0.05f, 0.02f, open);
        Assert.Equal(0, path.ContactCount);
    }

    [Theory]
    [InlineData(2f, 3f)]
    [InlineData(4f, 10f)]
    public void SagHangsASlackSpanAParabolaAsLongAsItsRope(float chord, float material)
    {
        // SagDepth's result is fed back into ParabolaLength, which must give the rope length again
        // to two decimals; for example, a chord of 2 with 3 m of rope.
        float depth = RopeSag.SagDepth(chord, material);
        Assert.Equal(material, RopeSag.ParabolaLength(chord, depth), 2);

        var path = new RopeWrapPath();
        path.Update(NVector3.Zero, new NVector3(chord, 0f, 0f), new RopeLengthState(material, 0f, 0f), 0.05f, 0.02f, new OpenSpace());
        var points = new List<NVector3>();
        var freedoms = new List<float>();
        var spacings = new List<float>();
        // Eight segments give nine points. The middle one, index 4, hangs lowest at −depth along
        // −Y, the ends have freedom 0, and the spacings add up to the rope length.
        new RopeSag().Build(path, -NVector3.UnitY, 8, 0.05f, null, points, freedoms, spacings);

        Assert.Equal(9, points.Count);
        Assert.Equal(-depth, points[4].Y, 3);
        Assert.Equal(0f, freedoms[0]);
        Assert.Equal(0f, freedoms[8]);
        Assert.Equal(material, spacings.Sum(), 3);
    }

    [Fact]
    public void SagLeavesATautSpanOnItsChord()
    {
        Assert.Equal(0f, RopeSag.SagDepth(3f, 3f));
        var path = new RopeWrapPath();
        path.Update(NVector3.Zero, new NVector3(3f, 0f, 0f), new RopeLengthState(3f, 0f, 0f), 0.05f, 0.02f, new OpenSpace());
        var points = new List<NVector3>();
        new RopeSag().Build(path, -NVector3.UnitY, 6, 0.05f, null, points, new List<float>(), new List<float>());
        Assert.All(points, p => Assert.Equal(0f, p.Y, 5));
    }

    [Theory]
    [InlineData(SegmentMode.Auto, 10f, 1, 34)]
    [InlineData(SegmentMode.Auto, 30f, 1, 40)]
    [InlineData(SegmentMode.Auto, 10f, 10, 24)]
    [InlineData(SegmentMode.Auto, 10f, 100, 4)]
    [InlineData(SegmentMode.Auto, 0.5f, 1, 4)]
    [InlineData(SegmentMode.Fixed, 30f, 100, 24)]
    [InlineData(SegmentMode.Fixed, 2.9f, 1, 10)]
    public void SegmentationGivesOneBonePerSegmentLengthWithinTheModesCap(SegmentMode mode, float length, int ropes, int bones)
    {
        // With 0.3 m segments, Auto gives 10 / 0.3 ≈ 33.3 → 34, caps 30 m at 40 a rope, caps 10
        // ropes at 240 / 10 = 24, and never gives fewer than 4 (with 100 ropes, or with 0.5 m).
        // Fixed caps at 24 whatever the rope count, yet 2.9 m still gets just 10.
        var segmentation = new RopeSegmentation(new Segments(mode));
        Assert.Equal(bones, segmentation.Count(length, ropes));
    }

    [Fact]
    public void PathCodecRoundTripsContactsAndMaterials()
    {
        var codec = new RopePathCodec();
        var points = new[] { NVector3.Zero, new NVector3(1f, 2f, 3f), new NVector3(4f, 5f, 6f), NVector3.One };
        float[] data = codec.Encode(points, new[] { 1f, 2f, 3f });
        var contacts = new List<NVector3>();
        var materials = new List<float>();

        Assert.True(codec.TryDecode(data, contacts, materials));
        Assert.Equal(points.Skip(1).Take(2), contacts);
        Assert.Equal(new[] { 1f, 2f, 3f }, materials);
    }

    [Theory]
    [InlineData(new[] { 1f, 1f, 2f, 3f, 4f })]
    [InlineData(new[] { 0f, 1f, 2f })]
    [InlineData(new float[0])]
    [InlineData(null)]
    public void PathCodecRejectsAnArrayOfTheWrongShape(float[]? data)
    {
        var contacts = new List<NVector3> { NVector3.One };
        var materials = new List<float> { 1f };
        Assert.False(new RopePathCodec().TryDecode(data, contacts, materials));
        Assert.Empty(contacts);
        Assert.Empty(materials);
    }

    [Fact]
    public void ObjReaderMirrorsXReversesWindingAndSortsFacesByMaterial()
    {
        const string obj = "v 1 0 0\nv 0 1 0\nv 0 0 1\nvn 1 0 0\nf 1//1 2//1 3//1\n"
            + "usemtl Gate\nf 1//1 2//1 3//1\nusemtl Other\nf 3 2 1\n";
        // The Gate face reuses vertices 0 to 2, since its corners repeat the first face's position
        // and normal pairs; the last face, which has no normals, gets new vertices 3 to 5.
        Mesh mesh = new ObjMeshReader().Read(obj, "test", new[] { new[] { "Body" }, new[] { "Gate" }, new[] { "Spare" } });

        Assert.Equal(3, mesh.subMeshCount);
        Assert.Empty(mesh.GetTriangles(0));
        // The file's face 1 2 3 comes out as 0, 2, 1: the winding is reversed, since mirroring X
        // alone would turn the face to the back.
        Assert.Equal(new[] { 0, 2, 1 }, mesh.GetTriangles(1));
        // Faces before any material and of an unlisted one go to the last submesh.
        Assert.Equal(new[] { 0, 2, 1, 3, 5, 4 }, mesh.GetTriangles(2));
        // Mirroring negates X of positions and normals, so (1, 0, 0) becomes (−1, 0, 0); vertex 3,
        // which has no normal in the file, is expected to get Vector3.up.
        Assert.Equal(new Vector3(-1f, 0f, 0f), mesh.vertices[0]);
        Assert.Equal(new Vector3(-1f, 0f, 0f), mesh.normals[0]);
        Assert.Equal(Vector3.up, mesh.normals[3]);
    }

    [Fact]
    public void ObjReaderRefusesFacesThatAreNotTriangles()
    {
        Assert.Throws<InvalidDataException>(() =>
            new ObjMeshReader().Read("v 0 0 0\nv 1 0 0\nv 1 1 0\nv 0 1 0\nf 1 2 3 4\n", "quad", new[] { new[] { "Body" } }));
    }

    private static void Sweep(RopeWrapPath path, bool startMoves, NVector3 still, NVector3 moving, RopeLengthState length, IRopeObstacles obstacles) =>
        path.Update(startMoves ? moving : still, startMoves ? still : moving, length, 0.05f, 0.02f, obstacles);

    private static MeshRenderer[] Carabiners() =>
        Object.FindObjectsOfType<MeshRenderer>().Where(r => r.name == "Velvinex Belt Carabiner" && r.gameObject.activeInHierarchy).ToArray();

    /// <summary>
    /// No rotation or scale is applied to the box, so the returned Bounds matches the collider's
    /// world box.
    /// </summary>
    private static Bounds TerrainBox(Vector3 center, Vector3 size)
    {
        var box = new GameObject("Terrain Box") { layer = LayerMask.NameToLayer("Terrain") };
        box.transform.position = center;
        box.AddComponent<BoxCollider>().size = size;
        return new Bounds(center, size);
    }

    /// <summary>The world centre of each ring of the tube: the mean of its corners (the seam vertex repeats the first).</summary>
    private static Vector3[] RingCenters(RopeTubeView tube, Mesh mesh)
    {
        Vector3[] vertices = mesh.vertices;
        // Integer division by 7 drops any vertices past the last full ring; each sum is divided by
        // 6, and TransformPoint turns that local mean into a world point.
        return Enumerable.Range(0, vertices.Length / RingVertices)
            .Select(ring => tube.transform.TransformPoint(
                vertices.Skip(ring * RingVertices).Take(RingVertices - 1).Aggregate(Vector3.zero, (sum, v) => sum + v) / (RingVertices - 1)))
            .ToArray();
    }

    /// <summary>Points every 2 cm along the line through the ring centres.</summary>
    private static IEnumerable<Vector3> Along(Vector3[] rings)
    {
        for (int i = 0; i + 1 < rings.Length; i++)
        {
            // There is at least one step per pair: centres 0.05 m apart give 2 steps and points at
            // 0, 0.025 and 0.05 m. Every inner centre is yielded twice, once as an end and once as
            // a start.
            int steps = Math.Max(1, (int)((rings[i + 1] - rings[i]).magnitude / 0.02f));
            for (int step = 0; step <= steps; step++) yield return Vector3.Lerp(rings[i], rings[i + 1], step / (float)steps);
        }
    }

    /// <summary>Nothing in the way anywhere.</summary>
    private sealed class OpenSpace : IRopeObstacles
    {
        /// <summary>
        /// Every move is allowed in full and no hit is ever reported, so a path built in this space
        /// never gains a contact.
        /// </summary>
        public NVector3 Resolve(NVector3 from, NVector3 to, float radius) => to;

        public bool TryHit(NVector3 from, NVector3 to, float radius, out NVector3 point, out NVector3 normal)
        {
            point = NVector3.Zero;
            normal = NVector3.Zero;
            return false;
        }
    }

    /// <summary>The default segment settings (budget 240, at most 40 a rope, fixed 24, 0.3 m apart) in the given mode.</summary>
    private sealed class Segments(SegmentMode mode) : ISegmentSettings
    {
        public SegmentMode SegmentMode => mode;
        public int FixedSegments => 24;
        public int SegmentBudget => 240;
        public int AutoMaxSegments => 40;
        public float SegmentLength => 0.3f;
    }
}
