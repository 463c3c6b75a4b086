/*
 * Builds and caches tinted copies of a rope material, one per requested colour, shifting hue and
 * optionally saturation while keeping each colour's brightness and alpha. The base colour takes
 * the requested hue and saturation. Each accent colour takes only the hue and keeps its own
 * saturation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Velvinex.Plugin.Visual
{
    /// <summary>
    /// Copies of the vanilla rope material tinted by the link's rope colour,
    /// kept one per colour: the vanilla material is shared, so recolouring it
    /// would repaint every rope that uses it.
    /// </summary>
    public sealed class RopeRecolor
    {
        private static readonly int BaseColorProperty = Shader.PropertyToID("_BaseColor");

        private static readonly int[] AccentProperties =
        {
            Shader.PropertyToID("_Color1"),
            Shader.PropertyToID("_Color2"),
            Shader.PropertyToID("_Color3"),
        };

        /// <summary>
        /// Keyed by colour alone, so the source and strength passed when a colour is first
        /// requested stay with it on later calls.
        /// </summary>
        private readonly Dictionary<Color, Material> _materials = new Dictionary<Color, Material>();

        public Material For(Material source, Color color, float strength)
        {
            if (_materials.TryGetValue(color, out Material material))
            {
                return material;
            }

            material = new Material(source);

            // Only the requested colour's hue and saturation are used. Its value is discarded so
            // each property keeps its own brightness.
            Color.RGBToHSV(color, out float hue, out float saturation, out _);
            if (material.HasProperty(BaseColorProperty))
            {
                Paint(material, BaseColorProperty, hue, saturation, strength);
            }

            foreach (int property in AccentProperties)
            {
                if (material.HasProperty(property))
                {
                    Paint(material, property, hue, null, strength);
                }
            }

            _materials.Add(color, material);
            return material;
        }

        private void Paint(Material material, int property, float hue, float? saturation, float strength)
        {
            Color authored = material.GetColor(property);
            Color.RGBToHSV(authored, out _, out float authoredSaturation, out float value);
            // With an authored red (1,0,0) and a requested pure blue, the tinted base colour is
            // (0,0,1). At strength 0.5, the lerp below stores (0.5,0,0.5) with the authored alpha.
            Color tinted = Color.HSVToRGB(hue, saturation ?? authoredSaturation, value);
            tinted.a = authored.a;

            material.SetColor(property, Color.Lerp(authored, tinted, strength));
        }
    }
}
