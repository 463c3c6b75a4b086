// Stand-in for Unity's colour type (UnityEngine.Color): RGBA floats, Lerp and the HSV conversions;
// == compares within 1e-5 as Unity does.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b)
            : this(r, g, b, 1f)
        {
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);

        public static Color black => new Color(0f, 0f, 0f, 1f);

        public static Color clear => new Color(0f, 0f, 0f, 0f);

        /// <summary>Blends every channel, alpha too, with t clamped to [0, 1].</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(
                a.r + (b.r - a.r) * t,
                a.g + (b.g - a.g) * t,
                a.b + (b.b - a.b) * t,
                a.a + (b.a - a.a) * t);
        }

        /// <summary>Hue, saturation and value, each in [0, 1]; alpha is not read.</summary>
        public static void RGBToHSV(Color rgbColor, out float H, out float S, out float V)
        {
            float max = MathF.Max(rgbColor.r, MathF.Max(rgbColor.g, rgbColor.b));
            float min = MathF.Min(rgbColor.r, MathF.Min(rgbColor.g, rgbColor.b));
            float delta = max - min;
            V = max;
            S = max > 0f ? delta / max : 0f;
            if (delta <= 0f)
            {
                H = 0f;
                return;
            }

            float sector;
            if (max == rgbColor.r)
            {
                sector = (rgbColor.g - rgbColor.b) / delta;
            }
            else if (max == rgbColor.g)
            {
                sector = (rgbColor.b - rgbColor.r) / delta + 2f;
            }
            else
            {
                sector = (rgbColor.r - rgbColor.g) / delta + 4f;
            }

            H = sector / 6f;
            if (H < 0f)
            {
                H += 1f;
            }
        }

        /// <summary>An opaque colour from hue, saturation and value in [0, 1].</summary>
        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S <= 0f)
            {
                return new Color(V, V, V);
            }

            float scaled = (H - MathF.Floor(H)) * 6f;
            int sector = (int)MathF.Floor(scaled) % 6;
            float fraction = scaled - MathF.Floor(scaled);
            float low = V * (1f - S);
            float falling = V * (1f - S * fraction);
            float rising = V * (1f - S * (1f - fraction));
            return sector switch
            {
                0 => new Color(V, rising, low),
                1 => new Color(falling, V, low),
                2 => new Color(low, V, rising),
                3 => new Color(low, falling, V),
                4 => new Color(rising, low, V),
                _ => new Color(V, low, falling),
            };
        }

        public static bool operator ==(Color lhs, Color rhs) =>
            new Vector4(lhs.r, lhs.g, lhs.b, lhs.a) == new Vector4(rhs.r, rhs.g, rhs.b, rhs.a);

        public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);

        public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);

        public override bool Equals(object other) => other is Color c && Equals(c);

        /// <summary>
        /// HashCode.Combine is seeded per process, so hash values change between runs; Unity
        /// derives them from the channels alone.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }
}
