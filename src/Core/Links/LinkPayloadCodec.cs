/*
 * Serialises link and end updates to '|'-separated text with a leading version "1". A link payload
 * has five fields: version, tied flag, tie id, writer actor and sequence. An end payload has four:
 * version, tie id, held flag and reel. The key is not encoded; it is passed back in on decode. A
 * flag reads true only for exactly "1", so any other text reads as false rather than failing.
 */
using System.Globalization;
using Velvinex.Core.Data;

namespace Velvinex.Core.Links
{
    public sealed class LinkPayloadCodec
    {
        private const char Separator = '|';
        private const string Version = "1";
        private const string True = "1";
        private const string False = "0";
        private const int LinkParts = 5;
        private const int EndParts = 4;

        public string EncodeLink(LinkUpdate update)
        {
            // Writer 2, sequence 5, tied under tie id 8589934597 encodes as "1|1|8589934597|2|5".
            return string.Join(Separator.ToString(), Version, update.State.IsTied ? True : False,
                update.State.TieId.ToString(CultureInfo.InvariantCulture),
                update.WriterActor.ToString(CultureInfo.InvariantCulture),
                update.Sequence.ToString(CultureInfo.InvariantCulture));
        }

        public bool TryDecodeLink(string key, string payload, out LinkUpdate update)
        {
            update = default;
            string[] parts = payload?.Split(Separator);
            // A null payload, a wrong field count or another version fails, leaving update at its
            // default.
            if (parts == null || parts.Length != LinkParts || parts[0] != Version)
                return false;
            if (!long.TryParse(parts[2], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long tieId))
                return false;
            if (!int.TryParse(parts[3], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int writerActor))
                return false;
            if (!int.TryParse(parts[4], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int sequence))
                return false;
            update = new LinkUpdate(key,
                new LinkState(parts[1] == True, tieId), writerActor, sequence);
            return true;
        }

        public string EncodeEnd(EndState state)
        {
            return string.Join(Separator.ToString(), Version, state.TieId.ToString(CultureInfo.InvariantCulture),
                state.IsHeld ? True : False,
                state.Reel.ToString("R", CultureInfo.InvariantCulture));
        }

        public bool TryDecodeEnd(string key, string payload, out EndUpdate update)
        {
            update = default;
            string[] parts = payload?.Split(Separator);
            if (parts == null || parts.Length != EndParts || parts[0] != Version)
                return false;
            if (!long.TryParse(parts[1], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out long tieId))
                return false;
            // Reel is written with the round-trip format, so the received float matches the one
            // sent.
            if (!float.TryParse(parts[3], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out float reel))
                return false;
            update = new EndUpdate(key, new EndState(tieId, parts[2] == True, reel));
            return true;
        }
    }
}
