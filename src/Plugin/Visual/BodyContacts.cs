using UnityEngine;

namespace Velvinex.Plugin.Visual
{
    /// <summary>
    /// Pushes a carabiner point out of the wearer's body colliders. One trigger sphere, parked far below the level,
    /// serves as the probe; Physics.ComputePenetration gives the exit direction and depth against each enabled
    /// collider of the ragdoll.
    /// </summary>
    public sealed class BodyContacts
    {
        private const string ProbeName = "Velvinex Belt Probe";
        private const string ProbeLayer = "Ignore Raycast";
        /// <summary>
        /// The trigger is parked far away and never used at its own position, because
        /// ComputePenetration takes the pose to test as arguments.
        /// </summary>
        private static readonly Vector3 ProbeParkingPosition = new Vector3(0f, -10000f, 0f);
        private readonly SphereCollider _probe;

        public BodyContacts(Transform parent)
        {
            // Ignore Raycast keeps the probe out of the game's raycasts.
            GameObject probe = new GameObject(ProbeName) { layer = LayerMask.NameToLayer(ProbeLayer) };
            probe.transform.SetParent(parent, false);
            probe.transform.position = ProbeParkingPosition;
            _probe = probe.AddComponent<SphereCollider>();
            _probe.isTrigger = true;
        }

        /// <summary>Moves <paramref name="point"/> clear of every enabled collider of the wearer's body.</summary>
        public Vector3 PushOut(Character character, Vector3 point, float radius)
        {
            // The one probe is shared, so its radius is set for every call.
            _probe.radius = radius;
            foreach (Collider body in character.refs.ragdoll.colliderList)
            {
                if (body == null || !body.enabled)
                {
                    continue;
                }
                Transform bodyTransform = body.transform;
                if (Physics.ComputePenetration(_probe, point, Quaternion.identity, body,
                    bodyTransform.position, bodyTransform.rotation, out Vector3 exit, out float depth))
                {
                    // Pushes add up in list order: each later collider is tested at the already
                    // moved point.
                    point += exit * depth;
                }
            }
            return point;
        }
    }
}
