/*
 * Small array helpers for the signal code: element-wise arithmetic, mapping, filling, dot product,
 * gathering by index and conversion of magnitudes to a floored decibel scale. Methods whose names
 * end in C write into a new array and leave their inputs unchanged. Apply, Multiply, Add, Subtract
 * and Fill overwrite the array they are given, and all of these except Fill return that same array
 * so calls can chain. Two-array methods loop over the first array's length, so a shorter second
 * array raises IndexOutOfRangeException and extra entries in a longer one are ignored.
 */
using System;
using System.Linq;

namespace SonicSharp
{
    public static class ArrayUtils
    {
        /// <summary>
        /// Builds a new array holding size copies of val; for a reference type every slot points to
        /// the same object.
        /// </summary>
        public static T[] Create<T>(int size, T val)
        {
            return Enumerable.Repeat(val, size).ToArray();
        }

        public static T[] Apply<T>(this T[] arr, System.Func<T, T> act)
        {
            for (int i = 0; i < arr.Length; i++)
                arr[i] = act(arr[i]);
            return arr;
        }
        /// <summary>
        /// Like the one-argument form, but act also receives the element's index, so (x, i) =&gt; x
        /// * i turns {5, 5, 5} into {0, 5, 10}.
        /// </summary>
        public static T[] Apply<T>(this T[] arr, System.Func<T, int,T> act)
        {
            for (int i = 0; i < arr.Length; i++)
                arr[i] = act(arr[i],i);
            return arr;
        }

        public static double[] Multiply(this double[] arr, double val)
        {
            for (int i = 0; i < arr.Length; i++)
                arr[i] *= val;
            return arr;
        }
        public static double[] Add(this double[] arr, double val)
        {
            for (int i = 0; i < arr.Length; i++)
                arr[i] += val;
            return arr;
        }
        public static double[] Add(this double[] arr, double[] val)
        {
            for (int i = 0; i < arr.Length; i++)
                arr[i] += val[i];
            return arr;
        }

        /// <summary>
        /// A length mismatch is only written to standard error; the product still runs over
        /// rhs.Length.
        /// </summary>
        public static double[] MultiplyC(this double[] rhs, double[] lhs)
        {
            if (rhs.Length != lhs.Length)
                Console.Error.WriteLine("Arrays with different length");
            var ret = new double[rhs.Length];

            for (int i = 0; i < rhs.Length; i++)
            {
                ret[i] = rhs[i] * lhs[i];
            }

            return ret;
        }
        public static double[] MultiplyC(double[] lhs, double rhs)
        {
            var ret = new double[lhs.Length];

            for (int i = 0; i < lhs.Length; i++)
            {
                ret[i] = lhs[i] * rhs;
            }

            return ret;
        }
        public static double[] AddC(double[] rhs, double[] lhs)
        {
            if (rhs.Length != lhs.Length)
                Console.Error.WriteLine("Arrays with different length");
            var ret = new double[rhs.Length];

            for (int i = 0; i < rhs.Length; i++)
            {
                ret[i] = rhs[i] + lhs[i];
            }

            return ret;
        }


        internal static void Fill<T>(T[] arr, T p)
        {
            for (int i = 0; i < arr.Length; i++)
            {
                arr[i] = p;
            }
        }

        /// <summary>
        /// Writes p into the first len slots only; a len above arr.Length throws.
        /// </summary>
        internal static void Fill<T>(T[] arr, T p, int len)
        {
            for (int i = 0; i < len; i++)
            {
                arr[i] = p;
            }
        }

        internal static double[] SubtractC(double[] p1, double[] p2)
        {
            var ret = new double[p1.Length];
            for (int i = 0; i < p1.Length; i++)
            {
                ret[i] = p1[i] - p2[i];
            }
            return ret;
        }

        internal static double Dot(this double[] p1, double[] p2)
        {
            double ret = 0;

            for (int i = 0; i < p1.Length; i++)
            {
                ret += p1[i] * p2[i];
            }

            return ret;
        }
        internal static double[] Subtract(this double[] p1, double[] p2)
        {
            for (int i = 0; i < p1.Length; i++)
            {
                p1[i] = p1[i] - p2[i];
            }
            return p1;
        }

        /// <summary>
        /// Converts amplitudes to dB on a copy and floors them at threshInDb: with a threshold of
        /// -75, 0.1 gives -20 and 0.0001 gives -80, which is stored as -75. Adding double.Epsilon
        /// keeps Log10 finite for a zero amplitude, which then lands on the threshold.
        /// </summary>
        internal static double[] ToDbAndTresholdC(double[] amps, double threshInDb)
        {
            double[] ret = (double[])amps.Clone();
            ret.Apply(x => Math.Max(20 * Math.Log10(x + double.Epsilon), threshInDb));
            return ret;
        }

        /// <summary>
        /// Gathers source elements in the order given by indices; a repeated index copies the same
        /// element again, and the result length equals indices.Length.
        /// </summary>
        public static TSource[] TakeC<TSource>(this TSource[] source, int[] indices)
        {
            TSource[] ret = new TSource[indices.Length];
            for (int i = 0; i < indices.Length; i++)
            {
                ret[i] = source[indices[i]];
            }
            return ret;
        }
    }
}
