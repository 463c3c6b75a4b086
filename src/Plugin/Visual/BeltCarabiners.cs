/*
 * Each tick files the registry's links under both of their actors. For every found, living and
 * shown wearer, it takes the waist frame from BeltRing, gives each rope end a persistent slot, and
 * swings that slot's tip as a damped point pendulum hung just outside the belt. The swung
 * direction is pushed off the waist band and the body colliders and tilted outward. It then poses
 * the view and sets the rope attachment point that TryGetRopePoint returns. Slots not touched
 * during a tick are destroyed at its end.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Links;

namespace Velvinex.Plugin.Visual
{
    /// <summary>
    /// Hangs one carabiner for every rope end on each character, painted the rope's color. The hook's carabiner hangs
    /// at the back, the others fill an upper and then a lower row around the waist, and carabiners of the same color
    /// are kept apart where possible. Every carabiner swings and is pushed off the waist, or it ends up inside the body.
    /// </summary>
    public sealed class BeltCarabiners
    {
        private const float Scale = 2.0f;
        private const float HookAngle = 180f;
        private const float LowerRowDrop = 0.11f;
        private const float NeighborAngle = 50f;
        private const float Damping = 0.94f;
        private const float RopeAnchorShare = 0.85f;
        private const float ResetFactor = 4f;
        private const float SkinGap = 0.03f;
        private const float ContactRadius = 0.035f;
        private const float MiddleShare = 0.5f;
        private const float OutwardTilt = 0.42f;

        // The upper row is filled first; the lower row hangs LowerRowDrop further down.
        private static readonly float[] UpperAngles = { 40f, -40f, 85f, -85f, 130f, -130f };
        /// <summary>
        /// Six upper and seven lower positions allow at most thirteen non-hook carabiners per
        /// character; further ropes get no slot and lose any carabiner they had.
        /// </summary>
        private static readonly float[] LowerAngles = { 155f, -155f, 107.5f, -107.5f, 62.5f, -62.5f, 0f };

        private readonly Transform _root;
        private readonly CarabinerModel _model;
        private readonly CarabinerMaterials _materials;
        private readonly LinkRegistry _registry;
        private readonly CharacterDirectory _characters;
        private readonly LinkColors _colors;
        private readonly ConfigEntry<bool> _enabled;
        private readonly ConfigEntry<bool> _showOwn;
        private readonly BodyContacts _contacts;
        private readonly BeltRing _ring = new BeltRing();
        /// <summary>
        /// One slot per rope end and wearer: a rope between two characters gets a carabiner on
        /// each, each with its own swing state.
        /// </summary>
        private readonly Dictionary<(string key, int actor), Slot> _slots = new Dictionary<(string, int), Slot>();
        private readonly Dictionary<int, List<RopeLink>> _byActor = new Dictionary<int, List<RopeLink>>();
        private readonly HashSet<(string key, int actor)> _seen = new HashSet<(string, int)>();
        private readonly List<(string key, int actor)> _stale = new List<(string, int)>();
        private readonly List<RopeLink> _pending = new List<RopeLink>();
        private readonly List<float> _placedAngles = new List<float>();
        private readonly List<Color> _placedColors = new List<Color>();

        public BeltCarabiners(Transform root, CarabinerModel model, CarabinerMaterials materials, LinkRegistry registry,
            CharacterDirectory characters, LinkColors colors, ConfigEntry<bool> enabled, ConfigEntry<bool> showOwn)
        {
            _showOwn = showOwn;
            _root = root;
            _model = model;
            _materials = materials;
            _registry = registry;
            _characters = characters;
            _colors = colors;
            _enabled = enabled;
            _contacts = new BodyContacts(root);
        }

        /// <summary>Re-places every carabiner and drops the ones whose rope has gone away.</summary>
        public void Tick(float deltaTime)
        {
            // When switched off, the slots are destroyed on every tick; after the first call there
            // is nothing left to destroy.
            if (!_enabled.Value)
            {
                Clear();
                return;
            }
            _seen.Clear();
            GroupByActor();
            foreach (KeyValuePair<int, List<RopeLink>> entry in _byActor)
            {
                if (entry.Value.Count == 0)
                {
                    continue;
                }
                // Hidden, missing and dead wearers are skipped before any slot is touched, so
                // their carabiners are removed by RemoveStale below.
                if (IsHiddenOwn(entry.Key))
                {
                    continue;
                }
                if (!_characters.TryFind(entry.Key, out Character character) || character.data.dead)
                {
                    continue;
                }
                // Sorting by key gives the same rope order every tick, so each rope keeps its
                // position on the belt as long as the set of ropes stays the same.
                entry.Value.Sort(CompareKeys);
                PlaceBelt(character, entry.Key, entry.Value, deltaTime);
            }
            RemoveStale();
            _ring.Prune();
        }

        /// <summary>Where this rope ends on this character's own carabiner, so it leaves it instead of the middle.</summary>
        public bool TryGetRopePoint(RopeLink link, int actor, out Vector3 point)
        {
            // A slot becomes Active on its first Swing, so a rope end that has not been placed yet
            // reports no point.
            if (_slots.TryGetValue((link.Key, actor), out Slot slot) && slot.Active)
            {
                point = slot.RopePoint;
                return true;
            }
            point = Vector3.zero;
            return false;
        }

        /// <summary>Drops every spawned carabiner, used when the feature is switched off.</summary>
        public void Clear()
        {
            foreach (Slot slot in _slots.Values)
            {
                slot.View.Destroy();
            }
            _slots.Clear();
        }

        private void GroupByActor()
        {
            foreach (List<RopeLink> list in _byActor.Values)
            {
                list.Clear();
            }
            foreach (RopeLink link in _registry.Links)
            {
                AddEnd(link, link.FirstActor);
                AddEnd(link, link.SecondActor);
            }
        }

        private void AddEnd(RopeLink link, int actor)
        {
            if (actor <= 0)
            {
                return;
            }
            if (!_byActor.TryGetValue(actor, out List<RopeLink> list))
            {
                list = new List<RopeLink>();
                _byActor[actor] = list;
            }
            list.Add(link);
        }

        private void PlaceBelt(Character character, int actor, List<RopeLink> links, float deltaTime)
        {
            BeltRing.Frame frame = _ring.FrameOf(character);
            _pending.Clear();
            _placedAngles.Clear();
            _placedColors.Clear();
            foreach (RopeLink link in links)
            {
                // Hook ropes all hang at the back at upper-row height and take no part in the
                // color spacing, since they never enter _placedAngles.
                if (IsHook(link))
                {
                    Hang(link, character, actor, frame, HookAngle, 0f, deltaTime);
                    continue;
                }
                _pending.Add(link);
            }
            // Positions are used in order, upper row first; the loop stops when either the
            // positions or the pending ropes run out.
            int limit = UpperAngles.Length + LowerAngles.Length;
            for (int i = 0; i < limit && _pending.Count > 0; i++)
            {
                bool upper = i < UpperAngles.Length;
                float angle = upper ? UpperAngles[i] : LowerAngles[i - UpperAngles.Length];
                RopeLink link = TakeUnlikeNeighbors(angle);
                Hang(link, character, actor, frame, angle, upper ? 0f : LowerRowDrop, deltaTime);
            }
        }

        /// <summary>
        /// The next rope beside which no carabiner of the same color is already placed. If every rope has such a
        /// neighbor the first one is taken, so nothing is left out.
        /// </summary>
        private RopeLink TakeUnlikeNeighbors(float angle)
        {
            // Index 0 is the fallback when every pending rope has a same-colored neighbor.
            // Example: with red placed at 40° and pending red then blue, at 85° the red is 45°
            // from a red neighbor, so blue is taken.
            int index = 0;
            for (int i = 0; i < _pending.Count; i++)
            {
                if (!_colors.TryGetColor(_pending[i], out Color color) || !HasNeighborColored(angle, color))
                {
                    index = i;
                    break;
                }
            }
            RopeLink chosen = _pending[index];
            _pending.RemoveAt(index);
            _placedAngles.Add(angle);
            _placedColors.Add(_colors.TryGetColor(chosen, out Color chosenColor) ? chosenColor : Color.clear);
            return chosen;
        }

        private bool HasNeighborColored(float angle, Color color)
        {
            for (int i = 0; i < _placedAngles.Count; i++)
            {
                // Rows are not told apart: the lower slot at 62.5° counts the upper ones at 40°
                // and 85° as neighbors, both 22.5° away.
                if (Mathf.Abs(_placedAngles[i] - angle) <= NeighborAngle && _placedColors[i] == color)
                {
                    return true;
                }
            }
            return false;
        }

        private void Hang(RopeLink link, Character character, int actor, BeltRing.Frame frame, float angle, float drop,
            float deltaTime)
        {
            // Offset turns the belt angle into the vector from the waist center to the belt edge;
            // its normalized form serves as the outward direction.
            Vector3 outward = frame.Offset(angle * Mathf.Deg2Rad);
            Vector3 direction = outward.normalized;
            Slot slot = SlotFor(link, actor);
            // The pivot sits SkinGap beyond the belt edge and, for the lower row, LowerRowDrop
            // further down the pelvis axis.
            Swing(slot, character, frame, frame.Center + outward + direction * SkinGap - frame.Up * drop, direction, deltaTime);
        }

        private bool IsHiddenOwn(int actor)
        {
            return actor == _registry.LocalActor && !_showOwn.Value;
        }

        private bool IsHook(RopeLink link)
        {
            return AnchorActors.IsAnchor(link.FirstActor) || AnchorActors.IsAnchor(link.SecondActor);
        }

        private Slot SlotFor(RopeLink link, int actor)
        {
            (string, int) key = (link.Key, actor);
            _seen.Add(key);
            if (!_slots.TryGetValue(key, out Slot slot))
            {
                slot = new Slot(new BeltCarabinerView(_root, _model.Mesh, Scale));
                _slots[key] = slot;
            }
            bool found = _colors.TryGetColor(link, out Color color);
            // Painted covers the first call, where the stored color is only its default; after
            // that, materials are reassigned only when the rope's color changes. Ropes without a
            // color get the hook material.
            if (!slot.Painted || slot.Color != color)
            {
                slot.View.Paint(found ? _materials.For(color) : _materials.ForHook());
                slot.Color = color;
                slot.Painted = true;
            }
            return slot;
        }

        private void Swing(Slot slot, Character character, BeltRing.Frame frame, Vector3 pivot, Vector3 outward, float deltaTime)
        {
            float length = _model.HangLength * Scale;
            // A new slot, or one whose tip is more than ResetFactor lengths away (squared
            // distances are compared, so length² · 16), starts hanging straight down with no
            // motion.
            if (!slot.Active || (slot.Tip - pivot).sqrMagnitude > length * length * ResetFactor * ResetFactor)
            {
                slot.Tip = pivot + Vector3.down * length;
                slot.PreviousTip = slot.Tip;
            }
            // Verlet step: the last frame's movement, damped to 94%, carries on, and gravity times
            // deltaTime² is added.
            Vector3 inertia = (slot.Tip - slot.PreviousTip) * Damping;
            slot.PreviousTip = slot.Tip;
            slot.Tip += inertia + Physics.gravity * deltaTime * deltaTime;
            Vector3 direction = DirectionFrom(pivot, slot.Tip);
            // Checking the middle first and then the end keeps both off the body; each pass may
            // turn the direction.
            direction = Collide(character, frame, pivot, direction, length * MiddleShare);
            direction = Collide(character, frame, pivot, direction, length);
            direction = TiltOutward(direction, outward);
            // Re-projecting to the fixed length acts as the pendulum constraint, so the tip never
            // stretches away from the pivot.
            slot.Tip = pivot + direction * length;
            // The view's forward is the outward direction made perpendicular to the hang; if
            // outward runs along the hang, a sideways vector from the pelvis axis replaces it.
            Vector3 side = Vector3.ProjectOnPlane(outward, direction);
            if (side.sqrMagnitude < Mathf.Epsilon)
            {
                side = Vector3.Cross(direction, frame.Up);
            }
            slot.View.Place(pivot, Quaternion.LookRotation(side.normalized, -direction));
            slot.View.Show();
            // Stored for TryGetRopePoint, 85% of the way from pivot to tip.
            slot.RopePoint = pivot + direction * length * RopeAnchorShare;
            slot.Active = true;
        }

        /// <summary>Keeps the whole carabiner off the body, both on the waist and against the body colliders.</summary>
        private Vector3 Collide(Character character, BeltRing.Frame frame, Vector3 pivot, Vector3 direction, float reach)
        {
            Vector3 point = pivot + direction * reach;
            point = frame.KeepOutside(point, SkinGap);
            point = _contacts.PushOut(character, point, ContactRadius);
            return DirectionFrom(pivot, point);
        }

        /// <summary>Leans a hanging carabiner away from the wearer: the less it already points outward, the further out.</summary>
        private Vector3 TiltOutward(Vector3 direction, Vector3 outward)
        {
            float alongOutward = Vector3.Dot(direction, outward);
            // Example: hanging straight down with a horizontal outward gives a dot of 0, so
            // 0.42·outward is added and the result leans about 23° out, where the new dot is about
            // 0.39.
            return alongOutward >= OutwardTilt ? direction : (direction + outward * (OutwardTilt - alongOutward)).normalized;
        }

        private Vector3 DirectionFrom(Vector3 pivot, Vector3 point)
        {
            Vector3 offset = point - pivot;
            // A point on the pivot has no direction, so straight down is used instead of
            // normalizing a zero vector.
            return offset.sqrMagnitude < Mathf.Epsilon ? Vector3.down : offset.normalized;
        }

        private void RemoveStale()
        {
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated.
            _stale.Clear();
            foreach (KeyValuePair<(string key, int actor), Slot> entry in _slots)
            {
                if (!_seen.Contains(entry.Key))
                {
                    _stale.Add(entry.Key);
                }
            }
            foreach ((string key, int actor) in _stale)
            {
                _slots[(key, actor)].View.Destroy();
                _slots.Remove((key, actor));
            }
        }

        private int CompareKeys(RopeLink first, RopeLink second)
        {
            return string.CompareOrdinal(first.Key, second.Key);
        }

        /// <summary>One rope's carabiner and its swing state.</summary>
        private sealed class Slot
        {
            public Slot(BeltCarabinerView view)
            {
                View = view;
            }

            public BeltCarabinerView View { get; }
            public Vector3 Tip { get; set; }
            public Vector3 PreviousTip { get; set; }
            public Vector3 RopePoint { get; set; }
            public Color Color { get; set; }
            public bool Painted { get; set; }
            public bool Active { get; set; }
        }
    }
}
