/*
 * Owns the list of placed test dummies and numbers them downward from FirstActor, so their actor
 * numbers stay far below the positive player actors. PlaceRing spaces dummies evenly around a
 * centre and drops each one onto terrain found by a downward probe. RemoveAll destroys them and
 * empties the list. Lookups scan the list in order.
 */
using System.Collections.Generic;
using Velvinex.Plugin.Data;
using UnityEngine;

namespace Velvinex.Plugin.Links
{
    // The offline test targets, with actor numbers from FirstActor down.
    public sealed class TestDummies
    {
        /// <summary>
        /// IsDummy treats any actor at or below this as a dummy, whether or not it is placed.
        /// </summary>
        public const int FirstActor = -1000000;
        private const float RingRadius = 2.5f;
        private const float ProbeHeight = 3f;
        private const float ProbeDepth = 10f;
        private readonly List<TestDummy> _placed = new List<TestDummy>();

        public IReadOnlyList<TestDummy> Placed => _placed;

        public bool IsDummy(int actor)
        {
            return actor <= FirstActor;
        }

        public bool TryGet(int actor, out TestDummy dummy)
        {
            foreach (TestDummy candidate in _placed)
                if (candidate.Actor == actor)
                {
                    dummy = candidate;
                    return true;
                }
            dummy = null;
            return false;
        }

        public void Refresh()
        {
            foreach (TestDummy dummy in _placed)
                dummy.Refresh();
        }

        // `count` dummies evenly on a circle around `center`, each settled on the ground under it.
        public void PlaceRing(Vector3 center, int count)
        {
            int mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.Terrain);
            // A count of zero or less places nothing.
            for (int index = 0; index < count; index++)
            {
                // Angles step evenly around the circle. For example, a count of 4 gives 0, 90, 180
                // and 270 degrees.
                float angle = 2f * Mathf.PI * index / count;
                // A single dummy goes at the centre itself rather than on the circle.
                Vector3 at = count == 1
                    ? center
                    : center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * RingRadius;
                // The probe starts 3 units above the ring point and looks 10 units down, so it
                // finds ground from 3 units above to 7 below. On a miss, the ring point itself is
                // used.
                Vector3 ground = Physics.Raycast(at + Vector3.up * ProbeHeight, Vector3.down, out RaycastHit hit,
                                                 ProbeDepth, mask)
                    ? hit.point
                    : at;
                // Index 0 gets FirstActor, index 1 gets FirstActor - 1, and so on.
                var dummy = new TestDummy(FirstActor - index);
                dummy.Place(ground);
                _placed.Add(dummy);
            }
        }

        public void RemoveAll()
        {
            foreach (TestDummy dummy in _placed)
                dummy.Remove();
            _placed.Clear();
        }
    }
}
