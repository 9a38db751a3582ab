/*
 * Holds one firing record with timing, frequencies and a combined output value, ordered by
 * absolute sample index.
 */
using System;

namespace SonicSharp
{
    public class OscSimFiring : IComparable<OscSimFiring>, ICloneable
    {
        public int RelTimeInd { get; set; }
        public int AbsTimeInd { get; set; }
        public double OscGroupOutAndAmplitude { get; set; }
        public double OscGroupOutput { get; set; }
        public double Osc1Freq { get; set; }
        public double OscGroupFreq { get; set; }

        public int CompareTo(OscSimFiring other)
        {
            return this.AbsTimeInd.CompareTo(other.AbsTimeInd);
        }

        public object Clone()
        {
            // Shallow copy, which is independent of the original here because every property holds
            // an int or a double.
            return MemberwiseClone();
        }
    }
}
