using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Velvinex.Core.Visual;

/// <summary>
/// Turns a routed rope into the flat array sent across the network, and back.
///
/// The layout is fixed: a count, the contact coordinates, then one material length
/// per chord. An array that does not have exactly that length is rejected.
/// </summary>
public sealed class RopePathCodec
{
    private const int Axes = 3;
    private const int Attachments = 2;
    private const int MaxContacts = 24;

    public float[] Encode(
        IReadOnlyList<Vector3> points,
        IReadOnlyList<float> materials)
    {
        // The two end points are not sent; only the contacts between them travel.
        int contacts = points.Count - Attachments;
        // Example: 2 contacts and 3 materials give 1 + 6 + 3 = 10 floats. TryDecode accepts this
        // only when materials holds contacts + 1 entries.
        float[] data = new float[1 + (contacts * Axes) + materials.Count];
        data[0] = contacts;
        int index = 1;
        for (int i = 1; i <= contacts; i += 1)
        {
            data[index++] = points[i].X;
            data[index++] = points[i].Y;
            data[index++] = points[i].Z;
        }

        foreach (float material in materials)
        {
            data[index++] = material;
        }

        return data;
    }

    public bool TryDecode(float[] data, List<Vector3> contacts, List<float> materials)
    {
        // Cleared first, so a rejected array leaves both lists empty.
        contacts.Clear();
        materials.Clear();
        if (data == null || data.Length < 1)
        {
            return false;
        }

        // The float count is truncated toward zero.
        int count = (int)data[0];
        // MaxContacts bounds the work done for any array before the length is checked.
        if (count < 0 || count > MaxContacts || data.Length != 1 + (count * Axes) + count + 1)
        {
            return false;
        }

        int index = 1;
        for (int i = 0; i < count; i += 1)
        {
            contacts.Add(new Vector3(data[index], data[index + 1], data[index + 2]));
            index += Axes;
        }

        for (int i = 0; i <= count; i += 1)
        {
            materials.Add(data[index++]);
        }

        return true;
    }
}
