using System.Collections.Generic;
using UnityEngine;

namespace Velvinex.Plugin.Links
{
    // Game integration layer: characters are the boundary between this mod and the game, so their
    // Unity types stay here behind actor numbers and Vector3.
    public sealed class CharacterDirectory
    {
        private readonly Dictionary<int, Character> _byActor = new Dictionary<int, Character>();

        /// <summary>
        /// 0 stands for "no local character", the same value ActorOf gives for a view with no
        /// owner.
        /// </summary>
        public int LocalActor => Character.localCharacter == null ? 0 : ActorOf(Character.localCharacter);

        public void Refresh()
        {
            // Rebuilt from nothing each time, so characters that have left keep no entry.
            _byActor.Clear();
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null || character.isBot)
                    continue;
                int actor = ActorOf(character);
                // Characters whose view has no owner (actor 0) are never listed.
                if (actor != 0)
                    _byActor[actor] = character;
            }
        }

        public bool TryFind(int actor, out Character result)
        {
            // The null test also rejects characters that Unity destroyed after the last Refresh.
            return _byActor.TryGetValue(actor, out result) && result != null;
        }

        public static int ActorOf(Character character)
        {
            return character.photonView.Owner?.ActorNumber ?? 0;
        }

        public bool IsActive(Character character)
        {
            return !character.data.dead;
        }
    }
}
