namespace Velvinex.Unity;

/// <summary>
/// Filter that never ignores anything.
/// </summary>
public sealed class NoColliderFilter : IColliderFilter
{
    public bool Ignores(UnityEngine.Collider collider) => false;

    /// <summary>
    /// No collider is treated as a shell, so every overlap is separated by penetration depth.
    /// </summary>
    public ShellShape ShellOf(UnityEngine.Collider collider) => ShellShape.None;
}
