/*
 * A Unity component that lets a rope be aimed at, hovered and used through IInteractible.
 * Initialize must run before any query, because the interaction check, prompt text and partner
 * name all call the delegates it stores for the link. Interact only raises Interacted with the
 * link, and hovering highlights the tube view. Center reports the last point given to Aim, not the
 * transform position.
 */
using System;
using Velvinex.Core.Data;
using Velvinex.Plugin.Data;
using Velvinex.Unity;
using UnityEngine;

namespace Velvinex.Plugin.Handling {
    public sealed class RopeInteractible : MonoBehaviour, IInteractible {
        private RopeLink _link;
        private RopeTubeView _view;
        private Func<RopeLink, bool> _canInteract;
        private Func<RopeLink, bool> _isHeldLocally;
        private Func<RopeLink, string> _partnerName;

        public event Action<RopeLink> Interacted;

        /// <summary>
        /// Stays white until Paint is called.
        /// </summary>
        public Color Color { get; private set; } = Color.white;
        public Vector3 AimPoint { get; private set; }
        public string PartnerName => _partnerName(_link);

        public void Initialize(RopeLink link, RopeTubeView view, Func<RopeLink, bool> canInteract, Func<RopeLink, bool> isHeldLocally, Func<RopeLink, string> partnerName) {
            _link = link;
            _view = view;
            _canInteract = canInteract;
            _isHeldLocally = isHeldLocally;
            _partnerName = partnerName;
        }

        public void Paint(Color color) => Color = color;
        public void Aim(Vector3 point) => AimPoint = point;
        public bool IsInteractible(Character interactor) => _canInteract(_link);
        public void Interact(Character interactor) => Interacted?.Invoke(_link);
        public void HoverEnter() => _view.Highlight();
        public void HoverExit() => _view.Unhighlight();
        public Vector3 Center() => AimPoint;
        public Transform GetTransform() => transform;
        public string GetInteractionText() => _isHeldLocally(_link) ? PelrirexTexts.Release : PelrirexTexts.Grab;
        public string GetName() => PelrirexTexts.RopeName;
    }
}
