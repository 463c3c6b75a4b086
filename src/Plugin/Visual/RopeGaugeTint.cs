using System.Collections.Generic;
using Velvinex.Plugin.Links;
using UnityEngine;
using UnityEngine.UI;

namespace Velvinex.Plugin.Visual
{
    /// <summary>
    /// Tints the images of the rope gauge that use the gauge shader, keeping
    /// their original colours so the tint can be undone.
    /// </summary>
    public sealed class RopeGaugeTint
    {
        private const string GaugeShader = "Scouts/UI_Rope";

        private readonly List<UnityEngine.UI.Image> _images = new List<UnityEngine.UI.Image>();
        private readonly List<Color> _originals = new List<Color>();

        /// <summary>
        /// The gauge whose images are cached. Only a different gauge causes them to be collected
        /// again.
        /// </summary>
        private UI_Rope _rope;
        private bool _painted;

        /// <summary>
        /// Blends each gauge image from its original colour toward the given
        /// colour by the given strength.
        /// </summary>
        public void Paint(UI_Rope rope, Color color, float strength)
        {
            Collect(rope);
            for (int index = 0; index < _images.Count; index++)
            {
                // Strength 0 keeps the original colour and 1 gives the full colour. For example,
                // 0.5 lands halfway between them.
                Apply(_images[index], Color.Lerp(_originals[index], color, strength));
            }
            _painted = true;
        }

        public void Restore(UI_Rope rope)
        {
            // Nothing to undo, so the gauge is not even scanned.
            if (!_painted)
            {
                return;
            }

            Collect(rope);
            for (int index = 0; index < _images.Count; index++)
            {
                Apply(_images[index], _originals[index]);
            }

            _painted = false;
        }

        /// <summary>
        /// Gathers the gauge-shader images of a new gauge together with their
        /// current colours.
        /// </summary>
        private void Collect(UI_Rope rope)
        {
            // The originals are captured only when the gauge changes. Recollecting the same gauge
            // after painting would record the tinted colours as originals.
            if (_rope == rope)
            {
                return;
            }

            _rope = rope;
            _images.Clear();
            _originals.Clear();

            // Inactive images are included, so they are also tinted and restored.
            foreach (UnityEngine.UI.Image image in rope.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                if (image.material.shader.name != GaugeShader)
                {
                    continue;
                }

                _images.Add(image);
                _originals.Add(image.color);
            }
        }

        /// <summary>
        /// Changes the colour while leaving the image's current alpha as it is.
        /// </summary>
        private void Apply(UnityEngine.UI.Image image, Color color)
        {
            image.color = new Color(color.r, color.g, color.b, image.color.a);
        }
    }
}
