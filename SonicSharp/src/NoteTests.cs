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

        private static Dictionary<int, FFNetwork> possibleNets;

        public NoteTests(List<FFNetwork> possibleNets)
        {
            // A possible-note network serves the DiffClass that its name gives, P<class>.net.
            NoteTests.possibleNets = possibleNets.ToDictionary(n => int.Parse(n.netName.Substring(1, 2)));
            NotePartials = Enumerable.Range(0, 88).Select(k => new NetNote(k)).ToArray();
        }

        /// <summary>
        /// The rise of the note's partials at its onset, weighted by the key's partial ratios.
        /// </summary>
        public static void SetCorr4FFTFactor(NetNote nn, bool corrected)
        {
            var dif = corrected ? nn.OnsetCorrectedCqtDbDif : nn.OnsetCqtDbDif;
            nn.corr4FFTFactor = Globals.First4PartialRatios[nn.NoteNumber].Dot(dif.TakeC(nn.CQTPIdx).Concat(new double[4]).ToArray());
        }

        /// <summary>
        /// Whether the possible-note network of the note's class takes it for a played key. The
        /// network reads the values of NetNote.GetValue that the class has: maxd-s..maxd-1,
        /// maxd1..maxdp, netAct, netOnsetTime, onsd-1 when there is a subharmonic, onsd1..onsdp.
        /// </summary>
        public static bool IsNewNote(NetNote nn)
        {
            int subs = nn.CQTPSubIdx.Length, partials = nn.CQTPIdx.Length;
            var names = Enumerable.Range(1, subs).Reverse().Select(j => "maxd-" + j)
                .Concat(Enumerable.Range(1, partials).Select(j => "maxd" + j))
                .Concat(new[] { "netAct", "netOnsetTime" })
                .Concat(subs > 0 ? new[] { "onsd-1" } : new string[0])
                .Concat(Enumerable.Range(1, partials).Select(j => "onsd" + j));
            return possibleNets[nn.DiffClass].TestPattern(names.Select(nn.GetValue).ToArray()) > 0;
        }

        /// <summary>
        /// Whether a pending strike of a sounding key is a new strike of that key. Each LMS network
        /// reads one measure of the strike at the key's partials, then a constant 1; its first
        /// output above its second is a vote for a new strike. A strike raises the key's partials:
        /// the rise vote (RG) and one more decide.
        /// </summary>
        public bool IsRepeatedNote(List<Onset> onsets, NetNote strike, SortedSet<NetNote> active, int lastOnset, List<LMSNetwork> lms)
        {
            var old = active.First(x => x.NoteNumber == strike.NoteNumber);
            // The LMS scale lies on the constant-Q bins; the oscillator groups' key scale starts
            // twelve keys lower.
            Func<double[], int, double[]> atPartials = (m, shift) => strike.LmsPIdx.Where(i => i + shift < m.Length).Select(i => m[i + shift]).ToArray();
            var measures = new[]
            {
                atPartials(strike.OnsetCqtDbDif, 0),
                atPartials(ArrayUtils.SubtractC(strike.MaxOnsetCQTDb, old.MaxOnsetCQTDb), 0),
                atPartials(strike.ptOnsetAAttackStrength, 12),
                atPartials(strike.ptOnsetAttackStrength, 12)
            };
            int votes = 0;
            bool rose = false;
            for (int n = 0; n < lms.Count; n++)
            {
                var inv = new DenseVector(lms[n].numinput);
                inv.SetSubVector(0, measures[n].Length, new DenseVector(measures[n]));
                inv[inv.Count - 1] = 1;
                var outv = new DenseVector(lms[n].numoutput);
                lms[n].CalcOutput(inv, outv);
                if (outv[0] > outv[1])
                {
                    votes++;
                    rose |= n == 0;
                }
            }
            return rose && votes >= 2;
        }
    }
}
