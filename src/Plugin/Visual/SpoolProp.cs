using UnityEngine;

namespace Velvinex.Plugin.Visual
{
    /// <summary>
    /// One of the game's own spool models, kept as an object rather than a
    /// recipe for building a look-alike from pieces.
    ///
    /// Only its placement, its wheel's turn and its material are altered;
    /// its meshes stay the game's.
    /// </summary>
    public sealed class SpoolProp : MonoBehaviour
    {
        [SerializeField] private Transform _wheel;
        [SerializeField] private Transform _ropeStart;
        [SerializeField] private Transform _ropeBase;
        /// <summary>
        /// The grip point in the prop's local space.
        /// </summary>
        [SerializeField] private Vector3 _gripCenter;
        [SerializeField] private Quaternion _wheelRest;
        [SerializeField] private MeshRenderer[] _renderers;
        [SerializeField] private Material _source;
        private Color? _paintedColor;

        /// <summary>Where the rope leaves the wheel.</summary>
        public Vector3 RopeStart => _ropeStart.position;

        /// <summary>Where the rope leaves the base.</summary>
        public Vector3 RopeBase => _ropeBase.position;

        /// <summary>The game's own material, for the rope to be drawn with.</summary>
        public Material Source => _source;

        public void Initialize(Transform wheel, Transform ropeStart, Transform ropeBase, Vector3 gripCenter, MeshRenderer[] renderers)
        {
            _wheel = wheel;
            _ropeStart = ropeStart;
            _ropeBase = ropeBase;
            _gripCenter = gripCenter;
            // The rest rotation is captured once, so Place's wheel angle is measured from rest and
            // never accumulates.
            _wheelRest = wheel.localRotation;
            _renderers = renderers;
            // The first renderer's material becomes the source, so the array must hold at least
            // one renderer.
            _source = renderers[0].sharedMaterial;
        }

        /// <summary>
        /// Turns the prop to the given rotation and moves it so its grip lands
        /// on the given point, then turns the wheel from its rest by the angle.
        /// </summary>
        public void Place(Vector3 grip, Quaternion rotation, float wheelAngle)
        {
            // Rotation is set first, because the grip offset below is measured with the new
            // rotation.
            transform.rotation = rotation;
            // This shifts the prop by the gap between the target and its current grip. For
            // example, a grip at (1, 0, 0) with a target of (3, 0, 0) moves the prop 2 along x.
            transform.position += grip - transform.TransformPoint(_gripCenter);
            // A turn about the wheel's local z from rest: 90 gives a quarter turn whatever the
            // previous angle was.
            _wheel.localRotation = _wheelRest * Quaternion.Euler(0f, 0f, wheelAngle);
        }

        public bool IsPainted(Color color)
        {
            // The unpainted state is null, which never equals a colour.
            return _paintedColor == color;
        }

        public void Paint(Color color, Material material)
        {
            _paintedColor = color;
            ApplyMaterial(material);
        }

        public void Unpaint()
        {
            if (_paintedColor == null)
            {
                return;
            }

            _paintedColor = null;
            // Restores the game's material to every renderer, and only when a paint was applied.
            ApplyMaterial(_source);
        }

        private void ApplyMaterial(Material material)
        {
            foreach (MeshRenderer renderer in _renderers)
            {
                renderer.sharedMaterial = material;
            }
        }
    }
}
