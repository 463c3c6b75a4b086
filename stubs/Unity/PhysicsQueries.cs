// Stand-in for Unity's physics queries (UnityEngine.Physics): raycasts, sphere casts, overlaps and
// penetration computed against the live colliders of the scene, honouring layer masks and triggers.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = ~0;

        private static readonly Vector3 DefaultGravity = new Vector3(0f, -9.81f, 0f);

        static Physics()
        {
            PlayerLoop.OnReset += Reset;
        }

        public static Vector3 gravity { get; set; } = DefaultGravity;

        /// <summary>Whether queries with QueryTriggerInteraction.UseGlobal hit triggers.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        /// <summary>Whether rays starting inside a (hollow) mesh collider hit its far side.</summary>
        public static bool queriesHitBackfaces { get; set; }

        public static bool Raycast(
            Vector3 origin,
            Vector3 direction,
            float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>The nearest collider the ray enters within maxDistance.</summary>
        public static bool Raycast(
            Vector3 origin,
            Vector3 direction,
            out RaycastHit hitInfo,
            float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            Vector3 unit = direction.normalized;
            if (unit == Vector3.zero)
            {
                return false;
            }

            bool found = false;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (collider.TryGetShape(collider.transform.position, collider.transform.rotation, out PhysicsShape shape)
                    && shape.Raycast(origin, unit, maxDistance, queriesHitBackfaces, out float distance, out Vector3 normal)
                    && (!found || distance < hitInfo.distance))
                {
                    hitInfo = new RaycastHit(collider, origin + unit * distance, normal, distance);
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// Every collider a sphere meets moving along the direction, in scene order, up to the size of
        /// results. One the sphere already touches at the start reports distance 0, point zero and the
        /// normal against the direction, as Unity does.
        /// </summary>
        public static int SphereCastNonAlloc(
            Vector3 origin,
            float radius,
            Vector3 direction,
            RaycastHit[] results,
            float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 unit = direction.normalized;
            if (unit == Vector3.zero || results == null)
            {
                return 0;
            }

            int count = 0;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length)
                {
                    break;
                }

                if (!collider.TryGetShape(collider.transform.position, collider.transform.rotation, out PhysicsShape shape))
                {
                    continue;
                }

                if (shape.Distance(origin) <= radius)
                {
                    results[count++] = new RaycastHit(collider, Vector3.zero, -unit, 0f);
                }
                else if (shape.SphereCast(origin, unit, radius, maxDistance, out float distance, out Vector3 normal, out Vector3 point))
                {
                    results[count++] = new RaycastHit(collider, point, normal, distance);
                }
            }

            return count;
        }

        /// <summary>Every collider touching the sphere, in scene order, up to the size of results.</summary>
        public static int OverlapSphereNonAlloc(
            Vector3 position,
            float radius,
            Collider[] results,
            int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (results == null)
            {
                return 0;
            }

            int count = 0;
            foreach (Collider collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length)
                {
                    break;
                }

                if (collider.TryGetShape(collider.transform.position, collider.transform.rotation, out PhysicsShape shape)
                    && shape.Distance(position) <= radius)
                {
                    results[count++] = collider;
                }
            }

            return count;
        }

        /// <summary>
        /// The shortest move of colliderA, at its given pose, out of colliderB at its pose: a unit direction
        /// and a distance. The colliders' scales come from their Transforms. False when they do not overlap.
        /// </summary>
        public static bool ComputePenetration(
            Collider colliderA,
            Vector3 positionA,
            Quaternion rotationA,
            Collider colliderB,
            Vector3 positionB,
            Quaternion rotationB,
            out Vector3 direction,
            out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            return colliderA != null
                && colliderB != null
                && colliderA.TryGetShape(positionA, rotationA, out PhysicsShape shapeA)
                && colliderB.TryGetShape(positionB, rotationB, out PhysicsShape shapeB)
                && shapeA.Penetration(shapeB, out direction, out distance);
        }

        /// <summary>
        /// Host side: one physics step. Each non-kinematic Rigidbody falls with gravity (when it uses it),
        /// moves by its velocity, is pushed out of the solid colliders it ends up in and loses the velocity
        /// into them. Rotation is not simulated.
        /// </summary>
        public static void Simulate(float step)
        {
            if (step <= 0f)
            {
                return;
            }

            foreach (Rigidbody body in Object.FindObjectsOfType<Rigidbody>())
            {
                if (body == null || body.isKinematic)
                {
                    continue;
                }

                Vector3 velocity = body.linearVelocity;
                if (body.useGravity)
                {
                    velocity += gravity * step;
                }

                Transform moved = body.transform;
                moved.position += velocity * step;
                foreach (Collider own in body.GetComponentsInChildren<Collider>())
                {
                    if (!own.IsLive || own.isTrigger || own.attachedRigidbody != body)
                    {
                        continue;
                    }

                    foreach (Collider other in Candidates(AllLayers, QueryTriggerInteraction.Ignore))
                    {
                        if (other.attachedRigidbody == body
                            || !ComputePenetration(
                                own,
                                own.transform.position,
                                own.transform.rotation,
                                other,
                                other.transform.position,
                                other.transform.rotation,
                                out Vector3 direction,
                                out float depth))
                        {
                            continue;
                        }

                        moved.position += direction * depth;
                        float into = Vector3.Dot(velocity, direction);
                        if (into < 0f)
                        {
                            velocity -= direction * into;
                        }
                    }
                }

                body.linearVelocity = velocity;
            }
        }

        /// <summary>Back to Unity's defaults; called by PlayerLoop.Reset.</summary>
        internal static void Reset()
        {
            gravity = DefaultGravity;
            queriesHitTriggers = true;
            queriesHitBackfaces = false;
        }

        /// <summary>The live colliders on the mask's layers; triggers only when the query takes them.</summary>
        private static List<Collider> Candidates(int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            bool triggers = queryTriggerInteraction == QueryTriggerInteraction.Collide
                || (queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            var found = new List<Collider>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                if (collider.IsLive
                    && (layerMask & (1 << collider.gameObject.layer)) != 0
                    && (triggers || !collider.isTrigger))
                {
                    found.Add(collider);
                }
            }

            return found;
        }
    }
}
