/*
 * Estimates a tuning factor from about 0.1 s of audio. It runs a small filter and oscillator bank
 * over 76 notes from 55 Hz, then folds each strong firing's frequency ratio to its note into one
 * semitone. The ratios vote in 20 bins, and the result is the weighted mean around the heaviest
 * bin. GetPartialTuning gives a correction factor for a partial, read from table B by note
 * position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;

namespace SonicSharp
{
    using System.Resources;

    public class Tuning
    {
        /// <summary>
        /// provides B for define frequency
        /// </summary>
        static readonly double[] B = new double[]{8e-5, 8e-5, 8e-5, 8e-5, 8e-5, 8e-5, 8e-5, 8e-5,
8e-5, 7e-5, 7e-5, 6e-5, 6e-5, 5e-5, 5e-5, 6e-5,
6e-5, 7e-5, 7e-5, 8e-5, 8e-5, 8e-5, 9e-5, 9e-5,
9.2e-5, 9.36e-5, 9.52e-5, 9.68e-5, 9.84e-5, 10e-5, 11.2e-5, 12.4e-5,
13.6e-5, 14.8e-5, 16.0e-5, 18.0e-5, 20.0e-5, 22.0e-5, 24.0e-5, 26.0e-5,
28.8e-5, 31.6e-5, 34.4e-5, 37.2e-5, 40.0e-5, 44.0e-5, 48.0e-5, 52.0e-5,
56.0e-5, 60.0e-5, 66.0e-5, 72.0e-5, 78.0e-5, 84.0e-5, 90.0e-5, 1.0e-3,
1.1e-3, 1.2e-3, 1.3e-3, 1.4e-3, 1.52e-3, 1.64e-3, 1.76e-3, 1.88e-3,
2.0e-3, 2.2e-3, 2.4e-3, 2.6e-3, 2.8e-3, 3.0e-3, 3.24e-3, 3.48e-3,
3.72e-3, 3.96e-3, 4.2e-3, 4.56e-3, 4.92e-3, 5.28e-3, 5.64e-3, 6.0e-3,
6.375e-3, 6.75e-3, 7.125e-3, 7.5e-3, 7.875e-3, 8.25e-3, 8.625e-3, 9.0e-3};

        /// <summary>
        /// nel is the distance in semitones above 27.5 Hz. Below 0 and from 87 up the end entries
        /// of B are used; between, two neighbours are interpolated linearly. partialNum = 1 always
        /// returns exactly 1.
        /// </summary>
        public static double GetPartialTuning(double freq, int partialNum)
        {
            

                double nel = Math.Log(freq / 27.5) / Math.Log(2) * 12;
                double val;
                if (nel <= 0)
                {
                    val = B[0];
                }
                else if (nel >= 87)
                {
                    val = B[87];
                }
                else
                {
                    int a = (int)nel;
                    int b = a + 1;
                    val = (nel - a) * (B[b] - B[a]) + B[a];
                }
                return Math.Sqrt((1 + val * partialNum * partialNum)/(1+val));
        }
        
        /// <summary>
        /// Uses the random-position variant.
        /// </summary>
        public static double GetTuning(float[] samples, int sampleRate)
        {
            return Tuning.GetTuning(1, samples, sampleRate);
        }

        /// <summary>
        /// random = 0 starts at the first loud sample; any other value tries up to 10 random start
        /// positions.
        /// </summary>
        public static double GetTuning(int random, float[] samples, int sampleRate)
        {
            var s121 = Math.Pow(2, 1.0/12.0);
            // One tenth of a second, for example 4410 samples at 44100 Hz.
            var framesToSample = sampleRate/10;
            var f_factors = new double[76];
            var bFreq = 55.0;


            for (var i = 0; i < 76; i++)
            {
                f_factors[i] = Utils.GetFrequency(i, Globals.UseFrequencyStretching, bFreq);
            }

            var input = new double[framesToSample];
            var groupFirings = new SortedList<int, OscSimFiring>[76];
            for (var i = 0; i < 76; i++)
                groupFirings[i] = new SortedList<int, OscSimFiring>();
            // A smaller bank than the one in OscSim (150 channels up to 5000 Hz) with tuning 1, so
            // the measured ratios are relative to untuned notes.
            var eb = new ErbFilterBank(150, 18.5, 24, 1, 50, 5000, sampleRate);
            lkOscBank bank = new LkOscBankSpike(eb, 76, f_factors, 1, 1, 0, framesToSample, 2, false, sampleRate);
            bank.SetEta(2, 0.5, 0);
            var i1 = 0;

            if (random == 0)
            {
                // Skips samples below 0.002 in magnitude. It throws if the whole recording is that
                // quiet.
                for (; i1 < samples.Length && Math.Abs(samples[i1]) < 0.002F; i1++)
                {
                }
                if (i1 >= samples.Length)
                {
                    throw new Exception("Cannot estimate tuning! Sound too quiet.\\n");
                }
            }
            else
            {
                Random rnd = new Random();
                int tries = 10;
                do
                {
                    // A random start in [0, length - framesToSample), then moved forward to the
                    // first loud sample.
                    i1 = (int) (rnd.NextDouble()*(samples.Length - framesToSample));
                    for (; i1 < samples.Length && Math.Abs(samples[i1]) < 0.002F; i1++)
                    {
                    }
                    tries--;
                } while ((tries > 0)&&(i1 >= samples.Length));
                if (i1 >= samples.Length)
                {
                    throw new Exception("Cannot estimate tuning! Sound too quiet.\\n");
                }
            }

            // Stops at the end of the recording; any remaining entries keep earlier values.
            for (var i = 0; i < framesToSample && i1 < samples.Length; i++)
            {
                input[i] = samples[i1++];
            }

            // The first block only primes the filter state. The following block is the one that
            // gets analysed; past the recording's end it holds zeros, not the priming samples.
            bank.ErbFilterBufferFill(input);
            // Zeroing here makes any part of the analysed block beyond the recording's end stay
            // zero.
            Array.Clear(input, 0, input.Length);
            for (var i = 0; i < framesToSample && i1 < samples.Length; i++)
            {
                input[i] = samples[i1++];
            }
            // The firings of this single step are the only ones used for voting.
            bank.Step(input, 0, groupFirings);

            //=================== Tuning computation =========================

            var votes = new double[20];
            // votes holds weight times ratio per bin, so votes/weights is a weighted mean ratio.
            var weights = new double[20];

            // For each note, strong firings far enough into the block vote with their frequency
            // relative to the note's base.
            for (var i = 0; i < 76; i++)
            {
                var f_base = bank.GetGroupBaseFreq(i);

                foreach (var firing in
                    groupFirings[i].Values.Where(x =>
                        (x.RelTimeInd > eb.maxDelay) && //and is in the middle of the recording
                        (x.OscGroupOutput >= 4) && //and has high output
                        (x.OscGroupFreq > 0))) //and is not a one sample blip
                {
                    // After the two loops the ratio lies in [1, 2^(1/12)).
                    var ind = firing.OscGroupFreq / f_base; //calculates index in the falling list of intervals
                    while (ind >= s121) ind /= s121; //while the index is greater than 1.05946
                    while (ind < 1) ind *= s121;
                    // After the last lines, index is decreased or increased minimal possible times 
                    // so that the index is in the interval <1; 1.05946)
                    // that helps to identify the intervals not greater than one point something tone
                    var indR = (int) (240*Math.Log(ind)/Math.Log(2));
                    //calculation of the index in the list of 20 (divisions of 1/12)

                    if ((indR == 0) && (ind > 1.03))
                        ind /= s121;

                    // The weight is the square root of the envelope at the firing, divided by the
                    // base frequency, so lower notes count more for the same envelope.
                    var w3 = (Math.Sqrt(
                        bank.ErbFiltEnvCurrent[bank.FirstGroupOscBin[i]][firing.RelTimeInd])
                                    / bank.GetGroupBaseFreq(i));
                    // Bin = floor(240*log2(ratio)), 5 cents wide. Example: ratio 1.03 gives
                    // 240*0.04264 ≈ 10.2, so bin 10.
                    votes[indR] += ind*w3;
                    weights[indR] += w3;
                }
            }

            // Picks the bin with the largest weight. If no firing voted, the result is 1.
            int bin = -1;
            double max = 0;
            for (int i = 0; i < 20; i++)
            {
                if (weights[i] > max)
                    max = weights[bin = i];
            }
            if (bin == -1) return 1;
            if (bin == 0)
            {
                // Bin 0 borrows bin 19, whose ratios are divided by a semitone so all three bins
                // lie near 1.
                max = votes[0] + votes[1] + (votes[19] / s121);
                max /= weights[0] + weights[1] + weights[19];
            }
            else if (bin == 19)
            {
                // For bin 19, bins 19 and 18 are divided by a semitone so they match bin 0, which
                // lies just above 1.
                max = (votes[19] / s121) + (votes[18] / s121) + votes[0];
                max /= weights[0] + weights[19] + weights[18];
            }
            else
            {
                // Weighted mean over the chosen bin and its two neighbours.
                max = votes[bin] + votes[bin - 1] + votes[bin + 1];
                max /= weights[bin] + weights[bin + 1] + weights[bin - 1];
            }
            // Results more than a quarter tone sharp are taken a semitone down, keeping the factor
            // near 1. Example: 1.04 becomes about 0.9816.
            if (max > Math.Pow(2, 1.0 / 24.0))
                max /= s121;
            return max;
        }
    }
}
