/*
 * Keeps test dummies current and removes links to dummies that are gone. Every tick it refreshes
 * the dummies' grounding and unties the local actor's links to dummy actors that are no longer
 * placed. A key press toggles the dummies. If any are placed, it removes them all and unties their
 * links at once. Otherwise it casts from the camera against terrain up to PlaceReach and places a
 * ring of the configured count at the hit. A miss does nothing.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using Velvinex.Core.Data;
using Velvinex.Core.Links;
using Velvinex.Plugin.Links;
using UnityEngine;

namespace Velvinex.Plugin.Input
{
    // The test dummy key: places a ring of dummies where the player looks, or removes them. Links to
    // dummies that are gone are untied.
    public sealed class TestDummyInput
    {
        /// <summary>
        /// Longest distance, in world units, that the placement ray reaches from the camera.
        /// </summary>
        private const float PlaceReach = 30f;
        private readonly LinkRegistry _registry;
        private readonly TestDummies _dummies;
        private readonly KeyBinding _key;
        private readonly ConfigEntry<int> _count;
        private readonly ManualLogSource _log;
        /// <summary>
        /// Reused buffer. Links are collected first and untied after the loop, so the registry's
        /// links are not changed while they are being enumerated.
        /// </summary>
        private readonly List<RopeLink> _lost = new List<RopeLink>();

        public TestDummyInput(LinkRegistry registry, TestDummies dummies, KeyBinding key,
                              ConfigEntry<int> count, ManualLogSource log)
        {
            _registry = registry;
            _dummies = dummies;
            _key = key;
            _count = count;
            _log = log;
        }

        public void Tick(int actor, Transform view)
        {
            _dummies.Refresh();
            UntieMissing(actor);

            if (!_key.WasPressed)
                return;

            if (_dummies.Placed.Count > 0)
            {
                _dummies.RemoveAll();
                // Unties at once, without waiting for the next tick's pass.
                UntieMissing(actor);
                return;
            }

            if (!Physics.Raycast(view.position, view.forward, out RaycastHit hit, PlaceReach,
                                 (int)HelperFunctions.GetMask(HelperFunctions.LayerType.Terrain)))
                return;

            _dummies.PlaceRing(hit.point, _count.Value);
            _log.LogInfo($"{nameof(TestDummyInput)}: {_count.Value} dummies placed around {hit.point}");
        }

        private void UntieMissing(int actor)
        {
            _lost.Clear();
            foreach (RopeLink link in _registry.Links)
            {
                // Links that do not involve the local actor map to partner 0. IsDummy rejects 0,
                // since it is above FirstActor.
                int partner = link.Contains(actor) ? link.Partner(actor) : 0;
                // An actor in the dummy range with no placed dummy counts as lost.
                if (_dummies.IsDummy(partner) && !_dummies.TryGet(partner, out _))
                    _lost.Add(link);
            }
            foreach (RopeLink link in _lost)
                _registry.Untie(link);
        }
    }
}
