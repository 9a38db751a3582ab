/*
 * Builds one oscillator group per candidate frequency and drives all groups buffer by buffer. The
 * constructor picks the frequencies and each group's oscillator count and starting partial, and
 * creates the groups against the full ERB channel list. It then drops channels no oscillator uses
 * and renumbers the groups' bins before building filters and buffers. Each GroupStep turns the
 * MeddisHcCurrent rows into peak lists, then steps all groups in parallel, each writing only its
 * own firing list.
 */
namespace SonicSharp
{
	using System;
    using System.Linq;
    using System.Collections.Generic;
	using System.Threading.Tasks;

    public class LkOscBankSpike : lkOscBank
    {
        private readonly LkOscGroupSpike[] oscGroups;

        private readonly List<TimeValue>[] erbPeaks;

        private readonly double[] updateFreqFactor;

        public LkOscBankSpike(ErbFilterBank eb, int nF, double[] f, double tF, int np, int sO, int bS, double lim, bool syn, int sr)
        {
            numFreqs = nF;
            numPartials = np;
            tuningFactor = tF;

            double[] freq = new double[numFreqs];

            // Without given frequencies the bank uses a semitone grid from 27.5 Hz. Either way,
            // all frequencies are scaled by tF and published in Globals.OscillatorBankFreqScale.
            if (f == null)
            {
                freq[0] = 27.5;
                for (int i = 1; i < numFreqs; i++)
                {
                    freq[i] = freq[0] * Math.Pow(2, i / 12.0);
                }
            }
            else
            {
                freq = new double[numFreqs];
                Array.Copy(f, freq, numFreqs);
            }

            ArrayUtils.Multiply(freq, tF);
            Globals.OscillatorBankFreqScale = freq;

            this.buffSize = bS;
            this.limit = lim;
            this.sync = syn;
            this.sampleRate = sr;
            this.eFBank = eb;

            LkOscSpike.LkOscGroupSpikeInit();
            this.oscGroups = new LkOscGroupSpike[numFreqs];

            int[] nOsc = new int[numFreqs];

            // A positive numPartials is capped at 6000 / f, e.g. 6 at 1000 Hz. A value of 0 gives
            // 10, 9, 8 or 7 by frequency band, or fewer when 6000 / f is below 7. A value of -1
            // uses 440 / f^(2/3) clamped to 2..30, e.g. 7 at 440 Hz. Other negative values leave
            // the count at 0.
            if (this.numPartials > 0)
            {
                for (int i = 0; i < numFreqs; i++)
                {
                    if ((int)(6000 / freq[i]) < this.numPartials)
                    {
                        nOsc[i] = (int)(6000 / freq[i]);
                    }
                    else
                    {
                        nOsc[i] = this.numPartials;
                    }
                }
            }
            else if (this.numPartials == 0)
            {
                for (int i = 0; i < numFreqs; i++)
                {
                    if (freq[i] < 190)
                    {
                        nOsc[i] = 10;
                    }
                    else if (freq[i] < 260)
                    {
                        nOsc[i] = 9;
                    }
                    else if (freq[i] < 360)
                    {
                        nOsc[i] = 8;
                    }
                    else if (6000 / freq[i] < 7)
                    {
                        nOsc[i] = (int)(6000 / freq[i]);
                    }
                    else
                    {
                        nOsc[i] = 7;
                    }
                }
            }
            else if (this.numPartials == -1)
            {
                for (int i = 0; i < numFreqs; i++)
                {
                    nOsc[i] = (int)(440 / Math.Pow(freq[i], 0.6666666666));
                    if (nOsc[i] < 2) nOsc[i] = 2;
                    if (nOsc[i] > 30) nOsc[i] = 30;
                }
            }

            // With sO = -1, groups below 80 Hz skip low partials so that their first partial lies
            // above 80 Hz; e.g. 27.5 Hz starts at partial floor(80 / 27.5) + 1 = 3, which is 82.5
            // Hz.
            if (sO == -1)
            {
                for (int i = 0; i < numFreqs; i++)
                {
                    if (freq[i] < 80)
                    {
                        int startOsc = (int)Math.Floor(80 / freq[i]);
                        this.oscGroups[i] = new LkOscGroupSpike(eb, this, nOsc[i], startOsc, freq[i], this.limit, this.sync, this.sampleRate, i);
                    }
                    else
                    {
                        this.oscGroups[i] = new LkOscGroupSpike(eb, this, nOsc[i], 0, freq[i], this.limit, this.sync, this.sampleRate, i);
                    }
                }
            }
            else
            {
                for (int i = 0; i < numFreqs; i++)
                {
                    this.oscGroups[i] = new LkOscGroupSpike(eb, this, nOsc[i], sO, freq[i], this.limit, this.sync, this.sampleRate, i);
                }
            }

            // Marks the used channels, numbers them 1, 2, ... in channel order, keeps only their
            // frequencies and remaps each bin to its new 0-based index. E.g. if only channels 3
            // and 7 are used, they become 0 and 1.
            usedChannels = new int[eFBank.numFilterChannels];

            for (int i = 0; i < numFreqs; i++)
            {
                for (int k = 0; k < oscGroups[i].numOscillators; k++)
                {
                    usedChannels[oscGroups[i].ErbFilterBins[k]] = 1;
                }
            }

            int ind = 1;
            for (int i = 0; i < eFBank.numFilterChannels; i++)
            {
                if (usedChannels[i] != 0)
                {
                    usedChannels[i] = ind;
                    ind++;
                }
            }

            eFBank.freqList = eFBank.freqList.Where((x,ix) => usedChannels[ix] != 0).ToArray();
            eFBank.numFilterChannels = eFBank.freqList.Length;

            // From here on, Globals.ErbFilterFreqScale holds only the kept channels.
            Globals.ErbFilterFreqScale = eFBank.freqList;

            for (int i = 0; i < numFreqs; i++)
            {
                for (int k = 0; k < oscGroups[i].numOscillators; k++)
                {
                    oscGroups[i].ErbFilterBins[k] = usedChannels[oscGroups[i].ErbFilterBins[k]] - 1;
                }
            }

            // Filters and per-channel buffers are built after pruning, so their sizes match the
            // kept channel count.
            eFBank.MakeErbFilters();
            eFBank.PrepareBuffer(this.buffSize);
            FirstGroupOscBin = oscGroups.Select(x => x.ErbFilterBins[0]).ToArray();
            MeddisInit(this.sampleRate, eFBank.numFilterChannels);

            ErbFiltCurrent = new double[eFBank.numFilterChannels][];
            ErbFiltNext = new double[eFBank.numFilterChannels][];

            MeddisHcPrevious = new double[eFBank.numFilterChannels][];
            MeddisHcCurrent = new double[eFBank.numFilterChannels][];
            MeddisHcNext = new double[eFBank.numFilterChannels][];

            // One envelope row beyond the channels, which the groups read as impulse amplitude.
            ErbFiltEnvCurrent = new double[eFBank.numFilterChannels + 1][];
            ErbFiltEnvNext = new double[eFBank.numFilterChannels + 1][];

            erbPeaks = new List<TimeValue>[eFBank.numFilterChannels];

            for (int i = 0; i < eFBank.numFilterChannels; i++)
            {
                ErbFiltEnvCurrent[i] = new double[buffSize];
                ErbFiltEnvNext[i] = new double[buffSize];

                ErbFiltCurrent[i] = new double[buffSize];
                ErbFiltNext[i] = new double[buffSize];

                MeddisHcPrevious[i] = new double[buffSize];
                MeddisHcCurrent[i] = new double[buffSize];
                MeddisHcNext[i] = new double[buffSize];

                erbPeaks[i] = new List<TimeValue>();
            }

            //last one is for impulse!
            ErbFiltEnvCurrent[ErbFiltEnvCurrent.Length - 1] = new double[buffSize];
            ErbFiltEnvNext[ErbFiltEnvCurrent.Length - 1] = new double[buffSize];

            oscFirings = new List<OscGroupFiring>[numFreqs];
            for (int i = 0; i < numFreqs; i++)
            {
                oscFirings[i] = new List<OscGroupFiring>();
            }

            // expFactors1[n] = exp(-n / sampleRate) for up to 10 s of samples; the groups use it
            // in their retuning blend.
            expFactors1 = new double[10 * sampleRate];
            for (int i = 0; i < 10 * sampleRate; i++)
                expFactors1[i] = Math.Exp(-(((double)i / sampleRate)) / 1);

            updateFreqFactor = new double[Math.Max(buffSize, numFreqs)];
            for (int i = 0; i < numFreqs; i++)
            {
                updateFreqFactor[i] = 0.3;
            }

            bufferFilled = false;
        }

        /// <summary>
        /// Each run of samples above 0.0001 in a channel's MeddisHcCurrent row becomes one peak at
        /// its amplitude-weighted mean index, with Value set to the sample at the rounded time.
        /// E.g. samples 0.2, 0.6 and 0.2 at indices 10 to 12 give time (2 + 6.6 + 2.4) / 1.0 = 11.
        /// </summary>
        private void GetSpikes()
        {
            for (int i = 0; i < eFBank.numFilterChannels; i++)
            {
                double numerator = 0;
                double denominator = 0;

                erbPeaks[i].Clear();
                // A run already active at index 0 is extended back into the previous buffer using
                // negative indices. Its peak is kept only if the centroid rounds to 0 or later.
                if (MeddisHcCurrent[i][0] > 0.0001)
                {
                    for (int k = -1; k >= -buffSize; k--)
                    {
                        if (MeddisHcPrevious[i][buffSize + k] <= 0.0001)
                        {
                            break;
                        }
                        numerator += k * MeddisHcPrevious[i][buffSize + k];
                        denominator += MeddisHcPrevious[i][buffSize + k];
                    }
                }

                int index;

                for(index = 0; index < buffSize; index++)
                {
                    if (MeddisHcCurrent[i][index] <= 0.0001)
                        break;

                    numerator += index * MeddisHcCurrent[i][index];
                    denominator += MeddisHcCurrent[i][index];
                }

                if (MeddisHcCurrent[i][0] > 0.0001 && (int)(numerator / denominator + 0.5) >= 0)
                {
                    double time = numerator / denominator;
                    erbPeaks[i].Add(new TimeValue
                        {
                            Time = time,
                            Value = MeddisHcCurrent[i][(int)(time + 0.5)]
                        });
                }

                while(true)
                {
                    for ( ; index < buffSize; index++)
                    {
                        if (MeddisHcCurrent[i][index] > 0.0001)
                            break;
                    }

                    // A run that reaches the buffer end is left open, keeping its sums for the
                    // trailing step below.
                    if (index == buffSize)
                        break;

                    numerator = denominator = 0;
                    for ( ; index < buffSize; index++)
                    {
                        if (MeddisHcCurrent[i][index] <= 0.0001)
                            break;

                        numerator += index * MeddisHcCurrent[i][index];
                        denominator += MeddisHcCurrent[i][index];
                    }

                    if (index == buffSize)
                        break;

                    double time = numerator / denominator;
                    erbPeaks[i].Add(new TimeValue
                        {
                            Time = time,
                            Value = MeddisHcCurrent[i][(int)(time + 0.5)]
                        });
                }

                // A run still active at the last sample continues into MeddisHcNext with indices
                // offset by buffSize. It is kept only if its centroid rounds into this buffer, so
                // a run spanning a boundary is reported in the buffer that holds its centroid.
                if (MeddisHcCurrent[i][index-1] > 0.0001)
                {
                    for (index = 0; index < buffSize; index++)
                    {
                        if (MeddisHcNext[i][index] <= 0.0001)
                            break;

                        numerator += (index + buffSize) * MeddisHcNext[i][index];
                        denominator += MeddisHcNext[i][index];
                    }

                    if ((int)(numerator / denominator + 0.5) < buffSize && (int)(numerator / denominator + 0.5) >= 0)
                    {
                        double time = numerator / denominator;
                        erbPeaks[i].Add(new TimeValue
                        {
                            Time = time,
                            Value = MeddisHcCurrent[i][(int)(time + 0.5)]
                        });
                    }
                }
            }
        }

        protected override void GroupStep()
        {
            // Peaks are computed once and only read by the groups. Each group writes only its own
            // oscillators and its own firing list.
            this.GetSpikes();
            Parallel.For(0, numFreqs, new ParallelOptions { MaxDegreeOfParallelism = Globals.MaxThreads }, i =>
                {
                    oscGroups[i].Step(erbPeaks, buffSize, oscFirings[i]);
                });
        }

        public override double GetGroupBaseFreq(int i)
        {
            return this.oscGroups[i].GroupBaseFrequency;
        }

        public override double GetGroupInitialBaseFreq(int i)
        {
            return this.oscGroups[i].GroupInitialBaseFrequency;
        }

        public override void SetEta(double e1, double e2, double se2)
        {
            for (int i = 0; i < numFreqs; i++)
            { 
                // Passes the rates to every group.
                this.oscGroups[i].SetEta(e1, e2, se2);
            }
        }

    }
}
