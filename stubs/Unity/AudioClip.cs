// Stand-in for Unity's audio clips (UnityEngine.AudioClip): nothing is played; Create and SetData keep the
// samples.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private readonly float[] _data;

        private AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            this.name = name;
            samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
            _data = new float[lengthSamples * channels];
        }

        /// <summary>Sample frames per channel.</summary>
        public int samples { get; }

        public int channels { get; }

        public int frequency { get; }

        /// <summary>A silent clip of the given size; a size that is not positive makes no clip.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                Debug.LogError($"AudioClip.Create: bad size for {name}: {lengthSamples} samples, {channels} channels, {frequency} Hz");
                return null;
            }

            return new AudioClip(name, lengthSamples, channels, frequency);
        }

        /// <summary>
        /// Writes interleaved samples from the frame at offsetSamples on; data longer than the rest of
        /// the clip wraps round to its start.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++)
            {
                _data[(start + i) % _data.Length] = data[i];
            }

            return true;
        }
    }
}
