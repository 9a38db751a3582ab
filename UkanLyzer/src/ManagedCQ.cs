using System;
using System.Collections.Generic;
using System.Numerics;

namespace UkanLyzer
{
    /// <summary>
    /// Constant-Q transform: per bin the magnitude of a Hann-windowed DFT at the bin's frequency over
    /// windowScale * Q * sampleRate / f samples. A Hann sum is three plain sums, at f and f -+ sampleRate / length,
    /// each taken as the difference of a running sum at the window's ends, so a sample costs the same for any hop.
    /// Column j is centred on input sample j * ColumnHop - Latency.
    /// </summary>
    public class ManagedCQ : IDisposable
    {
        public double[] BinFrequencies;
        public int ColumnHop;
        public int Latency;

        private readonly int[] len;
        private readonly Complex[,] rot, ph, sum;
        private readonly long[] nextStart, nextEnd, done;
        private readonly Queue<Complex[]>[] starts;
        private readonly List<double[]> pending = new List<double[]>();
        private long time, emitted;

        /// <param name="windowScale">Window length in nominal constant-Q lengths Q * sampleRate / f,
        /// Q = 1 / (2^(1/binsPerOctave) - 1); 2 puts the neighbouring bins on the Hann window's first zeros.</param>
        /// <param name="hopFraction">Column hop as a fraction of the shortest window; .5 overlaps the top bins'
        /// Hann windows by half, so they weigh every sample alike (112 samples, 2.5 ms, at 44.1 kHz).</param>
        public ManagedCQ(int sampleRate, double minFreq, double maxFreq, int binsPerOctave, double windowScale, double hopFraction)
        {
            int n = (int)Math.Round(binsPerOctave * Math.Log2(maxFreq / minFreq)) + 1;
            double q = windowScale / (Math.Pow(2, 1.0 / binsPerOctave) - 1);
            BinFrequencies = new double[n];
            len = new int[n];
            rot = new Complex[n, 3];
            ph = new Complex[n, 3];
            sum = new Complex[n, 3];
            nextStart = new long[n];
            nextEnd = new long[n];
            done = new long[n];
            starts = new Queue<Complex[]>[n];
            for (int k = 0; k < n; k++)
            {
                BinFrequencies[k] = minFreq * Math.Pow(2, (double)k / binsPerOctave);
                len[k] = 2 * (int)Math.Round(q * sampleRate / BinFrequencies[k] / 2);
                for (int i = 0; i < 3; i++)
                {
                    rot[k, i] = Complex.FromPolarCoordinates(1, -2 * Math.PI * (BinFrequencies[k] / sampleRate + (i - 1.0) / len[k]));
                    ph[k, i] = 1;
                }
                starts[k] = new Queue<Complex[]>();
                // All windows of a column share its centre, the centre of the longest window.
                nextStart[k] = (len[0] - len[k]) / 2;
                nextEnd[k] = nextStart[k] + len[k];
            }
            ColumnHop = (int)(hopFraction * len[n - 1]);
            // Column j is out once j + 1 hops of input are in.
            Latency = len[0] / 2 - ColumnHop + 1;
            Feed(new double[Latency + len[0] / 2]);
        }

        private void Feed(double[] x)
        {
            for (int k = 0; k < len.Length; k++)
            {
                Complex s0 = sum[k, 0], s1 = sum[k, 1], s2 = sum[k, 2], p0 = ph[k, 0], p1 = ph[k, 1], p2 = ph[k, 2];
                Complex r0 = rot[k, 0], r1 = rot[k, 1], r2 = rot[k, 2];
                long t = time;
                for (int i = 0; i < x.Length; i++, t++)
                {
                    if (t == nextStart[k])
                    {
                        starts[k].Enqueue(new[] { s0, s1, s2 });
                        nextStart[k] += ColumnHop;
                    }
                    if (t == nextEnd[k])
                    {
                        var a = starts[k].Dequeue();
                        // Hann = .5 - .25 e^(i2pi m/N) - .25 e^(-i2pi m/N), m counted from the window start t - N.
                        var e = Complex.FromPolarCoordinates(1, -2 * Math.PI * (t % len[k]) / len[k]);
                        var v = 0.5 * (s1 - a[1]) - 0.25 * (e * (s0 - a[0]) + Complex.Conjugate(e) * (s2 - a[2]));
                        var j = (int)(done[k]++ - emitted);
                        while (pending.Count <= j)
                            pending.Add(new double[len.Length]);
                        // A unit sine at the bin's frequency gives 1 in every bin.
                        pending[j][k] = 4 * v.Magnitude / len[k];
                        nextEnd[k] += ColumnHop;
                    }
                    s0 += x[i] * p0;
                    s1 += x[i] * p1;
                    s2 += x[i] * p2;
                    p0 *= r0;
                    p1 *= r1;
                    p2 *= r2;
                }
                sum[k, 0] = s0; sum[k, 1] = s1; sum[k, 2] = s2;
                ph[k, 0] = p0; ph[k, 1] = p1; ph[k, 2] = p2;
            }
            time += x.Length;
        }

        /// <summary>
        /// Takes a block of any length and returns the columns it completes, one per ColumnHop samples.
        /// </summary>
        public List<double[]> Process(double[] block)
        {
            Feed(block);
            // The longest window, bin 0, closes a column last.
            int c = (int)(done[0] - emitted);
            var ret = pending.GetRange(0, c);
            pending.RemoveRange(0, c);
            emitted += c;
            return ret;
        }

        /// <summary>
        /// Pushes zeros until every column centred on an input sample is out.
        /// </summary>
        public List<double[]> GetRemainingOutput()
        {
            return Process(new double[Latency + ColumnHop - 1]);
        }

        public void Dispose()
        {
        }
    }
}
