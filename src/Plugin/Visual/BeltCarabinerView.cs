/*
 * Owns one prop object. The constructor builds it under the parent with a uniform local scale, the
 * shared mesh and a renderer. Paint, Place, Show and Hide then change that same object, and
 * Destroy removes it.
 */
using UnityEngine;

namespace Velvinex.Plugin.Visual
{
    /// <summary>One carabiner prop under the given parent, scaled up to read at inventory size on a character.</summary>
    public sealed class BeltCarabinerView
    {
        private const string ObjectName = "Velvinex Belt Carabiner";
        private readonly GameObject _root;
        private readonly MeshRenderer _renderer;

        public BeltCarabinerView(Transform parent, Mesh mesh, float scale)
        {
            _root = new GameObject(ObjectName);
            _root.transform.SetParent(parent, false);
            _root.transform.localScale = Vector3.one * scale;
            _root.AddComponent<MeshFilter>().sharedMesh = mesh;
            _renderer = _root.AddComponent<MeshRenderer>();
        }

        public void Paint(Material[] materials)
        {
            _renderer.sharedMaterials = materials;
        }

        public void Place(Vector3 pivot, Quaternion rotation)
        {
            // Position and rotation are set in world space, while the scale from the constructor
            // stays relative to the parent.
            _root.transform.SetPositionAndRotation(pivot, rotation);
        }

        public void Show()
        {
            _root.SetActive(true);
        }

        public void Hide()
        {
            _root.SetActive(false);
        }

        public void Destroy()
        {
            Object.Destroy(_root);
        }
    }
}
