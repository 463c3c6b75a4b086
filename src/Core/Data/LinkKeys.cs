/*
 * Builds and parses the string keys naming a rope link and each of its ends, plus a numeric pair
 * id. Every form puts the smaller actor first, so argument order never matters: Build(7, 3) and
 * Build(3, 7) both give "rkb.link.3_7". End keys append the end's actor after a dot. Parsing
 * returns false on a null key, a wrong prefix, a malformed pair, or two equal actors.
 */
using System;

namespace Velvinex.Core.Data
{
    public static class LinkKeys
    {
        public const string Prefix = "rkb.link.";
        public const string EndPrefix = "rkb.end.";
        private const char PairSeparator = '_';
        private const char ActorSeparator = '.';

        public static string Build(int firstActor, int secondActor)
            => Prefix + Pair(firstActor, secondActor);

        public static string BuildEnd(int firstActor, int secondActor, int endActor)
            => EndPrefix + Pair(firstActor, secondActor) + ActorSeparator + endActor;

        /// <summary>
        /// The smaller actor goes in the high 32 bits and the larger, cast to uint, in the low 32
        /// bits, so a negative value cannot sign-extend over the upper half; actors 3 and 7 give (3
        /// &lt;&lt; 32) | 7.
        /// </summary>
        public static long PairId(int firstActor, int secondActor)
        {
            int low = firstActor < secondActor ? firstActor : secondActor;
            int high = firstActor < secondActor ? secondActor : firstActor;
            return ((long)low << 32) | (uint)high;
        }

        public static bool TryParse(string key, out int firstActor, out int secondActor)
        {
            firstActor = 0;
            secondActor = 0;
            if (key == null || !key.StartsWith(Prefix))
                return false;
            return TryParsePair(key.Substring(Prefix.Length), out firstActor, out secondActor);
        }

        public static bool TryParseEnd(string key, out int firstActor, out int secondActor, out int endActor)
        {
            firstActor = 0;
            secondActor = 0;
            endActor = 0;
            if (key == null || !key.StartsWith(EndPrefix))
                return false;
            // The prefix is stripped first, so the only dot left separates the pair from the end
            // actor; negative actors such as anchors still parse, because '-' is not a separator.
            string[] parts = key.Substring(EndPrefix.Length).Split(ActorSeparator);
            if (parts.Length != 2 || !TryParsePair(parts[0], out firstActor, out secondActor))
                return false;
            // The end actor must be one of the pair, so "rkb.end.3_7.5" fails.
            return int.TryParse(parts[1], out endActor)
                && (endActor == firstActor || endActor == secondActor);
        }

        private static string Pair(int firstActor, int secondActor)
        {
            int low = firstActor < secondActor ? firstActor : secondActor;
            int high = firstActor < secondActor ? secondActor : firstActor;
            return low + "" + PairSeparator + high;
        }

        private static bool TryParsePair(string pair, out int firstActor, out int secondActor)
        {
            firstActor = 0;
            secondActor = 0;
            // Splitting on '_' must give exactly two parts, and the two actors must differ; the
            // order is not checked, so "7_3" also parses.
            string[] parts = pair.Split(PairSeparator);
            if (parts.Length != 2)
                return false;
            return int.TryParse(parts[0], out firstActor)
                && int.TryParse(parts[1], out secondActor)
                && firstActor != secondActor;
        }
    }
}
