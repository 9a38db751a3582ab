/*
 * Tracks one candidate pitch with a group of spiking oscillators, one per partial, each fed by the
 * peak list of its nearest ERB filter channel. Step merges those channel peaks and the
 * oscillators' scheduled firings into one time-ordered stream per buffer. Peaks nudge synced
 * oscillators or wake unsynced ones, and a confident firing can pull the other partials toward
 * itself. Each firing rescores that partial from how well the others agree on the base period, and
 * the weighted base periods give the group period. Every firing of oscillator 0 appends an
 * OscGroupFiring record, and a high average score retunes all oscillators.
 */
namespace SonicSharp
{
	using System;
	using System.Collections.Generic;
    using System.Linq;

    public class LkOscGroupSpike
    {
        private LkOscSpike[] oscillators;

        /// <summary>
        /// Relative weights for oscillators 0 to 6; oscillators 7 to 9 get otherWeights and any
        /// beyond get 0, so at most ten oscillators count toward the group score.
        /// </summary>
        private static readonly double[] sourceWeights = new double[] { 3, 2.8, 2.8, 2.4, 1.7, 1.2, 1.0 };
        private readonly int numSW = 7;

        private readonly double otherWeights = 0.1;

        public int numOscillators;
        private int startOscillator;

        private double[] maxPartialWeights;
        private double[] interPartialWeights;
        /// <summary>
        /// Current score of each oscillator, never above its maxPartialWeights entry.
        /// sumPartialWeights is kept equal to their sum by subtracting a partial's old weight
        /// before rescoring it and adding the new one afterwards.
        /// </summary>
        private double[] partialWeights;
        private double sumPartialWeights;

        /// <summary>
        /// avgPartialWeight sums sumPartialWeights over each firing, and numFired counts those
        /// firings, since oscillator 0 last fired. Their ratio is reported as OscGroupOutput, and
        /// both are then reset.
        /// </summary>
        private double avgPartialWeight;
        private double numFired;

        private double sumMaxPartialWeights;

        private bool sync;
        private int[] countLimitPartials;

        private double groupPeriod;

        public int sampleRate;

        public double time;
        private LkOscBankSpike oscBank;

        private double[] lastSynced;

        /// <summary>
        /// Sample index of the last retune, relative to the current buffer. Step subtracts buffSize
        /// on each call, so the distance to the next retune stays correct across buffers.
        /// </summary>
        private int lastUpdatePeriod;

        /// <summary>
        /// Index into the ERB channel arrays for each oscillator, chosen as the channel nearest in
        /// frequency; the bank later remaps these indices to its pruned channel list.
        /// </summary>
        public int[] ErbFilterBins;

        public LkOscGroupSpike(ErbFilterBank eb, LkOscBankSpike par, int nO, int sO, double freq, double limit, bool syn, int sr, int gNum)
        {
            this.Init(eb, par, nO, sO, freq, limit, syn, sr, gNum);
        }

        private void Init(ErbFilterBank eb, LkOscBankSpike par, int nO, int sO, double freq, double limit, bool syn, int sr, int gNum)
        {
            this.sampleRate = sr;
            // Oscillator i plays partial number i + startOscillator, so sO = 0 gives partials 1 to
            // nO.
            this.startOscillator = sO + 1;
            this.numOscillators = nO;
            this.oscBank = par;
            this.sync = syn;

            // Starting group period in samples, e.g. 44100 / 110 ≈ 400.9.
            this.groupPeriod = this.sampleRate / freq;
            this.time = 0;

            this.lastUpdatePeriod = 0;

            this.maxPartialWeights = new double[nO];
            this.interPartialWeights = new double[nO * nO];
            this.partialWeights = new double[nO];

            double sumWeights = 0;
            for (int i = 0; i < nO; i++)
            {
                if (i < numSW)
                {
                    maxPartialWeights[i] = sourceWeights[i];
                }
                else if (i < 10)
                {
                    maxPartialWeights[i] = otherWeights;
                }
                else
                {
                    maxPartialWeights[i] = 0;
                }
                sumWeights += maxPartialWeights[i];
            }

            for (int i = 0; i < nO; i++)
            {
                for (int k = 0; k < nO; k++)
                {
                    // Entry [i * nO + k] is the coupling from source k into destination i,
                    // computed from the unscaled weights. With ten oscillators the total S is
                    // 15.2, so for i = 1, k = 0 the value is 4^(3 / 12.4) - 1 ≈ 0.40.
                    this.interPartialWeights[i * nO + k] = Math.Pow(4,(this.maxPartialWeights[k] / (sumWeights - this.maxPartialWeights[i])) /(k+1))-1;
                }
            }

            // Rescales the maximum weights to sum to 10, e.g. the first of ten becomes 3 * 10 /
            // 15.2 ≈ 1.97. The normalisation of the agreement sum in Step relies on this total.
            this.sumMaxPartialWeights = 10;

            for (int i = 0; i < nO; i++)
            {
                this.maxPartialWeights[i] = this.maxPartialWeights[i] * this.sumMaxPartialWeights / sumWeights;
                this.partialWeights[i] = 0;
            }

            this.sumPartialWeights = 0;

            this.avgPartialWeight = this.numFired = 0;

            this.oscillators = new LkOscSpike[nO];

            for (int i = 0; i < nO; i++)
            {
                // sumWeights is reused here for the per-partial ratio from
                // Tuning.GetPartialTuning. That ratio scales the harmonic frequency and becomes
                // the oscillator's partialRatio.
                sumWeights = Tuning.GetPartialTuning(freq, i + this.startOscillator);
                this.oscillators[i] = new LkOscSpike(freq * (i + this.startOscillator) * sumWeights, sumWeights, i + this.startOscillator, limit, this);
            }

            this.ErbFilterBins = new int[nO];
            this.countLimitPartials = new int[nO];
            for (int i = 0; i < nO; i++)
            {
                this.countLimitPartials[i] = 0;
            }

            for (int i = 0; i < nO; i++)
            {
                // Only channels within 1000 Hz of the oscillator qualify; if none does, the bin
                // stays -1.
                double dist = 1000;
                this.ErbFilterBins[i] = -1;
                for (int k = 0; k < eb.numFilterChannels; k++)
                {
                    if (Math.Abs(Globals.ErbFilterFreqScale[k] - this.oscillators[i].frequency) < dist)
                    {
                        this.ErbFilterBins[i] = k;
                        dist = Math.Abs(Globals.ErbFilterFreqScale[k] - this.oscillators[i].frequency);
                    }
                }
            }

            this.lastSynced = new double[nO];
            for (int i = 0; i < nO; i++)
            {
                this.lastSynced[i] = -10000;
            }
        }

        /// <summary>
        /// Retunes every partial to its harmonic multiple of the new base frequency, keeping each
        /// oscillator's partialRatio.
        /// </summary>
        public void UpdateFrequency(double freq)
        {
            for (int i = 0; i < numOscillators; i++)
            {
                this.oscillators[i].UpdateFrequency(freq * (i + this.startOscillator) * this.oscillators[i].partialRatio);
            }
        }

        /// <summary>
        /// Exponent scale of the base-period agreement Gaussian, indexed by partial distance
        /// clamped to 6; nearer partials get a steeper penalty. At distance 1 a 1% period mismatch
        /// gives exp(-3050 * 0.0001) ≈ 0.74, while at distance 6 it gives exp(-0.18) ≈ 0.84.
        /// </summary>
        private static readonly double[] extraDelayPenalty = { -3300, -3050, -2800, -2550, -2300, -2050, -1800 };

        internal void Step(List<TimeValue>[] erbPeaks, int buffSize, List<OscGroupFiring> lstFirings)
        {
            // lstFirings is cleared first, so after Step it holds only this buffer's firings. time
            // restarts at 0 because all event times are sample offsets within the current buffer.
            lstFirings.Clear();
            this.time = 0;

            // Position of each oscillator in its channel's peak list. Oscillators sharing a
            // channel each walk the whole list, which is consumed in list order.
            int[] erbFilterPointers = new int[numOscillators];

            this.lastUpdatePeriod -= buffSize;

            int nextErbInd;
            int nextOscInd;
            do
            {
                // Each pass handles the earliest pending event: either the next unread peak among
                // all oscillators or the earliest scheduled firing of a synced oscillator. The
                // value 100000 marks that no event of that kind remains.
                double nextErbTime = 100000;
                nextErbInd = -1;
                double nextOscTime = 100000;
                nextOscInd = -1;
                int firedOscInd = -1;

                for (int i = 0; i < numOscillators; i++)
                {
                    if (erbFilterPointers[i] < erbPeaks[this.ErbFilterBins[i]].Count)
                    {
                        double erbPeakTime = erbPeaks[this.ErbFilterBins[i]][erbFilterPointers[i]].Time;
                        if (erbPeakTime < nextErbTime)
                        {
                            nextErbTime = erbPeakTime;
                            nextErbInd = i;
                        }
                    }
                    // Only synced oscillators fire on schedule. Firings at or past buffSize - 0.5
                    // would round into the next buffer, so they wait for it.
                    if (this.oscillators[i].tx < buffSize - 0.5 && this.oscillators[i].synced)
                    {
                        double oscTx = this.oscillators[i].tx;
                        if (oscTx < nextOscTime)
                        {
                            nextOscTime = oscTx;
                            nextOscInd = i;
                        }
                    }
                }

                if (nextErbInd == -1 && nextOscInd == -1)
                {
                    break;
                }

                double pastAvgOutput = 0;
                // On a tie both branches run, the peak first, and the scheduled firing then
                // overwrites firedOscInd.
                if (nextErbTime <= nextOscTime)
                {
                    // time only moves forward, so an event earlier than the current time leaves it
                    // unchanged.
                    if (nextErbTime > this.time)
                    {
                        this.time = nextErbTime;
                    }

                    // A synced oscillator adjusts its phase and period from the peak. An unsynced
                    // one fires on the peak itself, which syncs it and schedules its next firing.
                    if (this.oscillators[nextErbInd].synced)
                    {
                        this.oscillators[nextErbInd].Step(erbPeaks[this.ErbFilterBins[nextErbInd]][erbFilterPointers[nextErbInd]].Value);
                    }
                    else
                    {
                        pastAvgOutput = this.oscillators[nextErbInd].avgOutput;
                        this.oscillators[nextErbInd].Fire();
                        firedOscInd = nextErbInd;
                    }

                    erbFilterPointers[nextErbInd]++;
                }

                if (nextOscTime <= nextErbTime)
                {
                    if (nextOscTime > this.time)
                    {
                        this.time = nextOscTime;
                    }

                    pastAvgOutput = this.oscillators[nextOscInd].avgOutput;
                    this.oscillators[nextOscInd].Fire();
                    firedOscInd = nextOscInd;
                }

                // Records when the fired oscillator's average output first crosses 0.6 upward.
                if (firedOscInd >= 0 &&
                    pastAvgOutput <= 0.6 &&
                    this.oscillators[firedOscInd].avgOutput > 0.6)
                {
                    this.lastSynced[firedOscInd] = this.time + OscSim.fpP;
                }

                if (firedOscInd >= 0)
                {
                    // With coupling on, a firing at or above threshold pulls every other partial
                    // toward its base period, lower indices first, then higher.
                    if (sync && this.oscillators[firedOscInd].avgOutput >= this.oscillators[firedOscInd].treshold)
                    {
                        for (int i = firedOscInd - 1; i >= 0; i--)
                        {
                            this.UpdateOsc(i, firedOscInd);
                        }
                        for (int i = firedOscInd + 1; i < numOscillators; i++)
                        {
                            this.UpdateOsc(i, firedOscInd);
                        }
                    }

                    this.sumPartialWeights -= this.partialWeights[firedOscInd];

                    // Nearest sample index of the firing, used to read the envelope rows.
                    int timingOfOutIndex = (int)(this.time + 0.5);

                    // A strong current output or an established average gets a fresh score;
                    // otherwise the weight halves on each firing.
                    if (this.oscillators[firedOscInd].output >= 0.5 || this.oscillators[firedOscInd].avgOutput >= 0.3)
                    {
                        double erbBinAmplitude = this.oscBank.ErbFiltEnvCurrent[this.ErbFilterBins[firedOscInd]][timingOfOutIndex];
                        double impulseAmplitude = this.oscBank.ErbFiltEnvCurrent.Last<double[]>()[timingOfOutIndex];

                        // Oscillator 0 always gets this check, and oscillators 1 and 2 get it when
                        // they lie in the lower half of the group. A near-silent channel envelope,
                        // or an impulse row far above it, sets the weight to 0.01, and the -1 flag
                        // skips rescoring. The limits tighten tenfold per partial; e.g. oscillator
                        // 0 is rejected below 1e-5 or at a ratio above 1000.
                        if (firedOscInd == 0 || firedOscInd < numOscillators / 2)
                        {
                            if ((firedOscInd == 0 && (erbBinAmplitude < 0.00001 || impulseAmplitude / erbBinAmplitude > 1000)) ||
                                (firedOscInd == 1 && (erbBinAmplitude < 0.000001 || impulseAmplitude / erbBinAmplitude > 10000)) ||
                                (firedOscInd == 2 && (erbBinAmplitude < 0.0000001 || impulseAmplitude / erbBinAmplitude > 100000)))
                            {
                                impulseAmplitude = -1;
                                this.partialWeights[firedOscInd] = 0.01;
                            }
                        }

                        if (impulseAmplitude != -1)
                        {
                            // Collects each other partial's agreement on the base period, weighted
                            // by its average output and maximum weight. Dividing by the other
                            // partials' maximum total maps perfect agreement at full output to 1.
                            double sum = 0;
                            for (int i = 0; i < numOscillators; i++)
                            {
                                if (i != firedOscInd)
                                {
                                    int tmp = Math.Abs(firedOscInd - i);
                                    if (tmp > 6)
                                    {
                                        tmp = 6;
                                    }
                                    sum += Math.Exp(extraDelayPenalty[tmp] * Math.Pow((oscillators[firedOscInd].GetBaseAvgPeriod() / this.oscillators[i].GetBaseAvgPeriod()) - 1, 2)) * this.oscillators[i].avgOutput * this.maxPartialWeights[i];
                                }
                            }

                            if (numOscillators > 1)
                            {
                                sum /= (sumMaxPartialWeights - this.maxPartialWeights[firedOscInd]);
                                // The score equals the maximum weight when sum is 1 and falls off
                                // steeply: sum 0.5 gives exp(-6 * 0.0625) ≈ 0.69 of the maximum,
                                // and sum 0 gives about 0.0025.
                                this.partialWeights[firedOscInd] = Math.Exp(-6 * Math.Pow(sum - 1, 4)) * maxPartialWeights[firedOscInd];
                            }
                            else
                                this.partialWeights[firedOscInd] = this.maxPartialWeights[firedOscInd] * this.oscillators[firedOscInd].avgOutput;
                        }                  
                    }
                    else
                    {
                        this.partialWeights[firedOscInd] *= 0.5;
                    }

                    this.sumPartialWeights += this.partialWeights[firedOscInd];

                    numFired++;
                    avgPartialWeight += this.sumPartialWeights;

                    // With any weight present, the group period is the weighted mean of the base
                    // periods. If oscillator 0 is strong, its base period is added once more with
                    // weight 1, which startInd adds to the divisor. E.g. weights 2 and 1 on base
                    // periods 400 and 404, with oscillator 0 strong at 400, give (400 + 800 + 404)
                    // / 4 = 401.
                    if (this.sumPartialWeights > 0.001)
                    {
                        int startInd = 0;
                        if (oscillators[0].avgOutput > 0.3)
                        {
                            startInd = 1;
                            this.groupPeriod = this.oscillators[0].GetBaseAvgPeriod();
                        }
                        else
                        {
                            this.groupPeriod = 0;
                        }
                        for (int i = 0; i < this.numOscillators; i++)
                        {
                            this.groupPeriod += this.partialWeights[i] * this.oscillators[i].GetBaseAvgPeriod();
                        }
                        this.groupPeriod /= (this.sumPartialWeights + startInd);
                    }
                    else
                    {
                        // Clamps a negative total to zero, then falls back to oscillator 0's base
                        // period.
                        if (this.sumPartialWeights < 0)
                        {
                            this.sumPartialWeights = 0;
                        }
                        this.groupPeriod = this.oscillators[0].avgPeriod * this.startOscillator;
                        this.groupPeriod = this.oscillators[0].GetBaseAvgPeriod();
                    }

                    // Only firings of oscillator 0 produce output records. OscGroupOutput is the
                    // mean summed weight over the firings since the previous record, so it nears
                    // 10 only when the partials score near their maxima.
                    if (firedOscInd == 0)
                    {
                        var tmp = new OscGroupFiring
                                      {
                                          Osc1Freq = this.sampleRate / (oscillators[0].period * this.startOscillator),
                                          OscGroupFreq = this.sampleRate / this.groupPeriod,
                                          Osc1Output = oscillators[0].output,
                                          OscGroupOutput = avgPartialWeight / numFired,
                                          RelTimeInd = timingOfOutIndex,
                                          AbsTimeInd = timingOfOutIndex + OscSim.fpP,
                                          AbsTime = this.time + OscSim.fpP,
                                      };

                        lstFirings.Add(tmp);

                        if (tmp.OscGroupOutput > 9.5)
                        {
                            // Samples since the previous retune, clamped to the 10-second range of
                            // expFactors1.
                            int lastUpdateArg = timingOfOutIndex - this.lastUpdatePeriod;
                            this.lastUpdatePeriod = timingOfOutIndex;
                            if (lastUpdateArg >= 10 * this.sampleRate)
                            {
                                lastUpdateArg = 10 * this.sampleRate - 1;
                            }
                            for (int i = 0; i < this.numOscillators; i++)
                            {
                                // Blends each period between its initial and average period with
                                // factor exp(-n / sampleRate). Right after a retune the period
                                // stays near its initial value; after one second it moves about
                                // 63% of the way to the average.
                                this.oscillators[i].UpdateFrequency(this.oscBank.expFactors1[lastUpdateArg] * this.oscillators[i].initialPeriod + this.oscillators[i].avgPeriod * (1 - this.oscBank.expFactors1[lastUpdateArg]), true);
                                if (i != 0)
                                {
                                    // Resets each ratio from the initial periods. The result
                                    // equals the oscillator's construction-time partialRatio
                                    // divided by that of oscillator 0.
                                    this.oscillators[i].partialRatio = this.oscillators[0].initialPeriod * this.startOscillator / (this.oscillators[i].initialPeriod * (i + this.startOscillator));
                                }
                            }
                        }

                        avgPartialWeight = numFired = 0;
                    }
                }
            } while (nextErbInd != -1 || nextOscInd != -1);

            for (int i = 0; i < this.numOscillators; i++)
            {
                // Shifts scheduled firings into the next buffer's time base.
                this.oscillators[i].tx -= buffSize;
            }
        }

        /// <summary>
        /// Pulls destination oscillator d toward source s, which has just fired, so its output is
        /// at least 0.01. The period moves by the base-period difference divided by d's partial
        /// number, scaled by the source's spikeEta2 and a closeness factor exp(-1000 * (ratio -
        /// 1)^2); a 3% mismatch gives a factor of about 0.41. An amplitude factor shrinks the pull
        /// when d is already strong relative to s. outt is multiplied by one plus a coupling term
        /// and capped at 1.
        /// </summary>
        private void UpdateOsc(int d, int s)
        {
            double aPeriod = oscillators[d].GetBaseAvgPeriod();
            double bPeriod = oscillators[s].GetBaseAvgPeriod();
            double amplitudeFactor = Math.Exp(-23.0 / 10 * Math.Pow(oscillators[d].outt / oscillators[s].output, 2));
                
            double timeAmpFactor = Math.Exp(-1000 * Math.Pow(aPeriod / bPeriod - 1, 2));
            oscillators[d].period += (bPeriod - aPeriod) / (d + startOscillator) * timeAmpFactor * oscillators[s].spikeEta2 * amplitudeFactor;
            oscillators[d].outt *= timeAmpFactor * interPartialWeights[d * numOscillators + s] * amplitudeFactor * oscillators[s].spikeEta1 + 1;

            if (oscillators[d].outt > 1)
            { 
                oscillators[d].outt = 1;
            }
        }

        /// <summary>
        /// Sets the learning rates on every oscillator; spikeEta1 keeps its value.
        /// </summary>
        public void SetEta(double e1, double e2, double se2)
        {
            for (int i = 0; i < numOscillators; i++)
            {
                this.oscillators[i].eta1 = e1;
                this.oscillators[i].eta2 = e2;
                this.oscillators[i].spikeEta2 = se2;
            }
        }

        public double GroupBaseFrequency
        {
            get
            {
                // Current frequency of oscillator 0 divided by its partial number; partialRatio is
                // left in.
                return this.oscillators[0].frequency / this.startOscillator;
            }
        }


        public double GroupInitialBaseFrequency
        {
            get
            {
                return this.sampleRate / this.oscillators[0].initialPeriod / this.startOscillator;
            }
        }
    }
}
