/*
 * Models one spiking oscillator meant to fire once per period of its partial. Between firings,
 * Step adjusts the next firing time tx and the period from each input peak, using a shared
 * phase-response table that LkOscGroupSpikeInit must fill first. Fire schedules the next firing,
 * converts the accumulated peak timing into an output level, and updates the smoothed output and
 * period. Time and sampleRate are read from the owning group.
 */
namespace SonicSharp
{
	using System;

    public class LkOscSpike
    {
        private const int stSize = 100001;
        private const double pi2 = 2 * Math.PI;

        //Oscillator params
        private double partialNum;
        private double limit;

        /// <summary>
        /// eta1 and eta2 scale the phase and period corrections in Step. spikeEta1 and spikeEta2
        /// are read by the group when this oscillator is the coupling source.
        /// </summary>
        public double eta1, eta2, spikeEta2, spikeEta1;
        /// <summary>
        /// AOa and AOb smooth avgOutput, and APa and APb smooth avgPeriod, in Fire; each pair sums
        /// to 1.
        /// </summary>
        public double AOa, AOb, APa, APb;

        public double initialPeriod;
        public double period;
        public double avgPeriod;
        /// <summary>
        /// maxPeriod holds the shortest allowed period and minPeriod the longest, limit semitones
        /// either side of initialPeriod.
        /// </summary>
        private double maxPeriod, minPeriod;

        /// <summary>
        /// output is nonzero only from a firing until the next input peak, when Step zeroes it;
        /// outt carries the level between firings.
        /// </summary>
        public double output;
        public double treshold;
        public double outt;
        public double avgOutput;

        /// <summary>
        /// Sample time of the next scheduled firing, in the group's buffer time base.
        /// </summary>
        public double tx;
        private int countOuts;
        private int countLimitFreq;

        public double frequency;
        public double partialRatio;

        private LkOscGroupSpike group;

        public bool synced;

        private double sumSpikes, sumInputs;
        private double numSpikes;

        private static double[] sechTable = new double[stSize];

        /// <summary>
        /// Index i maps to the phase (i - 100001) / 100000, which lies between -1 and 0 cycles.
        /// Each entry is the sine of that phase angle over 2π, weighted by a sech² term that is 1
        /// at the cycle edges and smallest mid-cycle. As a result, peaks just before a firing pull
        /// it earlier, and peaks just after the last firing push the next one later.
        /// </summary>
        public static void LkOscGroupSpikeInit() 
        {
            for (int i = 0; i < stSize; i++)
            {
                double tmp = (i - stSize) / 100000.0 * pi2;
                double ctg = 1.0205879239179418 * (Math.Cos(tmp) - 1.0);
                sechTable[i] = (Math.Pow(2 / (Math.Exp(ctg) + Math.Exp(-ctg)), 2) * Math.Sin(tmp)) / pi2;
            }
        }

        public LkOscSpike(double freq, double pR, int pN, double lim, LkOscGroupSpike par)
        {
            this.eta1 = 0.6;
            this.eta2 = 0.3;
            this.spikeEta1 = 0.25;
            this.spikeEta2 = 0.2;
            this.Init(freq, pR, pN, lim, par);
        }

        private void Init(double freq, double pR, int pN, double lim, LkOscGroupSpike par)
        {
            this.group = par;
            this.partialNum = pN;
            this.output = 0;
            this.treshold = 0.5;
            this.tx = 0;
            this.outt = 0.01;
            this.avgOutput = 0.01;
            this.sumSpikes = 0;
            this.sumInputs = 0;
            this.numSpikes = 0;
            this.countOuts = 0;
            this.countLimitFreq = 0;
            this.synced = false;
            this.partialRatio = pR;
            this.SetInitialFrequency(freq);
            this.SetLimit(lim);

            // Output half-life is about 30 ms of firings below 110 Hz; e.g. 100 Hz gives 3
            // firings, so AOa = 0.5^(1/3) ≈ 0.79. It is a fixed 3.3 firings up to 220 Hz, 15 ms up
            // to 880 Hz, a fixed 13.2 firings up to 1760 Hz, and 7.5 ms above. Period smoothing
            // uses a third of that span below 220 Hz, then 0.55 firings, and 0.275 firings from
            // 1760 Hz.
            if (freq < 110)
            {
                this.AOa = Math.Pow(0.5, 1.0 / (freq * 0.03));
                this.APa = Math.Pow(0.5, 1.0 / (freq * 0.01));
            }
            else if (freq < 220)
            {
                this.AOa = Math.Pow(0.5, 1.0 / (freq * 0.03 * 110.0 / freq));
                this.APa = Math.Pow(0.5, 1.0 / (freq * 0.01 * 110.0 / freq));
            }
            else if (freq < 880)
            {
                this.AOa = Math.Pow(0.5, 1.0 / (freq * 0.015));
                this.APa = Math.Pow(0.5, 1.0 / (freq * 0.005 * 110.0 / freq));
            }
            else if (freq < 1760)
            {
                this.AOa = Math.Pow(0.5, 1.0 / (freq * 0.015 * 880.0 / freq));
                this.APa = Math.Pow(0.5, 1.0 / (freq * 0.005 * 110.0 / freq));
            }
            else
            {
                this.AOa = Math.Pow(0.5, 1.0 / (freq * 0.0075));
                this.APa = Math.Pow(0.5, 1.0 / (freq * 0.0025 * 110.0 / freq));
            }

            this.AOb = 1.0 - this.AOa;
            this.APb = 1.0 - this.APa;
        }

        private void SetInitialFrequency(double freq)
        {
            this.frequency = freq;
            this.initialPeriod = this.group.sampleRate / this.frequency;
            this.avgPeriod = this.initialPeriod;
            this.period = this.initialPeriod;
            this.SetLimit(this.limit);
        }

        /// <summary>
        /// With isPeriod set, the argument is a period in samples. The limit bounds are recomputed
        /// from initialPeriod, which this leaves unchanged, so retuning never moves the allowed
        /// range.
        /// </summary>
        public void UpdateFrequency(double freq, bool isPeriod = false)
        {
            if (isPeriod)
            {
                this.frequency = this.group.sampleRate / freq;
                this.period = freq;
            }
            else
            {
                this.frequency = freq;
                this.period = this.group.sampleRate / this.frequency;
            }
            this.SetLimit(this.limit);
        }

        /// <summary>
        /// Example: limit 12 allows periods from half to twice initialPeriod; limit 0 turns
        /// clamping off in Step.
        /// </summary>
        private void SetLimit(double lim)
        {
            this.limit = lim;
            this.maxPeriod = this.initialPeriod * Math.Pow(2.0, -this.limit / 12.0);
            this.minPeriod = this.initialPeriod * Math.Pow(2.0, this.limit / 12.0);
        }

        /// <summary>
        /// Period of the group's base frequency implied by this partial. Because frequency was set
        /// to base * partial number * partialRatio, multiplying the period back gives the same
        /// value for every locked partial.
        /// </summary>
        public double GetBaseAvgPeriod()
        {
            return this.avgPeriod * this.partialNum * partialRatio;
        }

        public void Step(double input)
        {
            // Phase of the peak relative to the next firing, in cycles. It is normally between -1
            // and 0 and is mapped to a table index clamped at both ends.
            double tmp = (this.group.time - this.tx) / this.period;
            int sechIndex = (int)(tmp * stSize + stSize);
            if (sechIndex < 0)
            {
                sechIndex = 0;
            }
            else if (sechIndex >= stSize)
            {
                sechIndex = stSize - 1;
            }
            double change = input * this.period * sechTable[sechIndex];

            this.tx += this.eta1 * change;
            this.period += this.eta2 * change;
            // Adds the peak's distance from the nearest cycle edge, weighted by input: 0 at a
            // firing and 0.5 mid-cycle. Fire uses the ratio of this sum to sumInputs.
            this.sumSpikes += ((0.5 - Math.Abs(tmp + 0.5))) * input;
            this.sumInputs += input;
            this.numSpikes++;

            if (this.limit != 0)
            {
                if (this.period < this.maxPeriod)
                {
                    this.period = this.maxPeriod;
                    this.countLimitFreq++;
                    this.outt *= 0.8;
                }
                else if (this.period > this.minPeriod)
                {
                    this.period = this.minPeriod;
                    this.countLimitFreq++;
                    this.outt *= 0.8;
                }
                else
                {
                    this.countLimitFreq = 0;
                }

                // Three clamped steps in a row reset the period to initialPeriod and cut outt
                // further.
                if (this.countLimitFreq >= 3)
                {
                    this.period = initialPeriod;
                    this.avgPeriod = this.initialPeriod;
                    this.countLimitFreq = 0;
                    this.outt *= 0.2;
                }
            }

            this.output = 0;
        }

        public void Fire()
        {
            this.synced = true;
            this.tx = this.group.time + this.period;
            // The output gain is t = 4.8 * exp(-10 * r) + 0.2, with r = sumSpikes / sumInputs. r =
            // 0 gives 5, r = 0.1 about 1.97 and r = 0.5 about 0.23; with no input the gain is 0.7.
            // Dividing by the peak count damps oscillators that receive several peaks per cycle.
            if (numSpikes > 0 && sumInputs != 0)
            {
                double t = 4.8 * Math.Exp(-10 * sumSpikes / sumInputs) + 0.2;
                this.outt *= t;
            }
            else
            {
                this.outt *= 0.7;
            }

            if (numSpikes > 1)
            {
                this.outt /= numSpikes;
            }

            if (outt > 1)
            {
                outt = 1;
            }
            else if (outt < 0.01)
            {
                outt= 0.01;
            }

            this.output = this.outt;
            this.avgOutput = AOb * this.output + AOa * this.avgOutput;
            this.avgPeriod = APb * this.period + APa * this.avgPeriod;

            if (this.outt < 0.05)
            {
                this.countOuts++;
            }
            else
            {
                this.countOuts = 0;
            }

            // Three weak firings in a row reset and unsync the oscillator, so it fires again only
            // when a peak reaches it in the group's Step.
            if (this.countOuts >= 3)
            {
                this.period = this.initialPeriod;
                this.avgPeriod = this.initialPeriod;
                this.outt = 0.1;
                this.output = 0.1;
                this.avgOutput = 0.04;
                this.countOuts = 0;
                this.synced = false;
            }

            this.sumSpikes = 0;
            this.sumInputs = 0;
            this.numSpikes = 0;
        }
    }
}
