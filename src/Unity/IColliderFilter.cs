namespace Velvinex.Unity;

/// <summary>
/// Tells the rope which colliders to pass through and which to treat as shells.
/// </summary>
public interface IColliderFilter
{
    bool Ignores(UnityEngine.Collider collider);

    ShellShape ShellOf(UnityEngine.Collider collider);
}
