using System;
using System.Collections.Generic;
using UnityEngine;

namespace Velvinex.Plugin.Visual
{
    /// <summary>
    /// The wearer's waist, read from the waist bones of the body mesh, with a fixed belt when they are missing.
    /// Carabiners are placed around it and kept outside of it, so they rest against the body instead of inside it.
    /// </summary>
    public sealed class BeltRing
    {
        private const string FrontBone = "WaistF1";
        private const string LeftBone = "WaistL1";
        private const string RightBone = "WaistR1";
        private const float FallbackHeight = 0.15f;
        private const float FallbackFront = 0.21f;
        private const float FallbackSide = 0.28f;
        private const float BodyReachUp = 0.12f;
        private const float BodyReachDown = 0.3f;
        private readonly Dictionary<Character, Bones> _bones = new Dictionary<Character, Bones>();
        private readonly List<Character> _gone = new List<Character>();

        /// <summary>Where the belt lies this frame.</summary>
        public Frame FrameOf(Character character)
        {
            Vector3 hip = character.GetBodypart(BodypartType.Hip).transform.position;
            Vector3 pelvisUp = (character.GetBodypart(BodypartType.Spine).transform.position - hip).normalized;
            Vector3 frontOfBody = Vector3.ProjectOnPlane(character.data.lookDirection_Flat, pelvisUp);
            if (frontOfBody.sqrMagnitude < Mathf.Epsilon)
            {
                // Looking straight along the pelvis axis leaves no flat front, so world forward is
                // used.
                frontOfBody = Vector3.ProjectOnPlane(Vector3.forward, pelvisUp);
            }
            frontOfBody.Normalize();
            // In Unity's left-handed space, up × front gives the wearer's right.
            Vector3 wearerRight = Vector3.Cross(pelvisUp, frontOfBody);
            Bones bones = BonesOf(character);
            if (!bones.Found)
            {
                // Fixed belt: 0.15 up from the hip, 0.21 deep and 0.28 wide, measured from its
                // center.
                return new Frame(hip + pelvisUp * FallbackHeight, pelvisUp, frontOfBody * FallbackFront,
                    -wearerRight * FallbackSide, wearerRight * FallbackSide);
            }
            Vector3 center = bones.Front.position;
            Vector3 front = bones.FrontEnd.position - center;
            Vector3 left = bones.LeftEnd.position - center;
            Vector3 right = bones.RightEnd.position - center;
            // The bone arcs may be mirrored against the wearer. They are swapped so that Left
            // always lies on the wearer's left.
            bool mirrored = Vector3.Dot(right, wearerRight) < 0f;
            return new Frame(center, pelvisUp, front, mirrored ? right : left, mirrored ? left : right);
        }

        /// <summary>Drops the bone cache entries of characters that have been destroyed.</summary>
        public void Prune()
        {
            _gone.Clear();
            // Unity's == null is true for a destroyed character even though the key still holds
            // the reference.
            foreach (Character character in _bones.Keys)
            {
                if (character == null)
                {
                    _gone.Add(character);
                }
            }
            foreach (Character character in _gone)
            {
                _bones.Remove(character);
            }
        }

        private Bones BonesOf(Character character)
        {
            if (_bones.TryGetValue(character, out Bones bones))
            {
                return bones;
            }
            // Failed lookups are cached too, so the warning is logged once per character.
            bones = Resolve(character.refs.mainRenderer);
            if (!bones.Found)
            {
                UnityEngine.Debug.LogWarning("BeltRing: waist bones missing on " + character.name + ", using a fixed belt");
            }
            _bones[character] = bones;
            return bones;
        }

        private Bones Resolve(SkinnedMeshRenderer body)
        {
            Transform front = null;
            Transform left = null;
            Transform right = null;
            foreach (Transform bone in body.bones)
            {
                if (bone == null)
                {
                    continue;
                }
                switch (bone.name)
                {
                    case FrontBone:
                        front = bone;
                        break;
                    case LeftBone:
                        left = bone;
                        break;
                    case RightBone:
                        right = bone;
                        break;
                }
            }
            return new Bones(front, EndOf(front), EndOf(left), EndOf(right));
        }

        private Transform EndOf(Transform bone)
        {
            return bone != null && bone.childCount > 0 ? bone.GetChild(0) : null;
        }

        /// <summary>One wearer's waist this frame: where it sits and which way the loop runs.</summary>
        public readonly struct Frame
        {
            public Frame(Vector3 center, Vector3 up, Vector3 front, Vector3 left, Vector3 right)
            {
                Center = center;
                Up = up;
                Front = front;
                Left = left;
                Right = right;
            }

            public Vector3 Center { get; }
            public Vector3 Up { get; }
            public Vector3 Front { get; }
            public Vector3 Left { get; }
            public Vector3 Right { get; }

            /// <summary>The outward offset an angle in radians on the belt points to; negative angles lie on the wearer's left.</summary>
            public Vector3 Offset(float angle)
            {
                Vector3 side = angle < 0f ? Left : Right;
                // 0 gives Front, 90° gives Right and 180° gives -Front (the back). For -40°, the
                // result is 0.77·Front + 0.64·Left.
                return Front * Mathf.Cos(angle) + side * Mathf.Abs(Mathf.Sin(angle));
            }

            /// <summary>Moves a point that landed inside the waist's elliptic band out onto its edge.</summary>
            public Vector3 KeepOutside(Vector3 point, float clearance)
            {
                Vector3 offset = point - Center;
                float up = Vector3.Dot(offset, Up);
                // Only the band from 0.12 above the center to 0.3 below it counts as waist. Points
                // above or below it are left alone.
                if (up > BodyReachUp || up < -BodyReachDown)
                {
                    return point;
                }
                Vector3 flat = offset - Up * up;
                float front = Front.magnitude + clearance;
                // The half-width comes from the side the point is on.
                float side = new[] { Left, Right }[Vector3.Dot(flat, Right) < 0f ? 0 : 1].magnitude + clearance;
                Vector3 toFront = Vector3.ProjectOnPlane(Front, Up).normalized;
                float x = Vector3.Dot(flat, toFront);
                float y = Vector3.Dot(flat, Vector3.Cross(Up, toFront));
                // Normalized elliptic distance, below 1 inside. With a half-depth of 0.24, a point
                // 0.12 straight in front gives 0.5, and dividing by that moves it out to 0.24.
                float distance = Mathf.Sqrt(x * x / (front * front) + y * y / (side * side));
                // A point exactly on the center axis has no direction to push along.
                if (distance >= 1f || distance < Mathf.Epsilon)
                {
                    return point;
                }
                return Center + Up * up + flat / distance;
            }
        }

        /// <summary>The start of the ring and the ends of its three arcs, one per branch of the waist chain.</summary>
        private readonly struct Bones
        {
            public Bones(Transform front, Transform frontEnd, Transform leftEnd, Transform rightEnd)
            {
                Front = front;
                FrontEnd = frontEnd;
                LeftEnd = leftEnd;
                RightEnd = rightEnd;
            }

            public Transform Front { get; }
            public Transform FrontEnd { get; }
            public Transform LeftEnd { get; }
            public Transform RightEnd { get; }
            public bool Found { get { return Front != null && FrontEnd != null && LeftEnd != null && RightEnd != null; } }
        }
    }
}
