/*
 * Keeps one rope presenter per link key and drives them every frame. Render finds both ends of
 * each link, from a belt carabiner or the actor's rope point, and hides ropes missing an end. It
 * then ticks the rest with the link's effective length and a segment count that depends on how
 * many ropes exist, and draws them with hand leads and end masks. The same presenters answer
 * aiming, held-rope, span and path queries, and their interaction events are relayed through
 * RopeInteracted. Every presenter shares one end mask and one rope material, which is resolved on
 * first use.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Photon.Pun;
using Velvinex.Core.Data;
using Velvinex.Core.Interaction;
using Velvinex.Core.Links;
using Velvinex.Core.Physics;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Handling;
using Velvinex.Plugin.Links;
using Velvinex.Unity;
using UnityEngine;
using Ray = UnityEngine.Ray;
using Renderer = UnityEngine.Renderer;
using Vector3 = UnityEngine.Vector3;

namespace Velvinex.Plugin.Visual
{
    /// <summary>
    /// Owns the live rope presenters, keyed by link.
    /// </summary>
    public sealed class RopePresenterPool
    {
        /// <summary>
        /// Each rope's GameObject is named with this prefix followed by its link key.
        /// </summary>
        private const string RopeObjectPrefix = "Velvinex Rope ";
        private const string RopeCutoffProperty = "_RopeCutoff";
        /// <summary>
        /// Written to the copied vanilla material's _RopeCutoff property when that property exists.
        /// </summary>
        private const float FullCutoff = 2f;
        private const string FallbackShader = "Universal Render Pipeline/Lit";

        /// <summary>Beyond this an off-screen rope skips its detail contacts.</summary>
        private const float DetailDistance = 40f;

        /// <summary>Halfway between the two ends.</summary>
        private const float Midpoint = 0.5f;

        private static readonly Color FallbackColor = new Color(0.55f, 0.36f, 0.18f);

        /// <summary>Emission used while the rope is highlighted.</summary>
        private static readonly Color HighlightEmission = new Color(0.55f, 0.4f, 0.1f);

        private readonly Transform _root;
        private readonly PelrirexConfig _config;
        private readonly LinkLengths _lengths;
        private readonly RopeSegmentation _segmentation;
        private readonly ActorStates _actors;
        private readonly LinkRegistry _registry;
        private readonly RopeHandPolicy _policy;
        private readonly IRopeObstacles _obstacles;
        private readonly VanillaRopeSpool _spool;
        private readonly BeltCarabiners _belts;
        private readonly RopeRayPicker _picker = new RopeRayPicker();
        private readonly OwnRopeAim _aim = new OwnRopeAim();

        /// <summary>
        /// Keyed by RopeLink.Key. A link is looked up by its key, not by reference.
        /// </summary>
        private readonly Dictionary<string, RopePresenter> _presenters = new Dictionary<string, RopePresenter>();

        private readonly RopeRecolor _recolor = new RopeRecolor();
        /// <summary>
        /// A single mask instance is handed to every presenter.
        /// </summary>
        private readonly RopeEndMask _mask = new RopeEndMask();

        /// <summary>
        /// Null until RopeMaterial first resolves it; reused afterwards.
        /// </summary>
        private Material _material;

        public RopePresenterPool(
            Transform root,
            PelrirexConfig config,
            LinkLengths lengths,
            RopeSegmentation segmentation,
            ActorStates actors,
            LinkRegistry registry,
            RopeHandPolicy policy,
            IRopeObstacles obstacles,
            VanillaRopeSpool spool,
            BeltCarabiners belts)
        {
            _belts = belts;
            _root = root;
            _config = config;
            _lengths = lengths;
            _segmentation = segmentation;
            _actors = actors;
            _registry = registry;
            _policy = policy;
            _obstacles = obstacles;
            _spool = spool;
        }

        /// <summary>
        /// Raised when any pooled rope's interactible reports an interaction; the link is passed
        /// through unchanged.
        /// </summary>
        public event Action<RopeLink> RopeInteracted;

        /// <summary>
        /// Builds the tube, its interaction target and the presenter for a
        /// new link.
        /// </summary>
        public void Add(RopeLink link)
        {
            // Parented with worldPositionStays false, so the rope object takes the root's space.
            GameObject host = new GameObject(RopeObjectPrefix + link.Key);
            host.transform.SetParent(_root, false);

            MeshFilter filter = host.AddComponent<MeshFilter>();
            MeshRenderer renderer = host.AddComponent<MeshRenderer>();
            RopeTubeView view = host.AddComponent<RopeTubeView>();
            RopeInteractible interactible = host.AddComponent<RopeInteractible>();

            view.Initialize(filter, renderer, RopeMaterial(), _config.Thickness.Value, HighlightEmission);
            interactible.Initialize(
                link,
                view,
                CanInteract,
                IsHeldLocally,
                PartnerNameOf);
            interactible.Interacted += OnInteracted;

            // Dictionary.Add throws if this key is already present, so each link must be added
            // only once before it is removed.
            _presenters.Add(link.Key, new RopePresenter(link, view, renderer, interactible, _mask));
        }

        public void Tint(RopeLink link, Color color)
        {
            if (!_presenters.TryGetValue(link.Key, out RopePresenter presenter))
            {
                return;
            }

            // The interactible is painted even when the rope colour setting is zero. Only the
            // material swap below depends on that setting.
            presenter.Interactible.Paint(color);

            if (_config.RopeColor.Value > 0f)
            {
                // Each call passes the shared base material. RopeRecolor returns a tinted copy, so
                // the base stays untouched for other ropes.
                presenter.ChangeMaterial(_recolor.For(RopeMaterial(), color, _config.RopeColor.Value));
            }
        }

        public void Remove(RopeLink link)
        {
            if (!_presenters.TryGetValue(link.Key, out RopePresenter presenter))
            {
                return;
            }

            // Unsubscribing before the object is destroyed stops a destroyed interactible from
            // still reaching OnInteracted.
            presenter.Interactible.Interacted -= OnInteracted;
            presenter.Destroy();
            _presenters.Remove(link.Key);
        }

        /// <summary>
        /// Simulates and draws every rope each frame. A rope missing an end is
        /// hidden, and one that is neither on screen nor near the camera skips
        /// the detail contacts its shape does not need.
        /// </summary>
        public void Render(float deltaTime)
        {
            // The total number of presenters, hidden ones included, goes to every segment count
            // this frame.
            int count = _presenters.Count;

            foreach (RopePresenter presenter in _presenters.Values)
            {
                RopeLink link = presenter.Link;
                bool firstOk = TryGetEnd(link, link.FirstActor, link.First.IsHeld, out Vector3 firstPoint);
                bool secondOk = TryGetEnd(link, link.SecondActor, link.Second.IsHeld, out Vector3 secondPoint);

                // A rope with either end missing is hidden. Hide also clears its path and
                // simulation, so it starts fresh when both ends return.
                if (!firstOk || !secondOk)
                {
                    presenter.Hide();
                    continue;
                }

                float effective = _lengths.EffectiveLength(link);
                RopeLengthState length = new RopeLengthState(
                    effective,
                    link.First.HeldReel,
                    link.Second.HeldReel);

                // Detail contacts are used when the renderer is visible or the midpoint is near
                // the camera. With ends at (0,0,0) and (10,0,0), the midpoint is (5,0,0). A camera
                // at (5,0,30) is 900 squared units away, below 40 squared (1600), so the rope
                // stays detailed though off screen.
                bool detailed = presenter.IsVisible
                    || IsNearView((firstPoint + secondPoint) * Midpoint);

                presenter.Tick(
                    firstPoint,
                    secondPoint,
                    length,
                    _segmentation.Count(effective, count),
                    deltaTime,
                    _config.Thickness.Value,
                    _obstacles,
                    detailed);

                // Leads are added only for held ends. A mask is applied only to the local viewer's
                // free end when no belt holds it.
                presenter.Render(
                    LeadOf(link.First),
                    LeadOf(link.Second),
                    MaskOf(link, link.First, firstPoint),
                    MaskOf(link, link.Second, secondPoint));
            }
        }

        /// <summary>
        /// The constraint span for an actor on a link, the rope's own wrapped
        /// path where one exists; a straight span between both actors' rope
        /// points otherwise.
        /// </summary>
        public RopeSpan SpanFor(RopeLink link, int actor)
        {
            // The presenter's wrap path supplies the span, read from the start end when the actor
            // is the link's first actor.
            if (_presenters.TryGetValue(link.Key, out RopePresenter presenter)
                && presenter.TrySpan(actor == link.FirstActor, out RopeSpan span))
            {
                return span;
            }

            // Without a presenter or path span, both actors' rope points are used, each read as
            // held or free according to the link, and joined straight.
            int partner = link.Partner(actor);
            _actors.TryGetRopePoint(actor, link.IsHeldBy(actor), out Vector3 actorPoint);
            _actors.TryGetRopePoint(partner, link.IsHeldBy(partner), out Vector3 partnerPoint);

            return RopeSpan.Straight(actorPoint.ToNumerics(), partnerPoint.ToNumerics());
        }

        /// <summary>
        /// The local actor's own rope under the aim ray, skipping anchor ropes;
        /// among several hits the one whose heading point lines up best with
        /// the ray wins.
        /// </summary>
        public bool TryAim(Ray ray, int localActor, out RopeInteractible aimed, out float distance)
        {
            aimed = null;
            distance = float.MaxValue;
            // Starting at float.MinValue lets the first hit win, since a dot product of unit
            // vectors is at least -1.
            float bestAlignment = float.MinValue;

            System.Numerics.Vector3 origin = ray.origin.ToNumerics();
            System.Numerics.Vector3 direction = ray.direction.ToNumerics();

            foreach (RopePresenter presenter in _presenters.Values)
            {
                RopeLink link = presenter.Link;
                // Links without the local actor, and links whose first actor is an anchor, are
                // never aimable.
                if (!link.Contains(localActor)
                    || AnchorActors.IsAnchor(link.FirstActor))
                {
                    continue;
                }

                // Trimming depends on which end is local. Fewer than two points leave no segment
                // to pick, so the rope is skipped.
                IReadOnlyList<System.Numerics.Vector3> aimable = _aim.Trim(presenter.Points, link.FirstActor == localActor);
                if (aimable.Count < 2
                    || !_picker.TryPick(origin, direction, _config.RopeAimReach.Value, _config.RopeAimTolerance.Value, aimable, out float along))
                {
                    continue;
                }

                // HeadingPoint is read after Trim on this presenter's points, inside the same
                // iteration. The rope whose heading point lies closest to the ray direction wins.
                // Equal alignment keeps the earlier rope.
                float alignment = System.Numerics.Vector3.Dot(System.Numerics.Vector3.Normalize(_aim.HeadingPoint() - origin), direction);
                if (alignment <= bestAlignment)
                {
                    continue;
                }

                bestAlignment = alignment;
                distance = along;
                aimed = presenter.Interactible;
            }

            if (aimed != null)
            {
                // The winning rope is aimed at the point along the ray at the distance the picker
                // returned for it.
                aimed.Aim(ray.origin + ray.direction * distance);
            }

            return aimed != null;
        }

        /// <summary>
        /// The rope the actor is holding, aimed at that actor's end of it.
        /// </summary>
        public bool TryGetHeld(int actor, out RopeInteractible held)
        {
            held = null;

            // Fails when the actor holds no link, the link has no presenter, or the rope has no
            // simulated points yet.
            if (!_registry.TryGetHeld(actor, out RopeLink link) || !_presenters.TryGetValue(link.Key, out RopePresenter presenter)
                || presenter.Points.Count == 0)
            {
                return false;
            }

            held = presenter.Interactible;

            // The first actor holds the start of the point list and the second actor the last
            // point.
            held.Aim(link.FirstActor == actor
                ? presenter.Points[0].ToUnity()
                : presenter.Points[presenter.Points.Count - 1].ToUnity());

            return true;
        }

        /// <summary>
        /// The rope's own wrap path, empty when the pool does not know the link.
        /// </summary>
        public bool TryGetPath(RopeLink link, out RopeWrapPath path)
        {
            bool known = _presenters.TryGetValue(link.Key, out RopePresenter presenter);
            path = known ? presenter.Path : null;
            return known;
        }

        /// <summary>
        /// The segments the link's rope used on its last tick; zero for a link
        /// the pool does not know.
        /// </summary>
        public int SegmentsOf(RopeLink link)
        {
            return _presenters.TryGetValue(link.Key, out RopePresenter presenter)
                ? presenter.SegmentCount
                : 0;
        }

        private bool IsNearView(Vector3 point)
        {
            if (MainCamera.instance == null)
            {
                // With no main camera, every rope is treated as near and keeps its detail
                // contacts.
                return true;
            }

            // Squared distances are compared, so no square root is needed: 40 becomes 1600.
            return (point - MainCamera.instance.transform.position).sqrMagnitude < DetailDistance * DetailDistance;
        }

        private Vector3? LeadOf(RopeEnd end)
        {
            // Free ends and ends with no available lead get null, and Render then adds no lead
            // point for them.
            return end.IsHeld && _actors.TryGetRopeLead(end.Actor, out Vector3 lead) ? lead : (Vector3?)null;
        }

        /// <summary>
        /// The viewer's own free end is masked at its point when no belt
        /// carabiner holds it; every other end is left unmasked.
        /// </summary>
        private Vector3? MaskOf(RopeLink link, RopeEnd end, Vector3 point)
        {
            bool local = end.Actor == _registry.LocalActor && !end.IsHeld;
            // The belt point found here is not used. Finding one only means the end is left
            // unmasked.
            return local && !_belts.TryGetRopePoint(link, end.Actor, out Vector3 belt) ? point : (Vector3?)null;
        }

        private bool CanInteract(RopeLink link)
        {
            int local = _registry.LocalActor;
            // The local actor must be on the link, the link must not start at an anchor, and the
            // hand policy must allow holding at the local actor's current footing.
            return link.Contains(local)
                && !AnchorActors.IsAnchor(link.FirstActor)
                && _policy.CanHold(_actors.FootingOf(local));
        }

        private bool IsHeldLocally(RopeLink link)
        {
            return link.IsHeldBy(_registry.LocalActor);
        }

        private string PartnerNameOf(RopeLink link)
        {
            // Returns null when there is no room, or when the partner is not a player in it.
            Photon.Realtime.Player player = PhotonNetwork.CurrentRoom?.GetPlayer(link.Partner(_registry.LocalActor));
            return player?.NickName;
        }

        private void OnInteracted(RopeLink link)
        {
            RopeInteracted?.Invoke(link);
        }

        /// <summary>
        /// A free end clipped to a belt carabiner starts there; otherwise the
        /// actor's own rope point is used.
        /// </summary>
        private bool TryGetEnd(RopeLink link, int actor, bool held, out Vector3 point)
        {
            // Only a free end may come from a belt carabiner. A held end, or a free end with no
            // belt point, falls through to the actor's rope point.
            if (!held && _belts.TryGetRopePoint(link, actor, out point))
            {
                return true;
            }

            return _actors.TryGetRopePoint(actor, held, out point);
        }

        private Material RopeMaterial()
        {
            if (_material == null)
            {
                // Resolved once. Later changes to UseVanillaRopeMaterial do not replace the cached
                // material.
                _material = ResolveMaterial();
            }

            return _material;
        }

        private Material ResolveMaterial()
        {
            // The vanilla material is used only when the setting asks for it and the spool
            // supplies one. Otherwise a lit material in FallbackColor is built.
            Material source = _config.UseVanillaRopeMaterial.Value ? _spool.RopeMaterial : null;
            if (source == null)
            {
                return new Material(Shader.Find(FallbackShader)) { color = FallbackColor };
            }

            // A copy, so changing its cutoff leaves the spool's own material as it was.
            Material material = new Material(source);
            if (material.HasProperty(RopeCutoffProperty))
            {
                material.SetFloat(RopeCutoffProperty, FullCutoff);
            }

            return material;
        }
    }
}
