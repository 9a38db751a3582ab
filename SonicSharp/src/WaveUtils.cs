/*
 * Loads a whole WAV file into memory through NAudio and keeps only the first channel's samples.
 */
using System;
using NAudio.Wave;

namespace SonicSharp
{
    public static class WaveUtils
    {
        /// <summary>
        /// Reads a WAV file as float samples of its first channel, with its sample rate.
        /// </summary>
        public static Tuple<float[], int> ReadWaveToMemory(string path)
        {
            using (var reader = new WaveFileReader(path))
            {
                var provider = reader.ToSampleProvider();
                int channels = provider.WaveFormat.Channels;
                var all = new float[reader.SampleCount * channels];
                int read = 0, n;
                // Read can return fewer samples than asked, so the loop repeats until it returns
                // 0, and read holds every interleaved sample obtained.
                while ((n = provider.Read(all, read, all.Length - read)) > 0)
                    read += n;
                // Integer division drops a trailing partial frame, and i * channels picks channel
                // 0 of frame i.
                var samples = new float[read / channels];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = all[i * channels];
                return Tuple.Create(samples, provider.WaveFormat.SampleRate);
            }
        }
    }
}
