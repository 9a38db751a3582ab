/*
 * Runs a block-wise auditory front end and turns oscillator-group activity into firing events
 * keyed by absolute time. Each Step first shifts a pipeline of filter outputs, envelopes and
 * hair-cell responses from Next to Current to Previous. It then filters the new block through the
 * ErbFilterBank into Next and passes a copy through the hair-cell model. After that it lets the
 * subclass's GroupStep run, weights each group's firings by detuning and loudness, and merges them
 * into sorted per-group lists. MeddisInit has to size the hair-cell state, and ErbFilterBufferFill
 * has to prime Next, before Step does any work.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SonicSharp
{
    public abstract class lkOscBank
    {
        public int numFreqs;
        protected double limit;
        protected bool sync;
        protected int numPartials;
        protected double tuningFactor;

        /// <summary>
        /// Hair-cell constants and per-sample rates, each rate being a per-second value times
        /// 1/srate, all filled in by MeddisInit.
        /// </summary>
        private double meddisM;

        private double meddisA;
        private double meddisB;
        private double meddisH;
        private double meddisGdt;
        private double meddisYdt;
        private double meddisLdt;
        private double meddisRdt;
        private double meddisXdt;
        private double meddisSpont;


        /// <summary>
        /// Per-channel model state that carries over from block to block: Q is the reservoir, W the
        /// reprocessing store, and C the quantity whose rise above meddisSpont becomes the output.
        /// </summary>
        private double[] meddisC;
        private double[] meddisQ;
        private double[] meddisW;

        //Channel x time
        /// <summary>
        /// Erb filtered Signal
        /// for each frequency, one filtered signal of the same length as input
        /// </summary>
        public double[][] ErbFiltCurrent;
        /// <summary>
        /// Next, Current and Previous form a one-block look-ahead: Step moves Next into Current and
        /// Current into Previous before filtering a new block into Next.
        /// </summary>
        protected double[][] ErbFiltNext;
        protected double[][] MeddisHcPrevious;
        //Overlapped buffers for quantities derived from Neural Network 
        protected double[][] MeddisHcCurrent;
        protected double[][] MeddisHcNext;
        public double[][] ErbFiltEnvCurrent;
        protected double[][] ErbFiltEnvNext;
        /// <summary>
        /// For each oscillator group, the filter channel row whose envelope Step uses to judge that
        /// group's loudness.
        /// </summary>
        public int[] FirstGroupOscBin;

        /// <summary>
        /// Firings for each group, read by Step right after GroupStep.
        /// </summary>
        protected List<OscGroupFiring>[] oscFirings;
        //Oscillator Band x MaxOscillationCascadeLength

        protected int[] usedChannels;
        
        /// <summary>
        /// Set by ErbFilterBufferFill; until then Step returns 1 and does nothing.
        /// </summary>
        protected bool bufferFilled;

        //2 for each envelope value
        public double[] expFactors1;
        protected int buffSize;
        protected int sampleRate;

        protected ErbFilterBank eFBank;

        public abstract double GetGroupBaseFreq(int i);
        public abstract double GetGroupInitialBaseFreq(int i);
        protected abstract void GroupStep();
        public abstract void SetEta(double a, double b, double c);

        /// <summary>
        /// Converts the rates for sample rate srate and starts every channel at the model's resting
        /// equilibrium for silent input, so silence produces no output from the first sample on.
        /// With these constants, kx ≈ 32.79 and meddisSpont ≈ 0.0013, and Q starts near 0.359 and W
        /// near 0.128.
        /// </summary>
        protected void MeddisInit(int srate, int numChannels)
        {
            const double k = 2000;				// Hz
            const double y = 5.05;				// Hz
            const double l = 2500;				// Hz
            const double r = 6580;				// Hz
            const double x = 66.31;				// Hz

            meddisM = 1.0;
            meddisA = 5.0;
            meddisB = 300;
            meddisH = 50;

            double dt = 1.0 / srate;

            meddisGdt = k * dt;
            meddisYdt = y * dt;
            meddisLdt = l * dt;
            meddisRdt = r * dt;
            meddisXdt = x * dt;

            double kx = k * meddisA / (meddisA + meddisB);

            meddisSpont = meddisM * y * kx / (l * kx + y * (l + r));

            meddisC = new double[numChannels];
            meddisQ = new double[numChannels];
            meddisW = new double[numChannels];

            for (int i = 0; i < numChannels; i++)
            {
                meddisC[i] = meddisSpont;
                meddisQ[i] = meddisSpont * (l + r) / kx;						// reservoir content
                meddisW[i] = meddisSpont * r / x;									// reprocessing state content
            }
        }

        /// <summary>
        /// Replaces each filter sample in place with the model's response, one sample at a time per
        /// channel. Channel state continues from the previous block, so blocks must come in time
        /// order, and the row count must not exceed the one given to MeddisInit. The input is
        /// scaled by 2000 and offset by meddisA, and the permeability ga saturates as k1 grows well
        /// past meddisB.
        /// </summary>
        private void MeddisHairCell(double[][] outBm)
        {
            int numChannels = outBm.Length;
            //for every time point, estimating hair cell output
            for (int i = 0; i < numChannels; i++)
            {
                for (int j = 0; j < outBm[i].Length; j++)
                {
                    double k1 = outBm[i][j] * 2000 + meddisA;
                    if (k1 < 0) k1 = 0;

                    double ga = meddisGdt * k1 / (k1 + meddisB);

                    // Replenishment flows in only while the reservoir is below meddisM; the clamp
                    // stops it from draining the reservoir once Q exceeds meddisM.
                    double yc = meddisYdt * (meddisM - meddisQ[i]);
                    if (yc < 0) yc = 0;

                    double qc = ga * meddisQ[i];
                    double cc = meddisLdt * meddisC[i];
                    double wc = meddisRdt * meddisC[i];
                    double xc = meddisXdt * meddisW[i];

                    meddisQ[i] += yc - qc + xc;
                    meddisC[i] += qc - cc - wc;
                    meddisW[i] += wc - xc;

                    // The output is the rise above the resting level times meddisH, clipped at
                    // zero, so silence maps to 0.
                    outBm[i][j] = (meddisC[i] - meddisSpont) * meddisH;
                    if (outBm[i][j] < 0)
                        outBm[i][j] = 0;
                }
            }
        }

        /// <summary>
        /// Primes the pipeline once by filtering the first block with a state reset into the Next
        /// buffers and running it through the hair-cell model. Later calls do nothing, so the first
        /// block given to Step must be the one that follows this input.
        /// </summary>
        public void ErbFilterBufferFill(double[] input)
        {
            if (!bufferFilled)
            {
                eFBank.ERBFilterBankStep(input, 0, buffSize, ErbFiltNext, ErbFiltEnvNext, true);

                for (int i = 0; i < ErbFiltNext.Length; i++)
                {
                    // The hair-cell model overwrites its buffer, so it works on a copy and
                    // ErbFiltNext keeps the raw filter output.
                    Array.Copy(ErbFiltNext[i], MeddisHcNext[i], ErbFiltNext[i].Length);
                }
                MeddisHairCell(MeddisHcNext);

            }

            bufferFilled = true;
        }

        /// <summary>
        /// Advances the pipeline by one block of buffSize samples read from input at inpOff, and
        /// adds this block's firings to groupFirings, one sorted list per group keyed by absolute
        /// time index. Returns 1 without touching anything until ErbFilterBufferFill has run, and 0
        /// otherwise.
        /// </summary>
        public int Step(double[] input, int inpOff, SortedList<int, OscSimFiring>[] groupFirings)
        {

            if (!bufferFilled)
                return 1;

            for (int i = 0; i < ErbFiltCurrent.Length; i++)
            {
                // each procedure below has to be done for each frequency band

                Array.Copy(ErbFiltEnvNext[i], ErbFiltEnvCurrent[i], ErbFiltEnvNext[i].Length);

                // set ErbFiltCurrent as the ErbFiltered signal prior to moving on
                // to the common neural network (MeddisHairCell function)
                Array.Copy(ErbFiltNext[i], ErbFiltCurrent[i],ErbFiltNext[i].Length);

                // Previous receives the old Current before Current is overwritten, so when
                // GroupStep runs, the three buffers hold three consecutive hair-cell blocks.
                Array.Copy(MeddisHcCurrent[i], MeddisHcPrevious[i], MeddisHcCurrent[i].Length);
                Array.Copy(MeddisHcNext[i], MeddisHcCurrent[i], MeddisHcNext[i].Length);

            }


            // Copies the last envelope row, where ERBFilterBankStep keeps the maximum over
            // channels, in case the loop above stops short of it.
            Array.Copy(ErbFiltEnvNext.Last(), ErbFiltEnvCurrent.Last(), ErbFiltEnvNext.Last().Length);
            // false keeps the filter state, so this block continues the signal from the previous
            // one.
            eFBank.ERBFilterBankStep(input, inpOff, buffSize, ErbFiltNext, ErbFiltEnvNext, false);
            
            for (int i = 0; i < ErbFiltNext.Length; i++)
            {
                Array.Copy(ErbFiltNext[i], MeddisHcNext[i], ErbFiltNext[i].Length);
            }

            MeddisHairCell(MeddisHcNext);

            GroupStep();

            for (int f = 0; f < numFreqs; f++)
            {
                foreach (OscGroupFiring out1 in oscFirings[f])
                {
                    int targetGroup = f;
                    OscSimFiring osf1 = null;

                    // Only firings with a positive oscillator output and a group output of at
                    // least 3 get weighted. osgout maps the group output to min(64, out² - 8): 3
                    // gives 1, 4 gives 8, and 9 or more gives 64.
                    if (out1.Osc1Output > 0 && out1.OscGroupOutput >= 3)
                    {
                        double tmp3 = out1.OscGroupFreq / GetGroupInitialBaseFreq(f);
                        double tmpm = 0;
                        double tmpm2 = -10;
                        double osgout = out1.OscGroupOutput;
                        osgout = Math.Min(64, osgout * osgout - 8);

                        // Detuning weight between 0.05 and 1, taken from the ratio of the group's
                        // frequency to its initial base frequency: a ratio of 1 gives 1, 1.01
                        // gives about 0.96, and 1.05 gives about 0.05.
                        double tmpr = 0.05 + 0.95 * Math.Exp(-1000000 * Math.Pow(Math.Abs(tmp3 - 1), 3.7));
                        if (tmpm == 0)
                        {
                            // Finds the loudest first-bin envelope of any group at this firing's
                            // sample. tmpm2 is 0.001 of it, and because the envelope is smoothed
                            // power, that threshold is 30 dB down.
                            for (int i = 0; i < numFreqs; i++)
                            {
                                if (ErbFiltEnvCurrent[FirstGroupOscBin[i]][out1.RelTimeInd] > tmpm)
                                    tmpm = ErbFiltEnvCurrent[FirstGroupOscBin[i]][out1.RelTimeInd];
                            }
                            tmpm2 = 0.001 * tmpm;
                        }


                        // A group more than 30 dB below the loudest gets a tiny weight rather than
                        // zero.
                        if (ErbFiltEnvCurrent[FirstGroupOscBin[f]][out1.RelTimeInd] < tmpm2)
                        {
                            tmpr = 1.175494351e-38;
                        }
                        tmpr = tmpr * osgout;
                        // OscGroupOutput is kept positive so the weighted averages in AddFiring do
                        // not divide by zero; the square root turns the power envelope into an
                        // amplitude.
                        osf1 = new OscSimFiring
                        {
                            RelTimeInd = out1.RelTimeInd,
                            AbsTimeInd = out1.AbsTimeInd,
                            OscGroupOutAndAmplitude = tmpr * Math.Sqrt(ErbFiltEnvCurrent[FirstGroupOscBin[f]][out1.RelTimeInd]),
                            OscGroupOutput = Math.Max(tmpr, 1.175494351e-38),
                            Osc1Freq = out1.Osc1Freq,
                            OscGroupFreq = out1.OscGroupFreq
                        };

                        if (targetGroup != f)
                        {
                            OscSimFiring osf2 = (OscSimFiring)osf1.Clone();

                            osf2.OscGroupOutAndAmplitude = 1.175494351e-38;

                            osf2.OscGroupOutput = 1.175494351e-38;

                            AddFiring(osf2, groupFirings[f]);
                        }
                    }
                    else if (out1.Osc1Output > 0)
                    {
                        // An oscillator firing without enough group support is still recorded at
                        // its time, but with tiny weights, so merging it barely moves an existing
                        // entry's frequencies.
                        osf1 = new OscSimFiring()
                        {
                            RelTimeInd = out1.RelTimeInd,
                            AbsTimeInd = out1.AbsTimeInd,
                            OscGroupOutAndAmplitude = 1.175494351e-38,
                            OscGroupOutput = 1.175494351e-38,
                            Osc1Freq = out1.Osc1Freq,
                            OscGroupFreq = out1.OscGroupFreq
                        };
                    }

                    // osf1 is still null when Osc1Output is not positive, and AddFiring ignores
                    // null.
                    AddFiring(osf1, groupFirings[targetGroup]);

                }
            }

            return 0;
        }

        /// <summary>
        /// Merges firings by absolute time. A new time stores the object itself; an existing time
        /// keeps the stored object and updates it, summing amplitudes and outputs and taking
        /// output-weighted means of both frequencies. For example, a stored 200 Hz with output 1
        /// and a new 210 Hz with output 3 give 207.5 Hz and output 4.
        /// </summary>
        private void AddFiring(OscSimFiring osf, SortedList<int, OscSimFiring> groupFirings)
        {
            if (osf != null)
            {
                if (groupFirings.ContainsKey(osf.AbsTimeInd))
                {
                    OscSimFiring ct = groupFirings[osf.AbsTimeInd];
                    ct.OscGroupOutAndAmplitude += osf.OscGroupOutAndAmplitude;
                    // Both averages use the stored output before it is increased below, so these
                    // statements have to stay in this order.
                    ct.Osc1Freq = (osf.Osc1Freq * osf.OscGroupOutput + ct.Osc1Freq * ct.OscGroupOutput) /
                                      (ct.OscGroupOutput + osf.OscGroupOutput);
                    ct.OscGroupFreq = (osf.OscGroupFreq * osf.OscGroupOutput + ct.OscGroupFreq * ct.OscGroupOutput) /
                                      (ct.OscGroupOutput + osf.OscGroupOutput);
                    ct.OscGroupOutput += osf.OscGroupOutput;
                }
                else groupFirings.Add(osf.AbsTimeInd, osf);
            }
        }
    }

    class TimeValue
    {
        public double Time { get; set; }
        public double Value { get; set; }
    }
}
