/*
 * Holds one firing of a group's oscillator 0, with its timing, frequencies and outputs, and orders
 * firings by absolute sample index so lists can be sorted in time.
 */
using System;

namespace SonicSharp
{
    public class OscGroupFiring: IComparable<OscGroupFiring>
    {
        public int RelTimeInd { get; set; }
        public int AbsTimeInd { get; set; }
        public double AbsTime { get; set; }
        public double Osc1Output { get; set; }
        public double OscGroupOutput { get; set; }
        public double Osc1Freq { get; set; }
        public double OscGroupFreq { get; set; }

        public int CompareTo(OscGroupFiring other)
        {
            return this.AbsTimeInd.CompareTo(other.AbsTimeInd);
        }
    }
}
