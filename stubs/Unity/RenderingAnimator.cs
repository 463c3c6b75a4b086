// Stand-in for Unity's Animator (UnityEngine.Animator): no animation is played; parameter values are
// held by their hash.
using System.Collections.Immutable;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        // Replaced, never changed in place, so a copy made by Instantiate keeps its own values.
        private ImmutableDictionary<int, float> _floats = ImmutableDictionary<int, float>.Empty;

        /// <summary>A stable hash of the name (32-bit FNV-1a), the same in every run.</summary>
        public static int StringToHash(string name)
        {
            unchecked
            {
                uint hash = 2166136261;
                foreach (char c in name ?? string.Empty)
                {
                    hash = (hash ^ c) * 16777619;
                }

                return (int)hash;
            }
        }

        public void SetFloat(int id, float value) => _floats = _floats.SetItem(id, value);
    }
}
