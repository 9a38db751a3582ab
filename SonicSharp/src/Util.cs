using System;
using System.Linq;
using System.Security.Cryptography;

namespace SonicSharp
{
    /// <summary>
    /// Member order fixes each value, starting at FF as 0.
    /// </summary>
    public enum NetType { FF, TDNN, ELMAN, };
    /// <summary>
    /// Values start at SNNS as 0; reordering changes them.
    /// </summary>
    public enum NetFileType { SNNS, LASPP, };

    public static class Utils
    {
        /// <summary>
        /// Frequency of the equal-tempered step semitone above baseFreq; the program keeps plain
        /// equal temperament, so stretch changes nothing.
        /// </summary>
        public static double GetFrequency(double semitone, bool stretch, double baseFreq)
        {
            return baseFreq * Math.Pow(2, semitone / 12);
        }

        /// <summary>
        /// Rescales a frame in place to the range 0..1 that the note networks take: the square
        /// root first when sqrt is set (the "sqrt" frames of the network names, else "id"), then
        /// division by the frame's largest value (scale "s1").
        /// </summary>
        public static double[] FixRescale(double[] x, bool sqrt)
        {
            if (sqrt)
                x.Apply(Math.Sqrt);
            double max = x.Max();
            // The oscillator bank writes the smallest normal float (1.2e-38) in place of a zero
            // output; a frame of only such values stays near zero instead of reaching full scale.
            if (max > 1e-30)
                x.Multiply(1 / max);
            return x;
        }
    }
};
