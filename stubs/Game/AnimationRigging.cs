// Stand-in for Unity's Animation Rigging package (UnityEngine.Animations.Rigging), whose rig and
// two-bone IK constraints the game's character refs hold: each only keeps its weight.
using UnityEngine;

namespace UnityEngine.Animations.Rigging
{
    public class Rig : MonoBehaviour
    {
        private float _weight = 1f;

        /// <summary>Kept between 0 and 1, as in Unity.</summary>
        public float weight
        {
            get => _weight;
            set => _weight = Mathf.Clamp01(value);
        }
    }

    public class TwoBoneIKConstraint : MonoBehaviour
    {
        private float _weight = 1f;

        /// <summary>Kept between 0 and 1, as in Unity.</summary>
        public float weight
        {
            get => _weight;
            set => _weight = Mathf.Clamp01(value);
        }
    }
}
