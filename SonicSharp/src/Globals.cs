using System.Linq;

namespace SonicSharp
{
    /// <summary>
    /// Settings and frequency scales shared by the parts of the analysis. The scales are set by
    /// the part that builds them; the per-key tables are fixed.
    /// </summary>
    public static class Globals
    {
        public static double[] OscillatorBankFreqScale;
        public static double[] ErbFilterFreqScale;
        public static double[] ErbFilterNoteFreqScale;
        public static double[] LmsFreqScale;
        public static double[] OnsetErbFreqScale;
        public static double[] CqtFreqScale;
        public static int MaxThreads = -1;

        // Keys are placed in plain equal temperament.
        public static readonly bool UseFrequencyStretching = false;
        // Weights of a key's first four partials in its onset rise; the lower partials lead a strike.
        public static readonly double[][] First4PartialRatios = Enumerable.Repeat(new[] { 0.4, 0.3, 0.2, 0.1 }, 88).ToArray();
        // A key's network may turn on up to 200 ms after its onset.
        public static readonly double[] MaxNoteDelay = ArrayUtils.Create(88, 0.2);
        // An oscillator onset may follow the note's onset by up to 150 ms.
        public static readonly double[] MaxPtOnsetDif = ArrayUtils.Create(88, 0.15);
        // Notes shorter than 50 ms are dropped.
        public static readonly double[] MinNoteLength = ArrayUtils.Create(88, 0.05);
    }
}
