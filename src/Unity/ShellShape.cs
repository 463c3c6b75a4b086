namespace Velvinex.Unity;

/// <summary>
/// How a rope rests on a hollow collider: None is solid, Top rests on its upper surface, Slab on
/// the face across its thinnest side, Round on the surface straight out from its centre.
/// </summary>
public enum ShellShape
{
    None,
    Top,
    Slab,
    Round,
}
