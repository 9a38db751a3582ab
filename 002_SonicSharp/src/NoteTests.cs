using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra.Double;

namespace SonicSharp
{
    /// <summary>
    /// Rules that decide which found notes are kept: the possible-note networks drop notes that
    /// are only partials of a lower note, and the LMS networks tell a new strike of a sounding key
    /// from the old note going on.
    /// </summary>
    public class NoteTests
    {
        /// <summary>
        /// One note per key, holding the bins of its partials and subharmonics.
        /// </summary>
        public static NetNote[] NotePartials;

        // The feature names of NetNote.GetValue; a network takes those its class has, in this order.
        private static readonly string[] Features = { "maxd-3", "maxd-2", "maxd-1", "maxd1", "maxd2", "maxd3", "maxd4", "netAct", "netOnsetTime", "onsd-1", "onsd1", "onsd2", "onsd3", "onsd4" };
        private static Dictionary<int, FFNetwork> possibleNets;

        public NoteTests(List<FFNetwork> possibleNets)
        {
            // A possible-note network serves the DiffClass that its file name ends in, e.g. P43.net.
            NoteTests.possibleNets = possibleNets.ToDictionary(n => int.Parse(new string(n.netName.Split('.')[0].Where(char.IsDigit).ToArray())));
            NotePartials = Enumerable.Range(0, 88).Select(k => new NetNote(k)).ToArray();
        }

        /// <summary>
        /// The weighted rise of the note's partials at its onset, on the key's partial weights.
        /// </summary>
        public static void SetCorr4FFTFactor(NetNote nn, bool corrected)
        {
            var dif = corrected ? nn.OnsetCorrectedCqtDbDif : nn.OnsetCqtDbDif;
            nn.corr4FFTFactor = Globals.First4PartialRatios[nn.NoteNumber].Dot(dif.TakeC(nn.CQTPIdx).Concat(new double[4]).ToArray());
        }

        /// <summary>
        /// Whether the possible-note network of the note's class takes it for a played key.
        /// </summary>
        public static bool IsNewNote(NetNote nn)
        {
            int subs = nn.CQTPSubIdx.Length, partials = nn.CQTPIdx.Length;
            var input = Features.Where(f => f.StartsWith("net") || (f.Contains('-') ? -(f[f.Length - 1] - '0') >= -subs : f[f.Length - 1] - '0' <= partials))
                .Where(f => f != "onsd-1" || subs > 0).Select(nn.GetValue).ToArray();
            return possibleNets[nn.DiffClass].TestPattern(input) > 0;
        }

        /// <summary>
        /// Whether a pending strike of a sounding key is a new strike of that key. Each LMS network
        /// scores one measure of the strike at the key's partials and a constant last input; its
        /// first output above its second is a vote for a new strike, and two votes decide.
        /// </summary>
        public bool IsRepeatedNote(List<Onset> onsets, NetNote strike, SortedSet<NetNote> active, int lastOnset, List<LMSNetwork> lms)
        {
            var old = active.First(x => x.NoteNumber == strike.NoteNumber);
            var keyIdx = strike.LmsPIdx.Select(i => Math.Min(i + 12, 87)).ToArray();
            var measures = new[]
            {
                strike.OnsetCqtDbDif.TakeC(strike.LmsPIdx),
                ArrayUtils.SubtractC(strike.MaxOnsetCQTDb, old.MaxOnsetCQTDb).TakeC(strike.LmsPIdx),
                strike.ptOnsetAAttackStrength.TakeC(keyIdx),
                strike.ptOnsetAttackStrength.TakeC(keyIdx)
            };
            int votes = 0;
            for (int n = 0; n < lms.Count; n++)
            {
                var inv = new DenseVector(lms[n].numinput);
                for (int i = 0; i < measures[n].Length; i++)
                    inv[i] = measures[n][i];
                inv[inv.Count - 1] = 1;
                var outv = new DenseVector(lms[n].numoutput);
                lms[n].CalcOutput(inv, outv);
                if (outv[0] > outv[1])
                    votes++;
            }
            return votes >= 2;
        }
    }
}
