using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using UnityEngine;

namespace Velvinex.Plugin.Data;

/// <summary>
/// Reads an uncompressed RIFF/WAVE file (integer PCM of 8, 16, 24 or 32 bits, any channel
/// count) into an AudioClip.
/// </summary>
public sealed class WavReader
{
    private const string RiffTag = "RIFF";
    private const string WaveTag = "WAVE";
    private const string FormatTag = "fmt ";
    private const string DataTag = "data";
    private const int HeaderSize = 12;
    private const int ChunkHeaderSize = 8;
    private const int FormatSize = 16;
    private const int PcmFormat = 1;

    public AudioClip Read(byte[] bytes, string name)
    {
        if (bytes.Length < HeaderSize || Tag(bytes, 0) != RiffTag || Tag(bytes, 8) != WaveTag)
            throw new InvalidDataException($"{nameof(WavReader)}: {name} is not a RIFF/WAVE file");

        int channels = 0;
        int frequency = 0;
        int bits = 0;
        int blockAlign = 0;
        int dataStart = -1;
        int dataLength = 0;
        var offset = HeaderSize;
        // Chunks other than the format and the samples, such as LIST, are skipped.
        while (offset + ChunkHeaderSize <= bytes.Length)
        {
            var tag = Tag(bytes, offset);
            var size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4)),
                (uint)(bytes.Length - offset - ChunkHeaderSize));
            var body = offset + ChunkHeaderSize;
            if (tag == FormatTag && size >= FormatSize)
            {
                if (BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body)) != PcmFormat)
                    throw new InvalidDataException($"{nameof(WavReader)}: {name} is not integer PCM");
                channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body + 2));
                frequency = (int)BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(body + 4));
                blockAlign = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body + 12));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body + 14));
            }
            else if (tag == DataTag)
            {
                dataStart = body;
                dataLength = size;
            }
            // A chunk of odd size is followed by one pad byte.
            offset = body + size + (size & 1);
        }

        var width = bits / 8;
        if (dataStart < 0 || channels <= 0 || frequency <= 0 || bits % 8 != 0 || width < 1 || width > 4
            || blockAlign != width * channels || dataLength < blockAlign)
            throw new InvalidDataException($"{nameof(WavReader)}: {name} has no usable format or samples");

        // A trailing partial frame is dropped.
        var frames = dataLength / blockAlign;
        var samples = new float[frames * channels];
        for (var i = 0; i < samples.Length; i++)
        {
            samples[i] = Sample(bytes, dataStart + i * width, width);
        }

        var clip = AudioClip.Create(name, frames, channels, frequency, false);
        clip.SetData(samples, 0);
        return clip;
    }

    /// <summary>
    /// 8-bit samples are unsigned around 128; wider ones are signed little-endian. All scale to
    /// -1..1.
    /// </summary>
    private float Sample(byte[] bytes, int at, int width)
    {
        switch (width)
        {
            case 1:
                return (bytes[at] - 128) / 128f;
            case 2:
                return BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(at)) / 32768f;
            case 3:
                // The third byte is shifted to the top, then back down, to carry its sign.
                return ((bytes[at] << 8 | bytes[at + 1] << 16 | bytes[at + 2] << 24) >> 8) / 8388608f;
            default:
                return BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(at)) / 2147483648f;
        }
    }

    private string Tag(byte[] bytes, int at)
    {
        return Encoding.ASCII.GetString(bytes, at, 4);
    }
}
