using Velvinex.Plugin.Data;
using UnityEngine;

namespace Velvinex.Plugin.Links
{
    // One offline test target: a capsule on a rigidbody.
    public sealed class TestDummy
    {
        private const string ObjectName = "Velvinex Test Dummy";
        private const string BodyShader = "Universal Render Pipeline/Lit";
        private static readonly Color BodyColor = new Color(0.9f, 0.55f, 0.15f);
        private const float HalfHeight = 0.8f;
        private const float Radius = 0.3f;
        private const float Mass = 60f;
        private const float AngularDamping = 2f;
        private const float RopePointHeight = 0.45f;
        private const float GroundProbe = 0.15f;
        private Rigidbody _body;
        private Collider _collider;

        public TestDummy(int actor)
        {
            Actor = actor;
        }

        public int Actor { get; }
        public bool IsPlaced => _body != null;
        /// <summary>
        /// Center, RopePoint and Velocity need a placed body. Before Place or after Remove, _body
        /// is null.
        /// </summary>
        public Vector3 Center => _body.position;
        /// <summary>
        /// 0.45 along the body's own up, so the point tilts with the capsule.
        /// </summary>
        public Vector3 RopePoint => _body.position + _body.transform.up * RopePointHeight;
        public Vector3 Velocity => _body.linearVelocity;
        public bool IsGrounded { get; private set; }

        // Probes the terrain just below the capsule's bottom.
        public void Refresh()
        {
            // The ray runs 0.95 from the centre, which is 0.15 past the capsule's bottom at 0.8.
            // An unplaced dummy is never grounded.
            IsGrounded = IsPlaced && Physics.Raycast(_body.position, Vector3.down,
                HalfHeight + GroundProbe, (int)HelperFunctions.GetMask(HelperFunctions.LayerType.Terrain));
        }

        public void Place(Vector3 groundPoint)
        {
            var body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
            body.name = ObjectName;
            // The centre is raised by the half-height so the capsule's bottom rests on the ground
            // point.
            body.transform.position = groundPoint + Vector3.up * HalfHeight;
            // The Unity capsule primitive is 2 tall and 1 wide. Scale 0.8 makes it 1.6 tall, and
            // 0.3 / 0.5 = 0.6 wide, which gives radius 0.3.
            body.transform.localScale = new Vector3(Radius / 0.5f, HalfHeight, Radius / 0.5f);
            _collider = body.GetComponent<Collider>();
            body.GetComponent<MeshRenderer>().sharedMaterial =
                new Material(Shader.Find(BodyShader)) { color = BodyColor };
            _body = body.AddComponent<Rigidbody>();
            _body.mass = Mass;
            _body.angularDamping = AngularDamping;
            _body.interpolation = RigidbodyInterpolation.Interpolate;
        }

        public bool IsHitBy(Ray ray, float maxDistance)
        {
            return _collider.Raycast(ray, out _, maxDistance);
        }

        // The rope's spring, in acceleration so the dummy's mass does not matter.
        public void Push(Vector3 acceleration)
        {
            // ForceMode.Acceleration ignores mass, so the 60 kg mass does not scale the pull.
            _body.AddForce(acceleration, ForceMode.Acceleration);
        }

        public void Remove()
        {
            // Unity destroys the object at the end of the frame. Clearing _body makes IsPlaced
            // false at once. The material made in Place goes with it.
            Object.Destroy(_body.GetComponent<MeshRenderer>().sharedMaterial);
            Object.Destroy(_body.gameObject);
            _body = null;
        }
    }
}
