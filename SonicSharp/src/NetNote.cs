/*
 * Holds per-note analysis data for a note number; members marked DataMember are serialized by
 * DataContractSerializer and the others are left out. The constructor turns the note number into a
 * frequency, maps its in-range harmonics and subharmonics to their nearest bins in global
 * frequency tables, and derives a class from how many of each it found. Ordering, equality and
 * hashing use the note number alone. Clone deep-copies the onset arrays, and GetValue returns
 * named features whose array positions are offset by the subharmonic count.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace SonicSharp
{
    [DataContract]
    public class NetNote : IComparable<NetNote>, System.ICloneable
    {        
        #region Public members

        [DataMember]
        public int NoteNumber { get; set; }
        [DataMember]
        public double Length;
        [DataMember]
        public double OnsetTime { get; set; }

        [DataMember]
        public double maxAmpDifTime;
        [DataMember]
        public double first4FFTFactor;
        [DataMember]
        public double corr4FFTFactor;
        [DataMember]
        public double netOnsetTime;
        [DataMember]
        public double netOffsetTime;
        [DataMember]
        public double frequency;
        [DataMember]
        public double netAct { get; set; }
        // MLHack
        [DataMember]
        public double NoteProbability { get; set; }


        // MLHack start
        public double[] OnsetCqtDbDif;
        public double[] OnsetCorrectedCqtDbDif;

        [DataMember]
        public double[] MaxOnsDiff;
        [DataMember]
        public double[] OnsDiff;

        public double[] MaxOnsetCQTDb;
        public double[] ptOnsetAttackStrength;
        public double[] ptOnsetStrength;
        public double[] ptOnsetAAttackStrength;
        public double[] ptOnsetAStrength;
        public double[] ptOnsetTimes;

        public int[] CQTPIdx;

        public int[] CQTPSubIdx;

        public int[] LmsPIdx;

        public int[] OnsetErbPIdx;

        [DataMember]
        public int DiffClass;
        // MLHack end

        #endregion
        #region Constructors

        public override string ToString()
        {
            return String.Format("{0} {1} {2} {3}", NoteNumber, OnsetTime, Length, maxAmpDifTime);
        }
        // MLHack
        public NetNote(int nnn)
        {
            NoteNumber = nnn;
            // -1 marks the offset, length and network activation as not yet set.
            netOffsetTime = -1;
            Length = -1;
            netAct = -1;

            // MLHack
            if (Globals.ErbFilterNoteFreqScale == null)
                return;
            // Reached only when the global scales exist; otherwise every index array stays null
            // and DiffClass stays 0.
            var indxs = new System.Collections.Generic.List<int>();
            var oIndxs = new System.Collections.Generic.List<int>();
            var cIndxs = new System.Collections.Generic.List<int>();
            var lIndxs = new System.Collections.Generic.List<int>();

            // Check which harmonics (at most 4) are in bounds, i.e. 80-6000Hz.
            double baseFreq = 27.5 * Math.Pow(2, nnn / 12.0);
            // Note 0 is 27.5 Hz and each step is a semitone; for example, note 36 is 220 Hz, whose
            // harmonics 220, 440, 660 and 880 Hz all pass, so the loop stops after four of the ten
            // tries.
            for (var i = 1; i <= 10 && indxs.Count < 4; i++)
            {
                var noteFreq = baseFreq * i;
                
                {
                    // Each table gets the index of the bin closest to the harmonic, and because
                    // OrderBy is stable a tie goes to the lower index; the ErbFilterNoteFreqScale
                    // list only counts the harmonics found.
                    if (noteFreq >= 80 && noteFreq <= 6000)
                    {
                        // Segregate the indexes for different tables (with different value sets).
                        indxs.Add(Globals.ErbFilterNoteFreqScale.Select((x, j) => new { v = Math.Abs(x - noteFreq), ix = j }).OrderBy(x => x.v).First().ix);
                        oIndxs.Add(Globals.OnsetErbFreqScale.Select((x, j) => new { v = Math.Abs(x - noteFreq), ix = j }).OrderBy(x => x.v).First().ix);
                        cIndxs.Add(Globals.CqtFreqScale.Select((x, j) => new { v = Math.Abs(x - noteFreq), ix = j }).OrderBy(x => x.v).First().ix);
                        lIndxs.Add(Globals.LmsFreqScale.Select((x, j) => new { v = Math.Abs(x - noteFreq), ix = j }).OrderBy(x => x.v).First().ix);
                    }
                }
            }
            // MLHack
            OnsetErbPIdx = oIndxs.ToArray();
            CQTPIdx = cIndxs.ToArray();
            LmsPIdx = lIndxs.ToArray();

            cIndxs.Clear();
            // Now check 1/2nd, 1/3rd and 1/4th subharmonic and check their bounds.
            for (var i = 4; i >= 2; i--)
            {
                // Runs from 1/4 up to 1/2, so CQTPSubIdx lists the lowest subharmonic first; for
                // 220 Hz only 110 Hz is kept, since 55 and 73.3 Hz fall below 80.
                var noteSubFreq = baseFreq / i;
                
                {
                    if (noteSubFreq >= 80 && noteSubFreq <= 6000)
                    {
                        cIndxs.Add(Globals.CqtFreqScale.Select((x, j) => new { v = Math.Abs(x - noteSubFreq), ix = j }).OrderBy(x => x.v).First().ix);
                    }
                }
            }
            // In the 220 Hz example the class below is 4*10 + 1 = 41.
            CQTPSubIdx = cIndxs.ToArray();
            
            // Use the number of harmonics,subharmonics as the class, multiplier can be tested to larger number to increase sensitivity.
            DiffClass = (CQTPIdx.Length * 10) + CQTPSubIdx.Length;
        }


        #endregion

        #region Sorting

        #region CompareTo
        // Define the CompareTo method.
        public int CompareTo(NetNote other)
        {
            // A null other sorts before this note.
            if (other == null) return 1;

            return this.NoteNumber.CompareTo(other.NoteNumber);
        }

        public override int GetHashCode()
        {
            // Matches Equals, which also compares only NoteNumber.
            return NoteNumber;
        }

        public override bool Equals(object obj)
        {
            var p = obj as NetNote;
            // For null or a non-NetNote, p?.NoteNumber is null and the comparison is false.
            return NoteNumber == p?.NoteNumber;
        }
        #endregion
        #region ICloneable implementation
        public object Clone()
        {            
            // MemberwiseClone shares every array; the onset arrays below are then copied, while
            // the index arrays, MaxOnsDiff and OnsDiff stay shared, and every copied array except
            // OnsetCorrectedCqtDbDif must be non-null.
            var c = this.MemberwiseClone() as NetNote;
            c.OnsetCqtDbDif = (double[])this.OnsetCqtDbDif.Clone();
            if (this.OnsetCorrectedCqtDbDif != null)
                c.OnsetCorrectedCqtDbDif = (double[])this.OnsetCorrectedCqtDbDif.Clone();
            c.MaxOnsetCQTDb = (double[])this.MaxOnsetCQTDb.Clone();
            c.ptOnsetAttackStrength = (double[])this.ptOnsetAttackStrength.Clone();
            c.ptOnsetStrength = (double[])this.ptOnsetStrength.Clone();
            c.ptOnsetAAttackStrength = (double[])this.ptOnsetAAttackStrength.Clone();
            c.ptOnsetAStrength = (double[])this.ptOnsetAStrength.Clone();
            c.ptOnsetTimes = (double[])this.ptOnsetTimes.Clone();

            return c;
        }
        #endregion
        public double GetValue(string name)
        {
            switch (name)
            {
                // Positions are relative to the subharmonic count: with one subharmonic, "maxd-1"
                // reads index 0 and "maxd1" reads index 1, and an offset outside the array throws.
                case "maxd-3":
                    return MaxOnsDiff[CQTPSubIdx.Length - 3];
                case "maxd-2":
                    return MaxOnsDiff[CQTPSubIdx.Length - 2];
                case "maxd-1":
                    return MaxOnsDiff[CQTPSubIdx.Length - 1];
                case "maxd1":
                    return MaxOnsDiff[CQTPSubIdx.Length];
                case "maxd2":
                    return MaxOnsDiff[CQTPSubIdx.Length + 1];
                case "maxd3":
                    return MaxOnsDiff[CQTPSubIdx.Length + 2];
                case "maxd4":
                    return MaxOnsDiff[CQTPSubIdx.Length + 3];
                case "netAct":
                    return netAct;
                case "netOnsetTime":
                    // Returned relative to maxAmpDifTime.
                    return netOnsetTime - maxAmpDifTime;
                case "onsd-1":
                    return OnsDiff[CQTPSubIdx.Length - 1];
                case "onsd1":
                    return OnsDiff[CQTPSubIdx.Length];
                case "onsd2":
                    return OnsDiff[CQTPSubIdx.Length + 1];
                case "onsd3":
                    return OnsDiff[CQTPSubIdx.Length + 2];
                case "onsd4":
                    return OnsDiff[CQTPSubIdx.Length + 3];

            }
            // Unknown names give 0.
            return 0;
        }
        #endregion
    }
}
