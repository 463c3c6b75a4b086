/*
 * Each Render walks the rope hold poses and keeps one spool prop for each posed character that has
 * no current item. Props are spawned from an inactive template built on first use, and props whose
 * character leaves that state are destroyed. The template copies the vanilla spool's hierarchy,
 * meshes and materials without its hand-point children. Props sit at the midpoint of both hands,
 * face the look direction, and take the held link's colour while the rope colour setting is
 * positive.
 */
using System.Collections.Generic;
using Velvinex.Core.Links;
using Velvinex.Plugin.Data;
using UnityEngine;

namespace Velvinex.Plugin.Visual
{
    // One spool prop for every character holding a rope pose without an item, built from a
    // copy of the vanilla rope spool's visuals and placed between the character's hands.
    public sealed class SpoolProps
    {
        const string TemplateName = "Velvinex Spool Template", PropName = "Velvinex Spool";
        const string RightHandPoint = "Hand_R", LeftHandPoint = "Hand_L";
        const float HalfWeight = 0.5f;

        readonly Transform _root;
        readonly VanillaRopeSpool _spool;
        readonly Handling.RopeHoldPoses _poses;
        readonly LinkRegistry _registry;
        readonly Links.LinkColors _colors;
        readonly PelrirexConfig _config;
        readonly RopeRecolor _recolor = new RopeRecolor();
        readonly List<MeshRenderer> _renderers = new List<MeshRenderer>();
        readonly Dictionary<Character, SpoolProp> _props = new Dictionary<Character, SpoolProp>();
        readonly List<Character> _released = new List<Character>();

        SpoolProp _template;

        public SpoolProps(Transform root, VanillaRopeSpool spool, Handling.RopeHoldPoses poses,
            LinkRegistry registry, Links.LinkColors colors, PelrirexConfig config)
        {
            _root = root; _spool = spool; _poses = poses; _registry = registry; _colors = colors; _config = config;
        }

        public void Render()
        {
            // Without the vanilla spool item, nothing is placed or removed and existing props stay
            // as they are.
            if (_spool.Item == null) return;

            foreach (var entry in _poses.Poses)
            {
                var character = entry.Key;
                if (character == null || character.data.currentItem != null) continue;
                if (!_props.TryGetValue(character, out var prop)) { prop = Spawn(); _props.Add(character, prop); }

                var rotation = Quaternion.LookRotation(character.data.lookDirection, character.data.lookDirection_Up);
                // For example, hands at (0,1,0) and (0.4,1,0) place the prop at (0.2,1,0).
                var hands = (character.GetBodypart(BodypartType.Hand_R).transform.position
                             + character.GetBodypart(BodypartType.Hand_L).transform.position) * HalfWeight;
                prop.Place(hands, rotation, entry.Value.SpoolAngle);
                Paint(prop, entry.Value.Actor);
            }
            // This runs after placement, so props are removed in the same tick for characters that
            // got an item, lost their pose or were destroyed.
            RemoveReleased();
        }

        public bool TryGetRopeExit(Character character, out Vector3 ropeBase, out Vector3 ropeStart)
        {
            if (_props.TryGetValue(character, out var prop)) { ropeBase = prop.RopeBase; ropeStart = prop.RopeStart; return true; }
            ropeBase = Vector3.zero; ropeStart = Vector3.zero; return false;
        }

        public void Clear()
        {
            foreach (var prop in _props.Values) Object.Destroy(prop.gameObject);
            _props.Clear();
        }

        void Paint(SpoolProp prop, int actor)
        {
            // The tint is removed when the rope colour setting is zero or less, the actor holds no
            // link, or the link has no colour.
            if (_config.RopeColor.Value <= 0f || !_registry.TryGetHeld(actor, out var link)
                || !_colors.TryGetColor(link, out var linkColor)) { prop.Unpaint(); return; }
            // Recolouring happens only when the colour changes, so _recolor.For is not called
            // again each frame for the same colour.
            if (!prop.IsPainted(linkColor))
                prop.Paint(linkColor, _recolor.For(prop.Source, linkColor, _config.RopeColor.Value));
        }

        void RemoveReleased()
        {
            // Removals are collected first because the dictionary cannot change while it is
            // enumerated; a destroyed character compares equal to null under Unity's comparison.
            _released.Clear();
            foreach (var entry in _props)
                if (entry.Key == null || entry.Key.data.currentItem != null || !_poses.Poses.ContainsKey(entry.Key))
                    _released.Add(entry.Key);
            foreach (var character in _released)
            {
                Object.Destroy(_props[character].gameObject);
                _props.Remove(character);
            }
        }

        SpoolProp Spawn()
        {
            // The template stays inactive under the root; each instance is activated after it is
            // copied.
            if (_template == null) _template = BuildTemplate();
            var prop = Object.Instantiate(_template, _root);
            prop.name = PropName;
            prop.gameObject.SetActive(true);
            return prop;
        }

        SpoolProp BuildTemplate()
        {
            var spool = _spool.Spool;
            Transform wheel = null, ropeStart = null, ropeBase = null;
            _renderers.Clear();
            // _renderers is cleared before the copy, so it ends up holding only this template's
            // renderers.
            var template = CopyVisual(spool.transform, _root, spool, ref wheel, ref ropeStart, ref ropeBase);
            template.name = TemplateName;
            template.SetActive(false);
            var prop = template.AddComponent<SpoolProp>();
            prop.Initialize(wheel, ropeStart, ropeBase, GripCenter(spool.transform), _renderers.ToArray());
            return prop;
        }

        Vector3 GripCenter(Transform spool)
        {
            var sum = Vector3.zero;
            var count = 0;
            foreach (var t in spool.GetComponentsInChildren<Transform>(true))
                if (t.name == RightHandPoint || t.name == LeftHandPoint) { sum += spool.InverseTransformPoint(t.position); count++; }
            // This is the average of the hand points in spool-local space; for example, (0.1,0,0)
            // and (-0.1,0,0.2) give (0,0,0.1). With no hand points, the origin is used.
            return count > 0 ? sum / count : Vector3.zero;
        }

        GameObject CopyVisual(Transform source, Transform parent, RopeSpool spool,
            ref Transform wheel, ref Transform ropeStart, ref Transform ropeBase)
        {
            // Each level copies only the name, layer and local transform, so the copy keeps the
            // source's layout under its new parent.
            var copy = new GameObject(source.name) { layer = source.gameObject.layer };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.localPosition;
            copy.transform.localRotation = source.localRotation;
            copy.transform.localScale = source.localScale;

            if (source.TryGetComponent(out MeshFilter filter) && source.TryGetComponent(out MeshRenderer renderer))
            {
                copy.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var target = copy.AddComponent<MeshRenderer>();
                target.sharedMaterials = renderer.sharedMaterials;
                target.enabled = renderer.enabled;
                _renderers.Add(target);
            }
            // The copies of the spool's wheel, rope start and rope base are passed back through
            // the ref parameters; any that are not found stay null.
            if (source == spool.ropeSpoolTf) wheel = copy.transform;
            if (source == spool.ropeStart) ropeStart = copy.transform;
            if (source == spool.ropeBase) ropeBase = copy.transform;
            foreach (Transform child in source)
                if (child.name != RightHandPoint && child.name != LeftHandPoint)
                    CopyVisual(child, copy.transform, spool, ref wheel, ref ropeStart, ref ropeBase);
            copy.SetActive(source.gameObject.activeSelf);
            return copy;
        }
    }
}
