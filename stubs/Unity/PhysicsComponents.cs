// Stand-in for Unity's physics components and values (UnityEngine.Collider and its shapes, Rigidbody,
// RaycastHit, LayerMask): colliders give their world shape to the stand-in queries in PhysicsQueries.cs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1,
        Collide = 2,
    }

    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        Acceleration = 5,
    }

    public enum RigidbodyInterpolation
    {
        Interpolate = 1,
    }

    /// <summary>A shape in the scene, placed by its Transform (position, rotation and lossy scale).</summary>
    public class Collider : Component
    {
        /// <summary>Colliders are not Behaviours in Unity but can still be switched off.</summary>
        public bool enabled { get; set; } = true;

        public bool isTrigger { get; set; }

        /// <summary>The Rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The world axis-aligned box around the shape; empty while disabled or inactive.</summary>
        public Bounds bounds =>
            IsLive && TryGetShape(transform.position, transform.rotation, out PhysicsShape shape)
                ? shape.Bounds
                : default;

        /// <summary>Casts the ray against this collider alone (layers and trigger state are not looked at).</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!IsLive
                || ray.direction == Vector3.zero
                || !TryGetShape(transform.position, transform.rotation, out PhysicsShape shape)
                || !shape.Raycast(ray.origin, ray.direction, maxDistance, Physics.queriesHitBackfaces, out float distance, out Vector3 normal))
            {
                return false;
            }

            hitInfo = new RaycastHit(this, ray.GetPoint(distance), normal, distance);
            return true;
        }

        /// <summary>Enabled, not destroyed and on an object active in the hierarchy.</summary>
        internal bool IsLive => this != null && enabled && gameObject.activeInHierarchy;

        /// <summary>The world shape were the collider's Transform at the given pose (its scale stays).</summary>
        internal virtual bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default;
            return false;
        }

        /// <summary>A local offset placed in the world: scaled by the lossy scale, turned, moved.</summary>
        internal Vector3 Place(Vector3 position, Quaternion rotation, Vector3 local) =>
            position + rotation * Vector3.Scale(transform.lossyScale, local);

        internal Vector3 AbsoluteScale
        {
            get
            {
                Vector3 scale = transform.lossyScale;
                return new Vector3(MathF.Abs(scale.x), MathF.Abs(scale.y), MathF.Abs(scale.z));
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public Vector3 size { get; set; } = Vector3.one;

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 scaled = Vector3.Scale(AbsoluteScale, size);
            Vector3 half = new Vector3(MathF.Abs(scaled.x), MathF.Abs(scaled.y), MathF.Abs(scaled.z)) * 0.5f;
            shape = PhysicsShape.Box(Place(position, rotation, center), rotation, half, hollow: false);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        /// <summary>The radius grows with the largest axis of the scale, as in Unity.</summary>
        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 scale = AbsoluteScale;
            float worldRadius = MathF.Abs(radius) * MathF.Max(scale.x, MathF.Max(scale.y, scale.z));
            Vector3 worldCenter = Place(position, rotation, center);
            shape = PhysicsShape.Capsule(worldCenter, worldCenter, worldRadius);
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;

        public float radius { get; set; } = 0.5f;

        public float height { get; set; } = 2f;

        /// <summary>The axis the capsule runs along: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get; set; } = 1;

        /// <summary>
        /// The height scales with the scale along the axis, the radius with the larger of the two others;
        /// the height never drops below the diameter.
        /// </summary>
        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            Vector3 scale = AbsoluteScale;
            int axis = Math.Clamp(direction, 0, 2);
            float along = axis == 0 ? scale.x : axis == 1 ? scale.y : scale.z;
            float across = axis == 0 ? MathF.Max(scale.y, scale.z)
                : axis == 1 ? MathF.Max(scale.x, scale.z)
                : MathF.Max(scale.x, scale.y);
            float worldRadius = MathF.Abs(radius) * across;
            float halfSegment = MathF.Max(MathF.Abs(height) * along * 0.5f - worldRadius, 0f);
            Vector3 localAxis = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
            Vector3 worldAxis = rotation * localAxis;
            Vector3 worldCenter = Place(position, rotation, center);
            shape = PhysicsShape.Capsule(worldCenter - worldAxis * halfSegment, worldCenter + worldAxis * halfSegment, worldRadius);
            return true;
        }
    }

    /// <summary>
    /// Stands in for a mesh shape by the box of its mesh's local bounds; with no mesh it has no shape.
    /// A non-convex one is hollow: rays from inside find its far side only with queriesHitBackfaces.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        public bool convex { get; set; }

        internal override bool TryGetShape(Vector3 position, Quaternion rotation, out PhysicsShape shape)
        {
            shape = default;
            if (sharedMesh == null)
            {
                return false;
            }

            Bounds local = sharedMesh.bounds;
            Vector3 scaled = Vector3.Scale(AbsoluteScale, local.extents);
            Vector3 half = new Vector3(MathF.Abs(scaled.x), MathF.Abs(scaled.y), MathF.Abs(scaled.z));
            shape = PhysicsShape.Box(Place(position, rotation, local.center), rotation, half, hollow: !convex);
            return true;
        }
    }

    /// <summary>
    /// A body's velocity and mass. AddForce changes linearVelocity at once, over one fixed step for the
    /// continuous modes; Physics.Simulate moves the body.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }

        public float mass { get; set; } = 1f;

        public float angularDamping { get; set; } = 0.05f;

        public bool isKinematic { get; set; }

        public bool useGravity { get; set; } = true;

        public RigidbodyInterpolation interpolation { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        /// <summary>
        /// Force and Impulse divide by the mass, Acceleration and VelocityChange do not; Force and
        /// Acceleration act over one fixed time step. A kinematic body ignores forces.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic)
            {
                return;
            }

            float inverseMass = mass > 0f ? 1f / mass : 0f;
            Vector3 change = mode switch
            {
                ForceMode.Force => force * (inverseMass * Time.fixedDeltaTime),
                ForceMode.Acceleration => force * Time.fixedDeltaTime,
                ForceMode.Impulse => force * inverseMass,
                _ => force,
            };
            linearVelocity += change;
        }
    }

    /// <summary>What a query hit: the point on the surface, its normal and the distance along the cast.</summary>
    public struct RaycastHit
    {
        private Collider _collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            _collider = collider;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
        }

        public Vector3 point { get; set; }

        public Vector3 normal { get; set; }

        public float distance { get; set; }

        public Collider collider => _collider;
    }

    /// <summary>A set of layers as bits; the layer names come from a fixed table.</summary>
    public struct LayerMask
    {
        /// <summary>Unity's built-in layers and the game's own.</summary>
        private static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
        {
            ["Default"] = 0,
            ["TransparentFX"] = 1,
            ["Ignore Raycast"] = 2,
            ["Water"] = 4,
            ["UI"] = 5,
            ["Terrain"] = 6,
            ["Map"] = 7,
            ["Character"] = 8,
            ["Item"] = 9,
            ["Rope"] = 10,
        };

        private int _mask;

        /// <summary>The layer's index, or -1 for a name not in the table.</summary>
        public static int NameToLayer(string layerName) =>
            layerName != null && Layers.TryGetValue(layerName, out int layer) ? layer : -1;

        /// <summary>The bits of the named layers; unknown names add nothing.</summary>
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }

            return mask;
        }

        public static implicit operator int(LayerMask mask) => mask._mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { _mask = intVal };
    }
}
