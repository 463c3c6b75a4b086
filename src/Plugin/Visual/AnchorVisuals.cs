/*
 * Keeps one solid anchor per owner id and at most one ghost preview. Each is instanced from the
 * preview prefab of the vanilla spool tier. Show builds an owner's anchor on first use, or again
 * after its object was destroyed, then places it; Hide and Clear destroy the objects.
 * TryGetRopePoint reports the world anchor point of a live anchor.
 */
using System.Collections.Generic;
using Velvinex.Core.Data;
using Velvinex.Plugin.Data;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Visual
{
    // Spawns pitons from the vanilla anchor prefabs.
    public sealed class AnchorVisuals
    {
        /// <summary>
        /// The owner id follows the trailing space: owner 7 gives "Velvinex Anchor 7".
        /// </summary>
        private const string AnchorName = "Velvinex Anchor ";
        private const string GhostName = "Velvinex Anchor Ghost";

        private readonly VanillaRopeSpool _spool;
        private readonly Dictionary<int, RopeAnchor> _anchors = new Dictionary<int, RopeAnchor>();
        private RopeAnchor _ghost;

        public AnchorVisuals(VanillaRopeSpool spool)
        {
            _spool = spool;
        }

        public void Show(int owner, AnchorPlacement placement)
        {
            // The null test uses Unity's destroyed-object check, so an entry whose object was
            // destroyed elsewhere is rebuilt.
            if (!_anchors.TryGetValue(owner, out RopeAnchor anchor) || anchor == null)
            {
                anchor = CreateSolid(AnchorName + owner);
                _anchors[owner] = anchor;
            }

            Place(anchor.transform, placement);
        }

        public void Hide(int owner)
        {
            if (_anchors.TryGetValue(owner, out RopeAnchor anchor) && anchor != null)
            {
                Object.Destroy(anchor.gameObject);
            }

            // The entry is removed even when its object was already destroyed.
            _anchors.Remove(owner);
        }

        public bool TryGetRopePoint(int owner, out Vector3 point)
        {
            if (_anchors.TryGetValue(owner, out RopeAnchor anchor) && anchor != null)
            {
                point = anchor.anchorPoint.position;
                return true;
            }

            point = Vector3.zero;
            return false;
        }

        public void ShowGhost(AnchorPlacement placement, bool valid)
        {
            if (_ghost == null)
            {
                _ghost = Create(GhostName);
                // The ghost's rope point is hidden, and it never enters the anchor map.
                _ghost.anchorPoint.gameObject.SetActive(false);
            }

            // Ghost is set true when the placement is invalid.
            _ghost.Ghost = !valid;
            Place(_ghost.transform, placement);
        }

        public void HideGhost()
        {
            if (_ghost != null) Object.Destroy(_ghost.gameObject);
            _ghost = null;
        }

        public void Clear()
        {
            foreach (RopeAnchor anchor in _anchors.Values)
            {
                if (anchor != null) Object.Destroy(anchor.gameObject);
            }

            _anchors.Clear();
            HideGhost();
        }

        private RopeAnchor Create(string name)
        {
            GameObject instance = Object.Instantiate(_spool.Tier.anchorPreview);
            RopeAnchor anchor = instance.GetComponent<RopeAnchor>();
            anchor.name = name;
            return anchor;
        }

        /// <summary>
        /// Starts from a preview instance and copies the real prefab's normal part under it, posed
        /// relative to the prefab root. The rope point is set to the world center of the copy's
        /// sphere collider. Then every collider in the copy is destroyed, and the preview's own
        /// normal and ghost parts are hidden.
        /// </summary>
        private RopeAnchor CreateSolid(string name)
        {
            RopeAnchor anchor = Create(name);
            RopeAnchor source = _spool.Tier.anchorPrefab.GetComponent<RopeAnchor>();
            Transform sourceRoot = source.transform;
            Transform sourceMesh = source.normalPart.transform;
            // Copy the mesh with its local offset intact, positions and all.
            GameObject copy = Object.Instantiate(source.normalPart, anchor.transform);
            Transform mesh = copy.transform;
            // InverseTransformPoint gives the mesh position in root space. Multiplying by the
            // inverse root rotation gives the mesh rotation relative to the root.
            mesh.SetLocalPositionAndRotation(
                sourceRoot.InverseTransformPoint(sourceMesh.position),
                Quaternion.Inverse(sourceRoot.rotation) * sourceMesh.rotation);
            copy.SetActive(true);
            // The lookup comes first, while every collider is still there.
            SphereCollider sphere = copy.GetComponentInChildren<SphereCollider>();
            anchor.anchorPoint.position =
                sphere.transform.TransformPoint(sphere.center);
            Collider[] colliders = copy.GetComponentsInChildren<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                Object.Destroy(colliders[i]);
            }

            anchor.normalPart.SetActive(false);
            anchor.ghostPart.SetActive(false);
            return anchor;
        }

        private void Place(Transform anchor, AnchorPlacement placement)
        {
            // Converts core vectors to Unity ones. LookRotation points local z along Forward and
            // turns local y toward Up.
            anchor.SetPositionAndRotation(
                VectorConversion.ToUnity(placement.Position),
                Quaternion.LookRotation(
                    VectorConversion.ToUnity(placement.Forward),
                    VectorConversion.ToUnity(placement.Up)));
        }
    }
}
