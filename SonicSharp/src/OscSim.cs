/*
 * Loads a recording and estimates a tuning factor, then runs an ERB filter bank and an oscillator
 * bank over it one hop at a time to track note activity and detect onsets. Init must run first: it
 * builds the note frequencies, sizes every per-note array from numFreqs, builds the banks and the
 * per-note decay tables, and links the public properties to rows of frameSums25. Each
 * StepInputErbOscG call advances the frame start fp by frameStepSize and passes a new block to lkB
 * when the previous one is used up. CalcIIRFrameSums and OscGroupOnset then read the firings that
 * fall inside the current frame.
 */
namespace SonicSharp
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using MathNet.Numerics.Distributions;
    using MathNet.Numerics.LinearAlgebra;
    using MathNet.Numerics.LinearAlgebra.Double;
    using MathNet.Numerics.LinearAlgebra.Double.Factorization;
    using MathNet.Numerics.Random;
    using MathNet.Numerics.Statistics;

    using NAudio;
    using NAudio.Wave;

    
    public class OscSim
    {
        /// <summary>
        /// Sample position of the block most recently passed to lkB.Step; set on the first step and
        /// advanced by buffSize with each new block. Being static, its value is shared by all
        /// instances.
        /// </summary>
        public static int fpP;
        /// <summary>
        /// Absolute sample index of the current frame start. It begins at sTime1*sampleRate and
        /// grows by frameStepSize per step, and firings keyed before it are dropped. Being static,
        /// it is shared by all instances.
        /// </summary>
        public static int fp;
        // Osc Bank parameters
        public int numFreqs;
        /// <summary>
        /// 0 skips tuning estimation and 1 takes a single estimate. Larger values take that many
        /// estimates and merge them with variance-based weights.
        /// </summary>
        public int gTuning;
        /// <summary>
        /// Passed on to the oscillator bank together with startPartial.
        /// </summary>
        public int numPartials;
        private readonly int frameSize;
        /// <summary>
        /// Hop between analysis frames in samples: 441, which is 10 ms when the rate is 44100 Hz.
        /// </summary>
        public readonly int frameStepSize;
        /// <summary>
        /// Analysis start time in seconds. An eTime1 of 0 is replaced in Init by the length of the
        /// recording.
        /// </summary>
        public double sTime1;
        public double eTime1;
        /// <summary>
        /// Spacing in samples of the onset check times; checks fall on its multiples.
        /// </summary>
        public readonly int attackStep;

        /// <summary>
        /// Init rounds this up to a multiple of frameStepSize. The sliding copies depend on that,
        /// because bufferPointer must land exactly on buffSize.
        /// </summary>
        private int buffSize;
        private readonly double startFreq;
        private readonly double gLimit;
        private readonly bool gSync;
        private readonly int startPartial;
        /// <summary>
        /// When nonzero, InitFreqs adds for each note the partials listed in harmonics_list.
        /// </summary>
        private readonly int num_harmonics;
        private readonly int[] harmonics_list;
        /// <summary>
        /// Multiplies the note index passed to Utils.GetFrequency. A value of -1 selects the
        /// variable-step table in InitFreqs.
        /// </summary>
        private readonly double stepFreq;
        /// <summary>
        /// These fields, down to numChannels, are the parameters passed to the ErbFilterBank
        /// constructor in Init.
        /// </summary>
        internal double erbQ;
        private double fOrder;
        private double minBW;
        private double lowFreq;
        private double highFreq;
        private int numChannels;

        // Values for constructing lkOscBank
        private double[] freqs;
        
        // Input and output signal buffers
        private double[] input;
        /// <summary>
        /// One list per note group, sorted by absolute sample position, so the oldest firing is at
        /// index 0. Entries earlier than fp are trimmed on each later step.
        /// </summary>
        private SortedList<int, OscSimFiring>[] groupFirings;
        /// <summary>
        /// Sliding window of buffSize samples per note, holding the envelope of that note's first
        /// oscillator bin. It is shifted left by one hop per step.
        /// </summary>
        private double[][] erbFilterEnv;
        /// <summary>
        /// Same sliding window as erbFilterEnv, holding the raw filter output; CalcIIRFrameSums
        /// reads it.
        /// </summary>
        public double[][] ErbFilter;

        // Array of exponential factors used in various parts of computations
        private double[][] expFactors25;
        /// <summary>
        /// Sample position of the last firing folded into the frame sums, per note. It gives the
        /// gap used to index expFactors25.
        /// </summary>
        private int[] lastGroupFiring;

        private float[] samples;
        public int sampleRate;
        private int sampleIdx;

        #region Classes for using with onset detection algorithm
        
        /// <summary>
        /// The four properties below are not copies: Init points them at rows of frameSums25, so
        /// they change whenever the sums are updated.
        /// </summary>
        public double[] OscGroupOutput { get; private set; }
        
        public double[] OscGroupOutputWithAmplitude { get; private set; }

        public double[] OscGroupFrequency { get; private set; }

        public double[] ErbFilterEnv { get; private set; }
        
        /// <summary>
        /// Stores the six sums calculated by CalcIIRFrameSums() method.
        /// Elements in this array are in correspondence to elements in
        /// arrays OscGroupOutput, OscGroupOutputWithAmplitude,
        /// OscGroupFrequencty, ErbFilterEnv and frequencies in this OscSim
        /// object.
        /// </summary>
        private readonly double[][] frameSums25 = new double[6][];
        
        /// <summary>
        /// List of all onsets obtained by last OscGroupOnset() method call.
        /// </summary>
        public readonly List<PtOnset> ptAllOnsets = new List<PtOnset>();

        #endregion
        
        /// <summary>
        /// Only sets defaults. Buffers, banks and frequencies exist only after Init, so no step
        /// method may be called before it.
        /// </summary>
        public OscSim()
        {
            startFreq = 27.5;
            numFreqs = 88;
            gLimit = 1;
            gSync = true;
            gTuning = 1;
            numPartials = 0;
            startPartial = -1;

            buffSize = 7000;
            frameSize = 7000;

            frameStepSize = 441;
            num_harmonics = 0;
            harmonics_list = null;
            stepFreq = 1;

            this.sTime1 = 0;
            this.eTime1 = 0;

            erbQ = 9.26449;
            fOrder = 1;
            minBW = 24.7;
            lowFreq = 50;
            highFreq = 22050;
            numChannels = 300;
            firstStep = true;
            tuningFactor = 1;

            attackStep = 220;
        }

        /// <summary>
        /// Reads the wave file through WaveUtils, then hands the samples and their rate to the
        /// other overload.
        /// </summary>
        public void Init(string inFileName)
        {
            var t = WaveUtils.ReadWaveToMemory(inFileName);
            var samples = t.Item1;
            var sampleRate = t.Item2;

            Init(samples, sampleRate);
        }

        /// <summary>
        /// InitFreqs must come first, because it may change numFreqs, and every array below is
        /// sized from numFreqs.
        /// </summary>
        public void Init(float[] sam, int sr)
        {
            InitFreqs();

            // Example with the defaults: ceil(7000/441) = 16, so buffSize becomes 16*441 = 7056.
            buffSize = frameSize;
            buffSize = (int)Math.Ceiling((double)buffSize / frameStepSize) * frameStepSize;

            samples = sam;
            sampleRate = sr;

            sampleIdx = 0;
            // Limits the end time to the length of the recording: eTime1 of 0 takes the whole
            // recording, and larger values are clamped to it.
            if (eTime1 == 0)
            {
                eTime1 = (double)samples.Length / sampleRate;
            }
            else
            {
                eTime1 = Math.Min(eTime1, (double)samples.Length / sampleRate);
            }

            // Reading starts at the start time, so samples before sTime1 are never fed to the
            // banks.
            sampleIdx = (int)(sTime1*sampleRate);

            // Pitch Estimation
            tuningFactor = 1;
            // Every estimate comes from Tuning.GetTuning, which throws when it finds no sample
            // loud enough.
            if (!(gTuning == 0))
            {
                if (gTuning == 1)
                {
                    tuningFactor = Tuning.GetTuning(samples, sampleRate);
                }
                else
                {
                    // More advanced tuning from several random places
                    var tunings = new double[gTuning];
                    // First holds each estimate's squared deviation from the mean; it is later
                    // replaced by exponential weights.
                    var weights = new double[gTuning];
                    for (int i = 0; i < gTuning; i++)
                    {
                        tunings[i] = Tuning.GetTuning(1, samples, sampleRate);
                        Console.Write("Tunings of {0:D} is {1,6:F10} \n",i, tunings[i]);
                    }

                    var tuningsMean = MathNet.Numerics.Statistics.Statistics.Mean(tunings);
                    Console.Write("Average tunings:   {0,6:F10}\n\n", tuningsMean);

                    for (int i = 0; i < tunings.Length; i++)
                    {
                        weights[i] = tunings[i] - tuningsMean;
                            //the weight is now a function of tuning deviation from the general mean .^ 2                        

                        weights[i] *= weights[i]; 
                    }
                    

                    double variance;
                    {// Calculating variance to see, whether there is tuning mistake
                        // Sample variance with n-1 in the denominator; gTuning is at least 2 in
                        // this branch.
                        variance = weights.Sum() / (gTuning - 1); //calculatin variance is the mean of the square deviation


                        // A standard deviation above 0.02 suggests some estimates landed a
                        // semitone off. The side holding the majority decides which way the others
                        // are shifted. Example: 1.010, 1.012 and 0.955 give two values of at least
                        // 1, so 0.955*2^(1/12) ≈ 1.0118.
                        if (Math.Sqrt(variance) > 0.02)
                        {// if the std.dev. is less than 20 cents, there is no 1/12 mistake
                            //Checks whether 1/12 scaling is possible
                            int count1 = 0, count2 = 0;
                            for (int i = 0; i < gTuning; i++)
                            {
                                if (tunings[i] >= 1) count1++;
                                else count2++;
                            }
                            double _1_12 = Math.Pow(2, 1.0 / 12.0);
                            var newTunings = (double[]) tunings.Clone();
                            if (count1 > count2)
                                for (int i = 0; i < gTuning; i++)
                                {
                                    if (newTunings[i] < 1) newTunings[i] *= _1_12;
                                }
                            else
                                for (int i = 0; i < gTuning; i++)
                                {
                                    if (newTunings[i] >= 1) newTunings[i] /= _1_12;
                                }
                            //End of 1/12 scaling
                            var mean = MathNet.Numerics.Statistics.Statistics.Mean(newTunings);
                            var newWeights = new double[gTuning];
                            for (int i = 0; i < newTunings.Length; i++)
                            {
                                newWeights[i] = newTunings[i] - mean;
                                newWeights[i] *= newWeights[i];
                                //the weight is now a function of tuning deviation from the general mean .^ 2
                            }
                            var variance1 = newWeights.Sum();
                            variance1 /= (gTuning - 1);
                            // The corrected set is kept only if its spread is smaller, so a true
                            // spread of tunings is left as it is.
                            if (variance1 < variance) //checks whether standard deviation with 1/12 tuning mistake is lower 
                            {
                                tunings = newTunings;
                                weights = newWeights;
                                variance = variance1;
                            }
                        }
                    }
                    //End of variance        
                    for (int i = 0; i < weights.Length; i++)
                    {
                        // Weight = exp(-dev²/(variance+1e-6)). Outlying estimates count less, and
                        // the small constant avoids division by zero when all estimates are equal.
                        weights[i] = Math.Exp(-weights[i] / (variance + 0.000001));
                    }
                    // Weighted mean: the sum of weight times estimate, divided by the sum of the
                    // weights.
                    var tuningW = weights.MultiplyC(tunings).Sum();
                    tuningFactor = tuningW / weights.Sum();
                }

                Console.WriteLine("Tuning factor is: {0,6:F12}", tuningFactor);
            }

            // Four blocks of buffSize samples. The first step fills blocks 1 and 2; later new
            // blocks go into block 3, and the whole array slides left one hop per step.
            input = new double[4 * buffSize];
            
            // Fresh per-note firing lists and windows on each Init, so no firings carry over from
            // an earlier run.
            groupFirings = new SortedList<int, OscSimFiring>[numFreqs];
            erbFilterEnv = new double[numFreqs][];
            ErbFilter = new double[numFreqs][];

            for (var i = 0; i < numFreqs; i++)
            {
                groupFirings[i] = new SortedList<int, OscSimFiring>();
                erbFilterEnv[i] = new double[buffSize];
                ErbFilter[i] = new double[buffSize];
            }

            // Both banks get the estimated tuningFactor, and lkB also gets the note frequencies
            // and the block length buffSize.
            this.eb = new ErbFilterBank(numChannels, 
                                        erbQ, minBW, 
                                        fOrder, 
                                        lowFreq, 
                                        highFreq, 
                                        sampleRate, 
                                        tuningFactor);
            this.lkB = new LkOscBankSpike(eb, 
                                            numFreqs, freqs, tuningFactor, 
                                            numPartials, startPartial, 
                                            buffSize, gLimit, gSync, sampleRate);
            // The transform reads the recording up to the end time only, as the frame sums do.
            this.cqt = new ConstantQ(ConstantQ.ConstantQTypeEnum.Klapuri, samples.Take((int)(eTime1 * sampleRate)).ToArray(), frameStepSize, sampleRate);

            //init internal values
            Globals.LmsFreqScale = new double[numFreqs];
            // Maps each note to the ERB scale entry of its first oscillator bin; the onset scale
            // below drops the first 19 notes.
            Globals.ErbFilterNoteFreqScale = new double[numFreqs];
            for (var i = 0; i < numFreqs; i++)
            {
                Globals.ErbFilterNoteFreqScale[i] = Globals.ErbFilterFreqScale[lkB.FirstGroupOscBin[i]];
                // 55*2^(i/12) Hz, for example i = 12 gives 110 Hz.
                Globals.LmsFreqScale[i] = 55 * Math.Pow(2, ((double)i / 12));
            }

            Globals.OnsetErbFreqScale = Globals.ErbFilterNoteFreqScale.Skip(19).ToArray();

            fp = (int) (sTime1 * sampleRate);

            // Rows used here: 0 is group output, 1 is output with amplitude, 2 is the ERB envelope
            // RMS, and 4 and 5 are tracked frequencies.
            for (int i = 0; i < 6; i++)
            {
                frameSums25[i] = new double[numFreqs];
            }

            for (int i = 0; i < numFreqs; i++)
            {
                // The frequency rows start at each note's nominal frequency, so the smoothed
                // values begin from there and not from zero.
                frameSums25[4][i] = frameSums25[5][i] = freqs[i];
            }


            // The properties share the row arrays; each Init builds new arrays, so references
            // taken before it keep the old ones.
            this.OscGroupFrequency = frameSums25[5];
            this.OscGroupOutput = frameSums25[0];
            this.OscGroupOutputWithAmplitude = frameSums25[1];
            this.ErbFilterEnv = frameSums25[2];
            
            // Array of all last group firings
            lastGroupFiring = new int[numFreqs];
            // Last-firing positions for the onset path, kept apart from lastGroupFiring so the two
            // smoothings do not interfere.
            ptLast = new int[numFreqs];
            // Array of exponential factors used in various parts of computations
            
            expFactors25 = new double[numFreqs][];

            // Per note, a table of exp(-j/(sampleRate*dt)) indexed by the gap j in samples since
            // the previous firing. It starts at 1 and ends at the first entry below 0.01.
            List<double> expList = new List<double>();
            for (int i = 0; i < numFreqs; i++)
            {
                expList.Clear();
                // Time constant of 1.5 periods, clamped to 5–20 ms. Example: 100 Hz gives dt =
                // 0.015 s; at 44100 Hz that is 661.5 samples, so the table ends after about
                // ln(100)*661.5 ≈ 3050 entries.
                double dt  = Math.Max(0.005, Math.Min(0.02, 1.5 / freqs[i]));
                expList.Add(1.0);
                for (int j = 1; expList.Last() > 0.01; j++)
                {
                    expList.Add(Math.Exp(-j/(sampleRate*dt)));
                }
                expFactors25[i] = expList.ToArray();
            }
        }

        /// <summary>
        /// Makes the next StepInputErbOscG do the priming pass; it is cleared after that pass.
        /// </summary>
        private bool firstStep = true;
        /// <summary>
        /// True only just after the priming step; OscGroupOnset uses it to reset its state.
        /// </summary>
        private bool wasFirstStep = false;
        private double tuningFactor;
        public lkOscBank lkB;
        public ConstantQ cqt;
        private ErbFilterBank eb;

        // Fills four buffers one by one, for the fourth there are zeros, and calculates and updates all the necessary values 
        private int bufferPointer;
        /// <summary>
        /// The first call zeroes input, passes a copy of blocks 1–3 (block 1 loaded, the rest zero)
        /// to ErbFilterBufferFill, loads block 2, runs lkB.Step and copies the first buffSize
        /// filter samples. Later calls advance fp, and whenever bufferPointer reaches buffSize they
        /// load the next block and run lkB.Step. Each then slides the windows by one hop and copies
        /// the next hop of filter output from offset bufferPointer.
        /// </summary>
        public void StepInputErbOscG()
        {
            if (firstStep)
            {
                Array.Clear(input, 0, input.Length);
                for (int i = 0; i < buffSize && sampleIdx < samples.Length; i++)
                {
                    // Reading stops at the end of the samples, so a short final block keeps the
                    // zeros or older values beyond it.
                    input[i + buffSize] = samples[sampleIdx++];
                }
                lkB.ErbFilterBufferFill(input.Skip(buffSize).ToArray());

                for (int i = 0; i < buffSize && sampleIdx < samples.Length; i++)
                {
                    input[2 * buffSize + i] = samples[sampleIdx++];
                }
                fpP = (int)(sTime1 *sampleRate);
                // The offset 2*buffSize tells lkB where in input the new block starts.
                lkB.Step(input, 2 * buffSize, groupFirings);

                // Setting the pointer to buffSize makes the very next call load block 3 at once.
                bufferPointer = buffSize;

                for (var i = 0; i < numFreqs; i++)
                {
                    Array.Copy(lkB.ErbFiltEnvCurrent[lkB.FirstGroupOscBin[i]], 0, erbFilterEnv[i],
                               0, buffSize);
                    Array.Copy(lkB.ErbFiltCurrent[lkB.FirstGroupOscBin[i]], 0, ErbFilter[i],
                               0, buffSize);
                }

                fp = (int)(sTime1 * sampleRate);
                firstStep = false;
                wasFirstStep = true;
                
            } 
            else {
                wasFirstStep = false;
                // The frame start advances by one hop on every call after the first.
                fp += frameStepSize;
                if (bufferPointer >= buffSize)
                {
                    for (int i = 0; i < buffSize && sampleIdx < samples.Length; i++)
                    {
                        input[3 * buffSize + i] = samples[sampleIdx++];
                    }
                    // Advances by one block, matching the new samples placed at 3*buffSize.
                    fpP += buffSize;
                    lkB.Step(input, 3 * buffSize, groupFirings);
                    
                    bufferPointer = 0;
                    
                }
                for (var i = 0; i < numFreqs; i++)
                {
                // Removes those firings which are too old
                while ((groupFirings[i].Count > 0) && (groupFirings[i].Keys[0] < fp))
                {
                    // SortedList keeps keys in ascending order, so removing index 0 drops the
                    // oldest firing first.
                    groupFirings[i].RemoveAt(0);
                }
                
                // Drops the oldest hop from each window and appends frameStepSize samples of lkB's
                // current channel output, taken from bufferPointer.
                Array.Copy(erbFilterEnv[i], frameStepSize, erbFilterEnv[i],
                            0, buffSize - frameStepSize);
                Array.Copy(ErbFilter[i], frameStepSize, ErbFilter[i],
                            0, buffSize - frameStepSize);
                Array.Copy(lkB.ErbFiltEnvCurrent[lkB.FirstGroupOscBin[i]], bufferPointer, erbFilterEnv[i], 
                            buffSize - frameStepSize, frameStepSize);
                Array.Copy(lkB.ErbFiltCurrent[lkB.FirstGroupOscBin[i]], bufferPointer, ErbFilter[i],
                            buffSize - frameStepSize, frameStepSize);
                }

                // Slides the input left by one hop. After buffSize/frameStepSize steps, for
                // example 16, the latest block has moved from slot 3 into slot 2.
                Array.Copy(input, frameStepSize, input, 0, 4 * buffSize - frameStepSize);
                bufferPointer += frameStepSize;
            }
        }

        /// <summary>
        /// Caculation of all frame sums, i.e. sums of firings in each
        /// group of oscillators.
        /// 
        /// The computation is based on the strength of the
        /// "memory" of preceding firing
        /// </summary>
        public void CalcIIRFrameSums()
        {
            // For each note, folds the firings of the current frame into exponentially smoothed
            // sums, then updates the RMS of the filter output over one hop. Run it once per step:
            // firings are not consumed, so a second call on the same frame applies them again.
            for (var i = 0; i < numFreqs; i++) //handles numFreqs of frequencies
            {
                foreach (var firing in groupFirings[i].Values)
                {
                    // Only firings before fp+frameStepSize belong to this frame; firings before fp
                    // were already trimmed.
                    if (firing.AbsTimeInd >= fp + frameStepSize) break;
                    // Zero-output firings are skipped and do not update lastGroupFiring.
                    if (firing.OscGroupOutput != 0)
                    {
                        // The gap selects the decay factor; gaps past the table use its last entry
                        // (below 0.01), so the new value almost replaces the old one. A gap of 0
                        // gives factor 1, leaving the sum unchanged.
                        int diff = Math.Min(firing.AbsTimeInd - lastGroupFiring[i], expFactors25[i].Length - 1);
                        lastGroupFiring[i] = firing.AbsTimeInd;
                        var expFactor = expFactors25[i][diff];
                        var tmpFactor = 1 - expFactor;
                        // Example: with a factor of 0.5, the sum becomes half the old value plus
                        // half the firing output.
                        frameSums25[0][i] = expFactor * frameSums25[0][i] + tmpFactor*firing.OscGroupOutput;
                        frameSums25[1][i] = expFactor * frameSums25[1][i] + tmpFactor*firing.OscGroupOutAndAmplitude;
                        if (firing.Osc1Freq != 0)
                        {
                            // Frequency rows update only when the firing reports a frequency. The
                            // old value is taken as an absolute value before blending.
                            frameSums25[4][i] = expFactor * Math.Abs(frameSums25[4][i]) + tmpFactor*firing.Osc1Freq;
                            frameSums25[5][i] = expFactor * Math.Abs(frameSums25[5][i]) + tmpFactor*firing.OscGroupFreq;
                        }
                    }
                }
                // The one-sample decay drives a recursive RMS: sqrt(a*prev² + (1-a)*x²), run over
                // the first frameStepSize samples of the window.
                var bQuot = 1 - expFactors25[i][1];
                for (var j = 0; j < frameStepSize; j++)
                {
                    frameSums25[2][i] =
                        Math.Sqrt(expFactors25[i][1]*frameSums25[2][i]*frameSums25[2][i] +
                                  bQuot*ErbFilter[i][j]*ErbFilter[i][j]);
                }
            }
        }

        /// <summary>
        /// Method used to weight one row in graphs according to the occurences of the tones,
        /// according to actual power of peaks.
        /// </summary>
        /// <returns></returns>
        private double[] CalcAndApplyInterGroupWeights()
        {
            // Bounds of ±2^(1/48), a quarter semitone. A ratio within them of a whole number
            // counts as a harmonic.
            var invHalfTone = Math.Pow(2, -1.0 / 48);
            var halfTone = Math.Pow(2, 1.0 / 48);
            // Notes with row-0 output above 2 count as sounding tones; their frequency is |row 5|.
            // The weights default to 1 for all other notes.
            var bc = frameSums25[0];
            var firingRates = frameSums25[5];
            var weights = ArrayUtils.Create(bc.Length, 1.0);
            var tones = firingRates.Select((x, i) => new { val = Math.Abs(x), idx = i })
                .Where(x => bc[x.idx] > 2).ToArray();
            // With no sounding tone the weights are all 1 and no row is changed.
            if (tones.Length == 0) return weights;
            Vector<double> impliedFundamental = new DenseVector(tones.Length);
            Vector<double> implies = new DenseVector(tones.Length);
            for (var i = 0; i < tones.Length; i++)
            {
                implies.Clear();
                var baseTone = tones[i].val;
                // The number of harmonics expected below 4000 Hz, capped at 10. Once it is at most
                // 1 (base above 2000 Hz) the loop stops; later tones are not used as bases.
                var pow = Math.Min(10, Math.Floor(4000 / baseTone));
                if (pow <= 1) break;
                var noImplied = 0;
                for (var j = i + 1; j < tones.Length; j++)
                {
                    // Only tones later in index order are tested as harmonics of this base.
                    var qut = tones[j].val / baseTone;
                    var qutRound = Math.Round(qut);
                    var qutRem = qut / qutRound;
                    if ((qutRem >= invHalfTone) && (qutRem <= halfTone))
                    {
                        noImplied++;
                        // Higher harmonics imply the base more strongly: harmonic 3 gives 0.3, and
                        // harmonics of 10 or more give 1.
                        implies[j] = Math.Min(1, qutRound / 10);
                    }
                }
                if (noImplied > 0)
                {
                    // Share of the expected harmonics actually found. Example: base 100 Hz (pow
                    // 10) with five harmonics gives extent 0.5. A third harmonic then contributes
                    // 0.3*0.5-0.1 = 0.05, and values below zero are zeroed.
                    var extent = Math.Min(1, noImplied / pow);
                    var ifString = (implies * extent) - 0.1;
                    ifString.CoerceZero(x => x < 0);
                    impliedFundamental += ifString;
                }
            }
            // Weight = max(1 - accumulated support, 0.05). A tone well explained as another's
            // harmonic is scaled down in rows 0–2, but never below 5%.
            impliedFundamental.Map(x => Math.Max(1 - x / 1, 0.05), impliedFundamental);
            for (var i = 0; i < tones.Length; i++)
            {
                bc[tones[i].idx] *= impliedFundamental[i];
                frameSums25[1][tones[i].idx] *= impliedFundamental[i];
                frameSums25[2][tones[i].idx] *= impliedFundamental[i];
                weights[tones[i].idx] = impliedFundamental[i];
            }
            return weights;
        }

        /// <summary>
        /// Function that detects onsets in music. Detected onsets are
        /// collected in ptAllOnsets.
        /// </summary>
        /// <returns>filtered output of each oscillator group for the current frame</returns>
        public double[] OscGroupOnset()
        {
            // Returns a copy of the smoothed outputs at the last check time, so callers cannot
            // change the internal state.
            double[] omf = new double[numFreqs];
            int ln;

            // After the priming step, all onset state and the onset list start empty again.
            if (wasFirstStep)
            {
                onsOscGroupOutputF = new double[numFreqs];
                ptOscGroupOutputs = new double[numFreqs];
                onsOldOscGOutF = new double[numFreqs];
                onsOgAttackAmpl = new double[numFreqs];
                onsOscGroupState = new int[numFreqs];

                ptAllOnsets.Clear();
                ptAOI = ArrayUtils.Create(numFreqs, -1);
            }

            // Index of the last firing consumed per note in this call. Starting at -1, each call
            // scans the trimmed lists from the front.
            int[] la = new int[numFreqs];
            ArrayUtils.Fill(la, -1);

            // The first check time is the first multiple of attackStep at or after fp. Example: fp
            // = 1000 and attackStep = 220 give d = 120, so checks fall at 1100 and 1320, both
            // below 1441.
            int d = (fp % attackStep);
            bool wasOnset = false;
            for (ln = fp + ((d == 0) ? 0 : attackStep - d); ln < fp + frameStepSize; ln += attackStep)
            {
                for (var i = 0; i < numFreqs; i++)
                {
                    var gf = groupFirings[i];
                    // Consumes each note's firings that lie before this check time; later check
                    // times in the frame go on from la[i].
                    for (var j = la[i] + 1; j < gf.Count; j++)
                    {
                        if (gf.Keys[j] >= ln)
                        {
                            break;
                        }

                        var firing = gf.Values[j];

                        la[i] = j;

                        // Only positive outputs feed the onset smoothing.
                        if (firing.OscGroupOutput <= 0)
                        {
                            continue;
                        }

                        // Same gap-based decay as in CalcIIRFrameSums, but with its own
                        // last-firing positions.
                        var diff = Math.Min(firing.AbsTimeInd - ptLast[i],
                                            expFactors25[i].Length - 1);
                        ptLast[i] = firing.AbsTimeInd;
                        ptOscGroupOutputs[i] = expFactors25[i][diff] * ptOscGroupOutputs[i] +
                                               (1 - expFactors25[i][diff]) * firing.OscGroupOutput;
                    }

                    // Further smoothing: 30% of the current value plus 70% of the value at the
                    // previous check.
                    onsOscGroupOutputF[i] = 0.3 * ptOscGroupOutputs[i] + 0.7 * onsOldOscGOutF[i];
                }
                // Runs after every note has been updated, because it compares the new smoothed
                // values with the old ones.
                wasOnset |= GetOscGroupOnset(ln);
  
                // The current values become the reference for the next check time, including the
                // next frame's first check.
                Array.Copy(onsOscGroupOutputF, onsOldOscGOutF, onsOscGroupOutputF.Length);

            }
            Array.Copy(onsOscGroupOutputF, omf, omf.Length);
            return omf;
        }

        
        /// <summary>
        /// State that persists across frames between resets in OscGroupOnset.
        /// </summary>
        private double[] onsOscGroupOutputF;
        private double[] ptOscGroupOutputs;
        private double[] onsOldOscGOutF;
        private int[] ptLast;
        double[] onsOgAttackAmpl;

        /// <summary>
        /// Per note: 0 waits for a rise, 1 is on an attack.
        /// </summary>
        public int[] onsOscGroupState;
        /// <summary>
        /// Per note, the index in ptAllOnsets of the onset being followed, or -1.
        /// </summary>
        public int[] ptAOI;
        /// <summary>
        /// Per-note state machine run at each check time. When waiting, rises accumulate and any
        /// fall resets the sum; once the sum passes 10, an onset is recorded. Example: rises of 4,
        /// 4 and 3 reach 11, so the onset fires on the third. It returns whether any note started
        /// an onset.
        /// </summary>
        private bool GetOscGroupOnset(int cTime)
        {
            // The onset time in seconds comes from the absolute check sample.
            var time = (double)cTime / sampleRate;
            var retVal = false;
 

            for (var i = 0; i < numFreqs; i++)
            {
                if (onsOscGroupState[i] == 0)
                {
                    // Equal values count as a rise of zero, so a flat stretch does not reset the
                    // sum.
                    if (onsOscGroupOutputF[i] >= onsOldOscGOutF[i])
                    {
                        onsOgAttackAmpl[i] += (onsOscGroupOutputF[i] - onsOldOscGOutF[i]);
                        if (onsOgAttackAmpl[i] > 10)
                        {
                            onsOscGroupState[i] = 1;
                            ptAllOnsets.Add(new PtOnset
                                {
                                    Time = time,
                                    strength = onsOscGroupOutputF[i],
                                });
                            retVal = true;
                            // The onset's index is kept so later checks can raise its peak
                            // strength.
                            ptAOI[i] = ptAllOnsets.Count - 1;
                            ptAllOnsets[ptAOI[i]].noteNumber = i;
                            ptAllOnsets[ptAOI[i]].attackStrength = onsOgAttackAmpl[i];
                        }
                    }
                    else // fell
                    {
                        onsOgAttackAmpl[i] = 0;
                    }
                }
                else if (onsOscGroupState[i] == 1) // on attack
                {
                    // During an attack, further rises add to the attack sum. A new maximum updates
                    // the recorded strength and the attack strength.
                    if (onsOscGroupOutputF[i] >= onsOldOscGOutF[i])
                    {
                        onsOgAttackAmpl[i] += (onsOscGroupOutputF[i] - onsOldOscGOutF[i]);


                        if (onsOscGroupOutputF[i] > ptAllOnsets[ptAOI[i]].strength)
                        {
                            ptAllOnsets[ptAOI[i]].strength = onsOscGroupOutputF[i];
                            ptAllOnsets[ptAOI[i]].attackStrength = onsOgAttackAmpl[i];
                        }
                    }
                    else if (onsOscGroupOutputF[i] < (ptAllOnsets[ptAOI[i]].strength - 2))
                    {
                        // A drop of more than 2 below the recorded peak ends the attack, so the
                        // note can trigger again. A smaller drop stays on the attack and subtracts
                        // from the sum.
                        onsOscGroupState[i] = 0;
                        onsOgAttackAmpl[i] = 0;
                        ptAOI[i] = -1;
                    }
                    else //keep on attack
                        onsOgAttackAmpl[i] += (onsOscGroupOutputF[i] - onsOldOscGOutF[i]);
                }
            }

            return retVal;
        }


        /// <summary>
        /// Fills freqs and may change numFreqs: a variable-step table, a note list with harmonics,
        /// or a plain note list.
        /// </summary>
        private void InitFreqs()
        {
            // Steps in semitones: 1 below 220 Hz, 1/2 from 220 Hz and 1/4 from 880 Hz, stopping at
            // 5000 Hz.
            if (stepFreq == -1)//generate accoring to some table, not advised
            {
                double step = 1.0;
                var frequencies = new List<double>();
                double f1 = startFreq;
                double f2 = 0.0;
                // The thresholds test f1, computed directly from startFreq, while the stored value
                // comes from Utils.GetFrequency.
                while (f1 < 5000)
                {
                    frequencies.Add(Utils.GetFrequency(f2, Globals.UseFrequencyStretching, startFreq));
                    if (f1 >= 880)
                        step = 1.0 / 4;
                    else if (f1 >= 220)
                        step = 1.0 / 2;
                    f2 += step;
                    f1 = startFreq * Math.Pow(2.0, (f2) / 12.0);

                }
                // numFreqs becomes the number of entries generated, replacing the constructor
                // value.
                numFreqs = frequencies.Count;
                freqs = new double[numFreqs];
                for (var i = 0; i < numFreqs; i++)
                {
                    freqs[i] = frequencies[i];
                }
            }
            else
            {
                if (num_harmonics != 0)
                {
                    freqs = new double[numFreqs * num_harmonics];
                    int k = 0;
                    for (var i = 0; i < numFreqs; i++)
                    {
                        int base_freq = k;
                        // The base of each group uses startFreq scaled by the first entry of
                        // harmonics_list.
                        freqs[k++] = Utils.GetFrequency(i * stepFreq, Globals.UseFrequencyStretching,
                                               startFreq*harmonics_list[0]);
                        for (var j = 1; j < num_harmonics; j++)
                        {
                            // Each further partial is the base times its number, corrected by
                            // GetPartialTuning. Partials above 6000 Hz are left out, so groups can
                            // differ in size.
                            if (freqs[base_freq]*harmonics_list[j]*Tuning.GetPartialTuning(freqs[base_freq],harmonics_list[j]) <= 6000)
                                //filter freqs over 6000 Hz
                                freqs[k++] = freqs[base_freq]*harmonics_list[j]*Tuning.GetPartialTuning(freqs[base_freq],harmonics_list[j]); 
                        }
                    }
                    // numFreqs becomes the count actually stored; the tail of freqs beyond it is
                    // left unused.
                    numFreqs = k;
                }
                else
                {
                    freqs = new double[numFreqs];
                    for (var i = 0; i < numFreqs; i++)
                    {
                        // One frequency per note index, scaled by stepFreq.
                        freqs[i] = Utils.GetFrequency(i*stepFreq, Globals.UseFrequencyStretching, startFreq);
                    }
                }

            }
        }
    }
}
