// Stand-in for Photon's wire types (ExitGames.Client.Photon): Hashtable (a missing key reads null),
// EventData and SendOptions.
using System.Collections;
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        /// <summary>Reading a key that is not there gives null, as in Photon.</summary>
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }

        /// <summary>
        /// Enumerates DictionaryEntry items, as Photon's Hashtable does. The items are a copy taken at
        /// the start, so a property write made by a callback while the room's table is being read does
        /// not break the loop (in Photon such writes only land later, when the server answers).
        /// </summary>
        public new IEnumerator<DictionaryEntry> GetEnumerator()
        {
            var entries = new List<DictionaryEntry>(Count);
            foreach (KeyValuePair<object, object> pair in (Dictionary<object, object>)this)
            {
                entries.Add(new DictionaryEntry(pair.Key, pair.Value));
            }

            return entries.GetEnumerator();
        }
    }

    /// <summary>An event raised by a player, as the receivers get it.</summary>
    public class EventData
    {
        internal EventData(byte code, object customData, int sender)
        {
            Code = code;
            CustomData = customData;
            Sender = sender;
        }

        public byte Code { get; }

        public object CustomData { get; }

        /// <summary>Actor number of the player who raised the event.</summary>
        public int Sender { get; }
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };

        public bool Reliability { get; set; }
    }
}
