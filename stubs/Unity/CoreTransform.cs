// Stand-in for Unity's Transform and RectTransform: the hierarchy and local/world position, rotation
// and scale with real math.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }

    public class Transform : Component, IEnumerable
    {
        internal List<Transform> Children = new List<Transform>();
        internal Transform parentTransform;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public int childCount => Children.Count;

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up
        {
            get => rotation * Vector3.up;
            set => rotation = Quaternion.FromToRotation(Vector3.up, value);
        }

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Enumerates a copy of the child list, so reparenting children inside a foreach does not
        /// change what the loop visits, whereas Unity's enumerator reads the live children by
        /// index.
        /// </summary>
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (ReferenceEquals(newParent, parentTransform)) return;
            bool activeBefore = gameObject.activeInHierarchy;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            parentTransform?.Children.Remove(this);
            parentTransform = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = newParent == null ? worldScale : Divide(worldScale, newParent.lossyScale);
            }

            if (activeBefore != gameObject.activeInHierarchy) ActiveChanged(!activeBefore);
        }

        public void SetPositionAndRotation(Vector3 worldPosition, Quaternion worldRotation)
        {
            position = worldPosition;
            rotation = worldRotation;
        }

        public void SetLocalPositionAndRotation(Vector3 newLocalPosition, Quaternion newLocalRotation)
        {
            localPosition = newLocalPosition;
            localRotation = newLocalRotation;
        }

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            Quaternion turn = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = localRotation * turn;
            else rotation = turn * rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform == null ? local : parentTransform.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = parentTransform == null ? point : parentTransform.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(localRotation) * (inParent - localPosition), localScale);
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        /// <summary>Sends Awake/OnEnable or OnDisable down the part of the tree whose active state changed.</summary>
        internal void ActiveChanged(bool active, bool onlySelf = false)
        {
            foreach (Component c in gameObject.Components.ToArray())
            {
                if (c.Destroyed) continue;
                if (active) c.Activate();
                else if (c is Behaviour { enabled: true }) c.Send("OnDisable");
            }

            if (onlySelf) return;
            foreach (Transform child in Children.ToArray())
                if (child.gameObject.activeSelf) child.ActiveChanged(active);
        }

        internal Transform CopyTransform()
        {
            var copy = (Transform)MemberwiseCopy();
            copy.ResetCopy();
            return copy;
        }

        private void ResetCopy()
        {
            ResetState();
            // The copy's own children and parent are filled in by the clone.
            Children = new List<Transform>();
            parentTransform = null;
        }

        internal virtual void TakeOver(Transform old)
        {
            localPosition = old.localPosition;
            localRotation = old.localRotation;
            localScale = old.localScale;
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.Children[parentTransform.Children.IndexOf(old)] = this;
            Children.AddRange(old.Children);
            foreach (Transform child in Children) child.parentTransform = this;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>
        /// Reads and writes localPosition's x and y directly, so the anchors and the parent's pivot
        /// are ignored. In Unity, anchoredPosition is measured from the anchor reference point and
        /// equals the local position only when that point lies on the parent's pivot.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        /// <summary>The rect's corners in world space, clockwise from the bottom left.</summary>
        public void GetWorldCorners(Vector3[] fourCorners)
        {
            Rect r = rect;
            fourCorners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCorners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCorners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCorners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        /// <summary>The size from sizeDelta and the stretch between the anchors in the parent's rect.</summary>
        public Rect rect
        {
            get
            {
                Vector2 parentSize = parentTransform is RectTransform p ? p.rect.size : Vector2.zero;
                Vector2 size = sizeDelta + Vector2.Scale(parentSize, anchorMax - anchorMin);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
