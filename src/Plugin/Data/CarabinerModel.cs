using UnityEngine;

namespace Velvinex.Plugin.Data;

public sealed class CarabinerModel
{
    /// <summary>The body's parts, in the file's order: body, gate, sleeve, bolt.</summary>
    public const int BodySubmesh = 0;
    public const int GateSubmesh = 1;
    public const int SleeveSubmesh = 2;
    public const int BoltSubmesh = 3;
    public const int SubmeshCount = 4;

    private const float TubeRadius = 0.0092f;

    /// <param name="mesh">
    /// The body's four parts, with one material each. Its origin is moved to the rope's exit.
    /// </param>
    public CarabinerModel(Mesh mesh)
    {
        var bounds = mesh.bounds;
        // The exit is one tube radius below the top, at the centre of the top bar's tube.
        var exit = new Vector3(bounds.center.x, bounds.max.y - TubeRadius, bounds.center.z);
        var vertices = mesh.vertices;
        for (var i = 0; i < vertices.Length; i++)
        {
            vertices[i] -= exit;
        }
        // This changes the mesh that was passed in, not a copy.
        mesh.vertices = vertices;
        mesh.RecalculateBounds();
        Mesh = mesh;

        // From the exit down to one tube radius above the bottom. With a minimum Y of 0 and a
        // maximum Y of 0.1, the exit is at 0.0908 and the hang length is 0.0816.
        HangLength = exit.y - bounds.min.y - TubeRadius;
    }

    public Mesh Mesh { get; }

    public float HangLength { get; }
}
