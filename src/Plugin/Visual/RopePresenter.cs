using System;
using System.Collections.Generic;
using System.Numerics;
using Velvinex.Core.Data;
using Velvinex.Core.Physics;
using Velvinex.Core.Visual;
using Velvinex.Plugin.Handling;
using Velvinex.Unity;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace Velvinex.Plugin.Visual
{
    /// <summary>
    /// The sagging, contact-aware rope for one link: a wrap path between the
    /// ends, a sagged target shape along it and a loose simulation relaxed
    /// toward that shape.
    /// </summary>
    public sealed class RopePresenter
    {
        private readonly RopeTubeView _view;
        private readonly RopeEndMask _mask;
        private readonly MeshRenderer _renderer;
        private readonly RopeWrapPath _path = new RopeWrapPath();
        private readonly RopeSag _sag = new RopeSag();
        private readonly RopeLooseness _loose = new RopeLooseness();

        private readonly List<System.Numerics.Vector3> _targets = new List<System.Numerics.Vector3>();
        private readonly List<float> _freedoms = new List<float>();
        private readonly List<float> _spacings = new List<float>();
        private readonly List<System.Numerics.Vector3> _renderPoints = new List<System.Numerics.Vector3>();

        public RopePresenter(RopeLink link, RopeTubeView view, MeshRenderer renderer, RopeInteractible interactible, RopeEndMask mask)
        {
            _mask = mask;
            Link = link;
            _view = view;
            _renderer = renderer;
            Interactible = interactible;
        }

        public RopeLink Link { get; }

        public RopeInteractible Interactible { get; }

        /// <summary>
        /// The wrap path the rope is built along.
        /// </summary>
        public RopeWrapPath Path => _path;

        /// <summary>Segments the last tick used; exposed for verification.</summary>
        public int SegmentCount => _targets.Count;

        /// <summary>Contacts the last tick wrapped; exposed for verification.</summary>
        public int ContactCount => _path.ContactCount;

        public IReadOnlyList<System.Numerics.Vector3> Points => _loose.Positions;

        public bool IsVisible => _renderer.isVisible;

        public void ChangeMaterial(Material material)
        {
            _view.ChangeMaterial(material);
        }

        /// <summary>
        /// Advances the simulation. Route plus sag is recomputed every tick,
        /// and the loose points are stepped toward that target; detail
        /// contacts are only used when asked for.
        /// </summary>
        public void Tick(Vector3 start, Vector3 end, RopeLengthState length, int segments, float deltaTime, float radius, IRopeObstacles obstacles, bool detailed)
        {
            // Re-enables the renderer that Hide turned off.
            _renderer.enabled = true;

            // The path must be updated first, because the sag below is built from it.
            _path.Update(start.ToNumerics(), end.ToNumerics(), length, radius, deltaTime, obstacles);

            Vector3 gravity = Physics.gravity;
            // A null obstacle set turns off the detail contacts for both the sag and the loose
            // step. The wrap path above always gets the obstacles.
            IRopeObstacles detail = detailed ? obstacles : null;

            // The sag takes only the direction of gravity; the loose step below takes gravity at
            // full strength.
            _sag.Build(_path, gravity.normalized.ToNumerics(), segments, radius, detail, _targets, _freedoms, _spacings);
            _loose.Step(_targets, _freedoms, _spacings, gravity.ToNumerics(), deltaTime, radius, detail);
        }

        /// <summary>
        /// Draws the simulated rope with leads to the live hand points added
        /// at either end, after masking both ends.
        /// </summary>
        public void Render(Vector3? startLead, Vector3? endLead, Vector3? startMask, Vector3? endMask)
        {
            // The points run from the start end to the end end: the start lead, then the simulated
            // points, then the end lead.
            _renderPoints.Clear();

            if (startLead.HasValue)
            {
                _renderPoints.Add(startLead.Value.ToNumerics());
            }

            _renderPoints.AddRange(_loose.Positions);

            if (endLead.HasValue)
            {
                _renderPoints.Add(endLead.Value.ToNumerics());
            }

            // Masking runs after the leads are added, so it acts on the full drawn line, leads
            // included.
            _mask.Apply(_renderPoints, startMask?.ToNumerics(), endMask?.ToNumerics());
            _view.Render(_renderPoints);
        }

        public void Hide()
        {
            _renderer.enabled = false;
            // Clearing the path and the loose points makes the next Tick start from nothing rather
            // than from the last shape.
            _path.Clear();
            _loose.Clear();
        }

        /// <summary>
        /// The rope's own span at an end, taken from the wrap path.
        /// </summary>
        public bool TrySpan(bool fromStart, out RopeSpan span)
        {
            return _path.TrySpan(fromStart, out span);
        }

        public void Destroy()
        {
            UnityEngine.Object.Destroy(_view.gameObject);
        }
    }
}
