/*
 * Holds a timed onset with strengths and a note number. Equality, hashing and ordering all use
 * only the note number, so onsets of one note at different times compare equal.
 */
using System;

namespace SonicSharp
{
    public class PtOnset:IComparable<PtOnset>
    {
	    public double Time { get; set; }
	    public double strength;
	    public double attackStrength;
	    public int noteNumber;

		public override int GetHashCode()
		{
			return noteNumber;
		}

		public override bool Equals(object obj)
		{
			var other = obj as PtOnset;
			if (other == null)
				return false;
			return noteNumber == other.noteNumber;
		}

		public int CompareTo(PtOnset other) {
			if (other == null)
				return 1;

			return noteNumber.CompareTo(other.noteNumber);
		}
    }
}
