// Stand-in for Unity's textures and sprites (UnityEngine.Texture, Texture2D, ImageConversion, Sprite):
// no pixels are kept; LoadImage reads a PNG's size from its header, sprites hold their texture and rect.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
        public int width { get; internal set; }

        public int height { get; internal set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly bool _mipChain;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            format = textureFormat;
            _mipChain = mipChain;
            Resize(width, height);
        }

        public TextureFormat format { get; }

        /// <summary>With a mip chain, one level per halving down to 1×1; otherwise one.</summary>
        public int mipmapCount { get; private set; }

        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            int levels = 1;
            for (int size = Math.Max(newWidth, newHeight); _mipChain && size > 1; size /= 2) levels++;
            mipmapCount = levels;
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private const int HeaderLength = 8 + 4 + 4 + 8;

        /// <summary>
        /// Resizes the texture to the PNG's width and height, read from its IHDR chunk. Data that is
        /// not a PNG leaves the texture as it was and gives false.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < HeaderLength) return false;
            for (int i = 0; i < PngSignature.Length; i++)
                if (data[i] != PngSignature[i]) return false;
            // The first chunk must be IHDR: its length, its type, then width and height big-endian.
            if (data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;

            int width = BigEndian(data, 16);
            int height = BigEndian(data, 20);
            if (width <= 0 || height <= 0) return false;
            tex.Resize(width, height);
            return true;
        }

        private static int BigEndian(byte[] data, int offset) =>
            (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }

    public sealed class Sprite : Object
    {
        private Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            this.texture = texture;
            this.rect = rect;
            this.pivot = pivot;
            this.pixelsPerUnit = pixelsPerUnit;
        }

        public Texture2D texture { get; }

        public Rect rect { get; }

        /// <summary>In pixels from the rect's bottom-left corner, as Unity gives it.</summary>
        public Vector2 pivot { get; }

        public float pixelsPerUnit { get; }

        /// <summary>The pivot is given normalised; a rect outside the texture makes no sprite.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture == null)
            {
                Debug.LogError("Sprite.Create: texture is null");
                return null;
            }

            if (rect.x < 0f || rect.y < 0f || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError($"Sprite.Create: rect {rect} lies outside the {texture.width}×{texture.height} texture");
                return null;
            }

            return new Sprite(texture, rect, new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit);
        }
    }
}
