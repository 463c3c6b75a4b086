/*
 * Gathers the partners each actor came untied from and reports them as one line per actor on
 * Flush, and announces host changes to tying and safety hooks straight away. Each report goes to
 * the BepInEx log in plain English. It also goes to the connection feed as a coloured line
 * prefixed "[Rope Carabiner]", when PelrirexHooks exposes that feed. Untied only gathers; Clear
 * drops what was gathered without reporting it.
 */
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using Photon.Pun;
using Velvinex.Plugin.Data;
using Velvinex.Plugin.Patches;

namespace Velvinex.Plugin.Visual
{
    /// <summary>
    /// Reports untied ropes and the host's carabiner settings, both to the
    /// log and to the connection feed.
    /// </summary>
    public sealed class RopeEventLog
    {
        private const string Separator = ", ";
        private const string ColorEnd = "</color>";

        private readonly ManualLogSource _log;
        /// <summary>
        /// Partner lists by actor number. Entries stay in the dictionary after Flush or Clear and
        /// only their lists are emptied, so an actor seen before reuses its list.
        /// </summary>
        private readonly Dictionary<int, List<int>> _untied = new Dictionary<int, List<int>>();
        /// <summary>
        /// Reused by Post for each actor. _names carries colour tags for the feed, and _plainNames
        /// holds the bare names for the log.
        /// </summary>
        private readonly StringBuilder _names = new StringBuilder();
        private readonly StringBuilder _plainNames = new StringBuilder();

        public RopeEventLog(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>
        /// Records one disconnect; the partners accumulate into a single
        /// message at <see cref="Flush"/>, so a rope wrapping several
        /// players reports once rather than once per player.
        /// </summary>
        public void Untied(int actor, int partner)
        {
            if (!_untied.TryGetValue(actor, out List<int> partners))
            {
                partners = new List<int>();
                _untied.Add(actor, partners);
            }

            // A partner recorded twice before a flush is listed once.
            if (!partners.Contains(partner))
            {
                partners.Add(partner);
            }
        }

        public void TiesChanged(bool locked)
        {
            // Tying counts as allowed when not locked, so the feed line takes the joined colour
            // when allowed and the left colour when forbidden.
            Announce(
                !locked,
                locked ? PelrirexTexts.TiesForbidden : PelrirexTexts.TiesAllowed,
                locked ? "tying and untying disabled" : "tying and untying allowed");
        }

        public void HooksChanged(bool allowed)
        {
            Announce(
                allowed,
                allowed ? PelrirexTexts.HooksAllowed : PelrirexTexts.HooksForbidden,
                allowed ? "safety hooks allowed" : "safety hooks disabled");
        }

        /// <summary>
        /// Reports the disconnects gathered since the last flush and clears them.
        /// </summary>
        public void Flush()
        {
            foreach (KeyValuePair<int, List<int>> entry in _untied)
            {
                // Actors whose lists were emptied by an earlier Flush or Clear post nothing.
                if (entry.Value.Count > 0)
                {
                    Post(entry.Key, entry.Value);
                }

                entry.Value.Clear();
            }
        }

        /// <summary>
        /// Discards the gathered disconnects without reporting them.
        /// </summary>
        public void Clear()
        {
            foreach (List<int> partners in _untied.Values)
            {
                partners.Clear();
            }
        }

        private void Announce(bool allowed, string text, string english)
        {
            _log.LogInfo($"{nameof(RopeEventLog)}: host: {english}");

            PlayerConnectionLog feed = PelrirexHooks.ConnectionLog;
            if (feed != null)
            {
                // The colour tag is closed by ColorEnd after the text, so the whole line shares
                // one colour.
                feed.AddMessage(feed.GetColorTag(allowed ? feed.joinedColor : feed.leftColor)
                    + "[Rope Carabiner] " + text + ColorEnd);
            }
        }

        private void Post(int actor, List<int> partners)
        {
            PlayerConnectionLog feed = PelrirexHooks.ConnectionLog;
            // Without a feed the highlight is empty, and only the plain names are used, for the
            // log.
            string highlight = feed != null ? feed.GetColorTag(feed.userColor) : string.Empty;

            _names.Clear();
            _plainNames.Clear();
            foreach (int partner in partners)
            {
                // A separator goes between names, never before the first: partners 4 and 7 named A
                // and B give "A, B".
                if (_plainNames.Length > 0)
                {
                    _names.Append(Separator);
                    _plainNames.Append(Separator);
                }

                string name = NameOf(partner);
                _names.Append(highlight).Append(name).Append(ColorEnd);
                _plainNames.Append(name);
            }

            // The log line is written whether or not a feed exists.
            _log.LogInfo($"{nameof(RopeEventLog)}: {NameOf(actor)} untied from {_plainNames}");

            if (feed == null)
            {
                return;
            }

            // The format string is picked by the number of partners. The actor's highlighted name
            // goes in as argument 0 and the joined, highlighted partner names as argument 1.
            string message = string.Format(PelrirexTexts.UntiedFrom(partners.Count), highlight + NameOf(actor) + ColorEnd, _names);
            feed.AddMessage(feed.GetColorTag(feed.leftColor) + "[Rope Carabiner] " + message + ColorEnd);
        }

        private string NameOf(int actor)
        {
            // Falls back to the actor number as text when there is no room, no player with that
            // number, or no nickname.
            return PhotonNetwork.CurrentRoom?.GetPlayer(actor)?.NickName ?? actor.ToString();
        }
    }
}
