using JetBrains.Annotations;
using UnityEngine;

namespace Velvinex.Plugin.Visual;

/// <summary>
/// The camera while tied to the anchor: faces the look direction, and smooths its position while hanging until it has caught up after release.
/// </summary>
[PublicAPI]
public sealed class HangingCamera
{
    private const float SmoothTime = 0.18f;  // seconds of the swing damping
    private const float MaxLag = 0.6f;       // metres; how far behind the true position the camera may trail mid swing
    private const float ReleaseDistance = 0.03f; // metres; close enough to hand back to the game's position

    private Vector3 _position;
    private Vector3 _velocity;
    private bool _smoothing;

    public void Apply(Transform camera, Vector3 lookDirection, bool tied, bool hanging, float deltaTime)
    {
        // A zero look direction leaves the game's rotation as it is.
        if (tied && lookDirection != Vector3.zero)
        {
            camera.rotation = Quaternion.LookRotation(lookDirection);

            // the game's gamefeel rotation in world space; skipped while hanging, where it would sway the camera under the swing
            if (!hanging)
            {
                // Applied after LookRotation, so the gamefeel rotation adds on top of the look
                // direction.
                camera.Rotate(GamefeelHandler.instance.GetRotation(), Space.World);
            }
        }

        Smooth(camera, hanging, deltaTime);
    }

    private void Smooth(Transform camera, bool hanging, float deltaTime)
    {
        var actual = camera.position;

        // Smoothing starts only on a hanging frame, but it keeps running after release until the
        // camera has caught up.
        if (!_smoothing)
        {
            if (!hanging)
            {
                return;
            }

            _smoothing = true;
            _position = actual; // start from the position the game placed on the first hanging frame
            _velocity = Vector3.zero;
        }

        // deltaTime is passed explicitly, so the caller decides the time step.
        _position = Vector3.SmoothDamp(_position, actual, ref _velocity, SmoothTime, Mathf.Infinity, deltaTime);

        // cap the drift so the camera never trails far behind
        var drift = _position - actual;
        // Squared lengths avoid a square root: the limit is 0.36 for 0.6 m. A camera 1 m behind is
        // pulled to 0.6 m along the same direction.
        if (drift.sqrMagnitude > MaxLag * MaxLag)
        {
            _position = actual + drift.normalized * MaxLag;
        }

        // once released and caught up, the game's own position is used again
        if (!hanging && drift.sqrMagnitude < ReleaseDistance * ReleaseDistance)
        {
            // The check uses the drift before the cap, against 0.0009 for 3 cm. On the releasing
            // frame the camera keeps the position the game gave it.
            _smoothing = false;

            return;
        }

        camera.position = _position;
    }
}
