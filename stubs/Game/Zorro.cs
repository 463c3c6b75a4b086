// Stand-in for the game's Zorro.Core library: Optionable<T> (a value that may be absent) and
// SingletonAsset<T> (one shared asset of a type, made on first use).
using UnityEngine;

namespace Zorro.Core
{
    public readonly struct Optionable<T>
    {
        private readonly bool _hasValue;
        private readonly T _value;

        private Optionable(T value)
        {
            _hasValue = true;
            _value = value;
        }

        public static Optionable<T> None => default;

        public bool IsSome => _hasValue;

        /// <summary>The value held; default(T) for None.</summary>
        public T Value => _value;
    }

    public class SingletonAsset<T> : ScriptableObject where T : ScriptableObject
    {
        private static T _instance;

        /// <summary>The one asset of this type, created the first time it is asked for.</summary>
        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = CreateInstance<T>();
                }

                return _instance;
            }
        }
    }
}
