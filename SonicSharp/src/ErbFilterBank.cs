/*
 * Splits an audio signal into many band-pass channels, each a gammatone-style cascade of four
 * second-order IIR sections that share one pole pair, and can also produce a smoothed power
 * envelope per channel. The constructor only picks centre frequencies and stores them in
 * Globals.ErbFilterFreqScale. MakeErbFilters then computes the coefficients and measures each
 * channel's group delay by filtering an impulse. ERBFilterBankStep processes one block at a time,
 * carrying filter and envelope history in state and the tail of the previous input in inputbuf.
 * Blocks must therefore arrive in order and match the size the buffers were prepared for.
 * Per-channel read offsets shift the input so that all channels' responses peak together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace SonicSharp
{
    public class ErbFilterBank
    {
        /// <summary>
        /// Channel count requested by the caller; when a tuning factor is given, CalcFrequencies
        /// overwrites it with 500, and it always ends equal to numFilterChannels.
        /// </summary>
        public int numTotalFilterChannels;

        /// <summary>
        /// ERB model parameters: the bandwidth at f is ((f/EarQ)^order + minBW^order)^(1/order),
        /// and EarQ*minBW also sets the spacing of the default frequency list.
        /// </summary>
        public double EarQ;
        public double minBW;
        public double order;
        public double lowFreq;
        public double highFreq;
        public int srate;

        /// <summary>
        /// Centre frequencies in Hz, ascending once CalcFrequencies has run; the same array object
        /// is stored in Globals.ErbFilterFreqScale, so writing into one changes the other.
        /// </summary>
        public double[] freqList;
        /// <summary>
        /// Ten coefficients per channel at n*10: 0 is A0, 1 to 4 are the A1 of the four cascaded
        /// stages, 5 is A2, 6 is B0, 7 is B1, 8 is B2, and 9 is the centre-frequency gain that
        /// stage one divides by.
        /// </summary>
        public double[] erbFilters;
        /// <summary>
        /// Eighteen doubles per channel at n*18: stage k (0 to 3) keeps its last two inputs and
        /// outputs at 4k to 4k+3, and slot 17 holds the envelope carried over by the final stage.
        /// </summary>
        public double[] state;

        /// <summary>
        /// Scratch block that alternates with the channel's output row between cascade stages; its
        /// length has to equal the block size given to ERBFilterBankStep.
        /// </summary>
        public double[] buffer;

        /// <summary>
        /// Per-channel delay in samples of the impulse response's energy centroid, shifted so the
        /// smallest is 0; maxDelay is the largest.
        /// </summary>
        public int[] groupDelay;
        /// <summary>
        /// Per-channel start index into inputbuf for stage one, copied from groupDelay. A channel
        /// with more filter delay reads newer input, so every channel ends up delayed by the same
        /// total, and the whole bank lags by maxDelay samples.
        /// </summary>
        public int[] inputpIdx;
        /// <summary>
        /// Holds the last maxDelay samples of the previous block followed by the current block, so
        /// that every channel's read window stays inside it.
        /// </summary>
        public double[] inputbuf;
        public int maxDelay;
        public int numFilterChannels;

        /// <summary>
        /// Null arguments take the defaults shown. A tF of 0, the default, selects ERB spacing
        /// between lowFreq and highFreq; any other value selects the 500-channel scale multiplied
        /// by tF. Only frequencies are set here: MakeErbFilters has to run before
        /// ERBFilterBankStep, which reads erbFilters, inputpIdx and maxDelay.
        /// </summary>
        public ErbFilterBank(int? nc, double? eQ, double? mBW, double? ord, double? lF, double? hF, int? sr, double? tF = null)
        {
            numTotalFilterChannels = nc ?? 300;
            EarQ = eQ ?? 9.26449;
            minBW = mBW ?? 24.7;
            order = ord ?? 1;
            lowFreq = lF ?? 50;
            highFreq = hF ?? 22050;
            srate = sr ?? 44100;

            freqList = null;
            erbFilters = null;
            state = null;
            buffer = null;
            groupDelay = null;
            inputpIdx = null;
            inputbuf = null;

            maxDelay = 0;

            CalcFrequencies(tF ?? 0);
        }

        /// <summary>
        /// Sizes the work buffers for blocks of size samples and resets each channel's read offset.
        /// It relies on groupDelay and inputpIdx already existing, and CalcGroupDelays allocates
        /// them. inputbuf starts zeroed, so the history carried into the first block is silence.
        /// </summary>
        public void PrepareBuffer(int size)
        {
            buffer = new double[size];

            inputbuf = new double[size + maxDelay];
            if (maxDelay != 0)
            {
                Array.Copy(groupDelay, inputpIdx, groupDelay.Length);
            }
            else
            {
                Array.Clear(inputpIdx, 0, inputpIdx.Length);
            }
        }

        private void CalcFrequencies(double tF)
        {
            int i = 0;
            if (tF == 0)
            {
                numFilterChannels = numTotalFilterChannels;
                freqList = new double[numTotalFilterChannels];
                for (; i < numTotalFilterChannels; i++)
                {
                    // Steps evenly on a log scale of f + EarQ*minBW, working down from highFreq. i
                    // = N-1 gives exactly lowFreq, while i = 0 sits one step below highFreq, so
                    // highFreq itself is never a centre. With the defaults (EarQ*minBW ≈ 228.8 and
                    // 300 channels), the top channel is about 21727 Hz and the bottom one 50 Hz.
                    freqList[i] = -(EarQ * minBW)
                                  + (Math.Exp((i + 1)
                                              * (-(Math.Log(highFreq + EarQ * minBW))
                                                 + Math.Log(lowFreq + EarQ * minBW)) / numTotalFilterChannels)
                                     * (highFreq + EarQ * minBW));
                }
            }
            else
            {
                // This branch always yields 500 channels; lowFreq, highFreq and the requested
                // channel count play no part in it.
                List<double> cfList = new List<double>(300);
                for (i = 0; i < 500; i++)
                {
                    // Sixty steps per octave starting at 27.5*tF: with tF = 1, i = 60 gives 55 Hz
                    // and i = 499 gives about 8767 Hz.
                    double cf = 27.5 * Math.Pow(2, i / 60.0) * tF;

                    cfList.Add(cf);
                }

                numTotalFilterChannels = numFilterChannels = cfList.Count;

                freqList = cfList.ToArray();
            }
            // The ERB branch comes out descending, so this sort puts channel 0 at the lowest
            // frequency in both branches.
            Array.Sort(freqList);
            Globals.ErbFilterFreqScale = freqList;

        }

        /// <summary>
        /// Measures each channel's delay by filtering a unit impulse placed midway in a 0.1 s block
        /// and taking the energy-weighted mean index of the response. It reuses ERBFilterBankStep
        /// while maxDelay is 0 and every offset is 0, so no alignment is applied during the
        /// measurement.
        /// </summary>
        private void CalcGroupDelays()
        {
            int sLen = (int)(srate * 0.1); // 0.1 second GammaTone response
            double[] ys = new double[sLen];
            double[][] bm = new double[numFilterChannels][];
            for (int i = 0; i < bm.Length; i++)
            {
                bm[i] = new double[sLen];
            }
            // The impulse sits at sLen/2 (2205 at 44100 Hz), and that index is subtracted below,
            // so each delay counts from the impulse rather than from the start of the block.
            ys[sLen / 2] = 1.0f;

            inputpIdx = new int[numFilterChannels];
            groupDelay = new int[numFilterChannels];
            maxDelay = 0;
            // resetState starts every filter from zero; after construction buffer is still null,
            // so PrepareBuffer sizes the buffers to sLen and clears the offsets.
            ERBFilterBankStep(ys, 0, sLen, bm, null, true);
            int minDelay = 10000;
            for (int n = 0; n < numFilterChannels; n++)
            {
                double wsum = 0;
                double nWsum = 0;
                for (int i = 0; i < sLen; i++)
                {
                    double tmp = Math.Abs(bm[n][i]);
                    tmp = tmp * tmp;
                    wsum += tmp * i;
                    nWsum += tmp;
                }
                // Squared samples weight each index: for example, energy centred at index 2217
                // gives 2217 - 2205 = 12 samples, and the int cast drops any fraction.
                groupDelay[n] = (int)(wsum / nWsum) - sLen / 2;

                if (groupDelay[n] < minDelay)
                    minDelay = groupDelay[n];
            }

            // Shifts the delays so the least-delayed channel gets 0: delays of 12 and 340 become 0
            // and 328, and maxDelay becomes 328.
            for (int n = 0; n < numFilterChannels; n++)
            {
                groupDelay[n] -= minDelay;
                if (groupDelay[n] > maxDelay)
                    maxDelay = groupDelay[n];

            }
            // The measurement's buffers are dropped, so the next reset step, or PrepareBuffer,
            // sizes them for its own block and these delays.
            buffer = null;

        }
        /// <summary>
        /// Computes every channel's coefficients from freqList, EarQ, minBW, order and srate, then
        /// measures the group delays. It has to run before any ERBFilterBankStep call, because that
        /// method reads erbFilters, inputpIdx and maxDelay.
        /// </summary>
        public void MakeErbFilters()
        {
            state = new double[numFilterChannels * 6 * 3];
            erbFilters = new double[numFilterChannels * 10];
            Complex i = new Complex(0, 1);
            double dt = 1.0 / srate;
            double[] erb1 = new double[numFilterChannels];
            // erb1 is the pole bandwidth per sample. The ERB (order 1 gives f/EarQ + minBW) is
            // scaled by 2π times the gammatone bandwidth factor 1.019. For 1000 Hz at 44100 Hz:
            // (108 + 24.7) Hz * 6.40 / 44100 ≈ 0.0193.
            for (int n = 0; n < numFilterChannels; n++)
                erb1[n] = 2 * Math.PI * 1.019
                          * Math.Pow(
                              (Math.Pow((freqList[n] / EarQ), (order))) + Math.Pow(minBW, (order)),
                              (1 / (order))) * dt;

            for (int n = 0; n < numFilterChannels; n++)
            {
                // Centre frequency in radians per sample: for example, 1000 Hz at 44100 Hz gives
                // about 0.1425.
                double cFreq = 2 * freqList[n] * Math.PI * dt;
                erbFilters[n * 10 + 0] = dt; //A0[n]
                erbFilters[n * 10 + 5] = 0; //A2[n]
                erbFilters[n * 10 + 6] = 1; //B0[n]
                // B1 and B2 place a conjugate pole pair at radius exp(-erb1) and angle cFreq. All
                // four stages share it, so a wider band makes every stage decay faster.
                erbFilters[n * 10 + 7] = -2 * Math.Cos(cFreq) / Math.Exp(erb1[n]); //B1[n]
                erbFilters[n * 10 + 8] = Math.Exp(-2 * erb1[n]); //B2[n]
                // The four stages differ only in A1, which sets each stage's zero; the four sign
                // combinations around the sqrt(3 ± 2^1.5) sine terms give one zero per stage.
                erbFilters[n * 10 + 1] = -(2 * dt * Math.Cos(cFreq) / Math.Exp(erb1[n])
                                           + 2 * Math.Sqrt(3 + Math.Pow(2, 3 / 2.0)) * dt * Math.Sin(cFreq)
                                             / Math.Exp(erb1[n])) / 2.0; // A1[n]
                erbFilters[n * 10 + 2] = -(2 * dt * Math.Cos(cFreq) / Math.Exp(erb1[n])
                                           - 2 * Math.Sqrt(3 + Math.Pow(2, 3 / 2.0)) * dt * Math.Sin(cFreq)
                                             / Math.Exp(erb1[n])) / 2.0; // A11[n]
                erbFilters[n * 10 + 3] = -(2 * dt * Math.Cos(cFreq) / Math.Exp(erb1[n])
                                           + 2 * Math.Sqrt(3 - Math.Pow(2, 3 / 2.0)) * dt * Math.Sin(cFreq)
                                             / Math.Exp(erb1[n])) / 2.0; // A12[n]
                erbFilters[n * 10 + 4] = -(2 * dt * Math.Cos(cFreq) / Math.Exp(erb1[n])
                                           - 2 * Math.Sqrt(3 - Math.Pow(2, 3 / 2.0)) * dt * Math.Sin(cFreq)
                                             / Math.Exp(erb1[n])) / 2.0; // A13[n]
                // Magnitude of the whole four-stage cascade evaluated at z = exp(i*cFreq): the
                // product of the four numerators over the shared denominator to the fourth power.
                // ERBFilterBankStep divides only stage one's numerator by it, which gives the
                // channel unit gain at its centre frequency.
                erbFilters[n * 10 + 9] =
                    Complex.Abs(
                        ((-2) * Complex.Exp(4 * i * freqList[n] * Math.PI * dt) * dt + (2)
                         * Complex.Exp(-erb1[n] + 2 * i * freqList[n] * Math.PI * dt) * dt * (Math.Cos(
                             2 * freqList[n] * Math.PI * dt) - Math.Sqrt(3 - Math.Pow((2), (3 / 2.0)))
                                                                                     * Math.Sin(
                                                                                         2 * freqList[n] * Math.PI
                                                                                         * dt)))
                        * ((-2) * Complex.Exp(4 * i * freqList[n] * Math.PI * dt) * dt + (2)
                           * Complex.Exp(-erb1[n] + 2 * i * freqList[n] * Math.PI * dt) * dt * (Math.Cos(
                               2 * freqList[n] * Math.PI * dt) + Math.Sqrt(3 - Math.Pow((2), (3 / 2.0)))
                                                                                           * Math.Sin(
                                                                                               2 * freqList[n] * Math.PI
                                                                                               * dt)))
                        * ((-2) * Complex.Exp(4 * i * freqList[n] * Math.PI * dt) * dt + (2)
                           * Complex.Exp(-erb1[n] + 2 * i * freqList[n] * Math.PI * dt) * dt * (Math.Cos(
                               2 * freqList[n] * Math.PI * dt) - Math.Sqrt(3 + Math.Pow((2), (3 / 2.0)))
                                                                                           * Math.Sin(
                                                                                               2 * freqList[n] * Math.PI
                                                                                               * dt)))
                        * ((-2) * Complex.Exp(4 * i * freqList[n] * Math.PI * dt) * dt + (2)
                           * Complex.Exp(-erb1[n] + 2 * i * freqList[n] * Math.PI * dt) * dt * (Math.Cos(
                               2 * freqList[n] * Math.PI * dt) + Math.Sqrt(3 + Math.Pow((2), (3 / 2.0)))
                                                                                           * Math.Sin(
                                                                                               2 * freqList[n] * Math.PI
                                                                                               * dt))) / (Complex.Pow(
                                                                                                              (-2
                                                                                                               / Math.Exp(
                                                                                                                   2
                                                                                                                   * erb1[n])
                                                                                                               - 2
                                                                                                               * Complex
                                                                                                                 .Exp(
                                                                                                                     4 * i
                                                                                                                     * freqList
                                                                                                                         [
                                                                                                                         n
                                                                                                                     ]
                                                                                                                     * Math
                                                                                                                         .PI
                                                                                                                     * dt)
                                                                                                               + 2 * (1
                                                                                                                      + Complex
                                                                                                                        .Exp(
                                                                                                                            4
                                                                                                                            * i
                                                                                                                            * freqList
                                                                                                                                [
                                                                                                                                n
                                                                                                                            ]
                                                                                                                            * Math
                                                                                                                                .PI
                                                                                                                            * dt))
                                                                                                               / Complex
                                                                                                                 .Exp(
                                                                                                                     erb1[
                                                                                                                         n])),
                                                                                                              4)));
            }
            // The delays are measured through the coefficients just set, so this call has to come
            // last.
            CalcGroupDelays();
        }

        /// <summary>
        /// Filters bufSize samples of input, starting at inpOff, through each channel's four stages
        /// into output[j]. When amplitudes is given, it also writes the final stage's smoothed
        /// power envelope into amplitudes[j] and a per-sample maximum into
        /// amplitudes[numFilterChannels], so that array needs one more row than there are channels.
        /// bufSize must match the prepared buffers and be at least 2.
        /// </summary>
        public void ERBFilterBankStep(double[] input, int inpOff, int bufSize, double[][] output, double[][] amplitudes,
                                      bool resetState)
        {
            if (resetState)
            {
                // A zeroed state makes this block start as if silence came before it; an existing
                // buffer is kept, so a reset does not resize it.
                state = new double[numFilterChannels * 6 * 3];
                if (buffer == null)
                {
                    PrepareBuffer(bufSize);
                }
            }

            // Slides the tail of the last block (indices bufSize to bufSize+maxDelay-1) to the
            // front, so channels with early offsets still read the previous samples in order.
            if (maxDelay != 0)
            {
                Array.Copy(inputbuf, bufSize, inputbuf, 0, maxDelay);
            }
            Array.Copy(input, inpOff, inputbuf, maxDelay, bufSize);
            // The stages alternate between buffer and output[j] because AmpFilter reads input[i-1]
            // after writing output[i-1]; running a stage in place would overwrite input it still
            // needs.
            for (int j = 0; j < numFilterChannels; j++)
            {
                // Stage one reads this channel's aligned window of inputbuf with its numerator
                // divided by the centre gain; stages two to four use state offsets 4, 8 and 12 and
                // unscaled coefficients.
                AmpFilter(
                    j, inputbuf, inputpIdx[j], bufSize, buffer, null, 0, erbFilters[j * 10 + 0] / erbFilters[j * 10 + 9],
                    erbFilters[j * 10 + 1] / erbFilters[j * 10 + 9], erbFilters[j * 10 + 5] / erbFilters[j * 10 + 9], 0);
                AmpFilter(j, buffer, 0, bufSize, output[j], null, 0, erbFilters[j * 10 + 0], erbFilters[j * 10 + 2],
                          erbFilters[j * 10 + 5], 4);
                AmpFilter(j, output[j], 0, bufSize, buffer, null, 0, erbFilters[j * 10 + 0], erbFilters[j * 10 + 3],
                          erbFilters[j * 10 + 5], 8);
                // Only the final stage produces an envelope, so its state offset of 12 places the
                // envelope carry at slot 17.
                AmpFilter(
                    j, buffer, 0, bufSize, output[j], amplitudes != null ? amplitudes[j] : null, 0, erbFilters[j * 10 + 0],
                    erbFilters[j * 10 + 4], erbFilters[j * 10 + 5], 12);
                // Row numFilterChannels takes, sample by sample, the larger of each channel's
                // envelope and the value the row already holds; the row is not cleared here.
                if (amplitudes != null)
                    for (int i = 0; i < bufSize; i++)
                        amplitudes[numFilterChannels][i] = amplitudes[j][i] > amplitudes[numFilterChannels][i]
                                                               ? amplitudes[j][i]
                                                               : amplitudes[numFilterChannels][i];
            }
        }

        private void AmpFilter(
            int st, double[] input, int inpOff, int size, double[] output, double[] aOutput, int aOutOff,
            double A0, double A1, double A2, int fStateOff)
        {
            int filterOff = st * 10 + 6;
            int filterStOff = st * 18 + fStateOff;
            double invB0 = 1 / erbFilters[filterOff];
            double B1 = erbFilters[1 + filterOff] * invB0;
            double B2 = erbFilters[2 + filterOff] * invB0;
            A0 *= invB0;
            A1 *= invB0;
            A2 *= invB0;

            // Envelope smoothing with a 10 ms time constant: at 44100 Hz, decayFactor =
            // exp(-1/441) ≈ 0.99773 and riseFactor ≈ 0.00227. Both are applied to the squared
            // output, so the envelope tracks power rather than amplitude.
            const double amplitudeDT = 0.01;
            double decayFactor = Math.Exp(-(1 / (srate * amplitudeDT)));
            double riseFactor = 1 - decayFactor;
            // The first two outputs take their missing history from state (x[-1], x[-2], y[-1],
            // y[-2]); from i = 2 on, every term comes from the current block.
            output[0] = A0 * input[inpOff] + A1 * state[0 + filterStOff] + A2 * state[1 + filterStOff]
                        - B1 * state[2 + filterStOff] - B2 * state[3 + filterStOff];
            output[1] = A0 * input[1 + inpOff] + A1 * input[0 + inpOff] + A2 * state[0 + filterStOff]
                        - B1 * output[0] - B2 * state[2 + filterStOff];

            if (aOutput != null)
            {
                // The envelope continues from the value saved in slot 5 of this stage's state.
                aOutput[aOutOff] = riseFactor * output[0] * output[0] + state[5 + filterStOff] * decayFactor;
                aOutput[1 + aOutOff] = riseFactor * output[1] * output[1]
                                       + aOutput[0 + aOutOff] * decayFactor;
            }

            // outOff advances with i, so each envelope value lands at the same index as its output
            // sample, shifted by aOutOff.
            int outOff = 2;
            for (int i = 2; i < size; i++)
            {
                output[i] = A0 * input[i + inpOff] + A1 * input[i - 1 + inpOff] + A2 * input[i - 2 + inpOff]
                            - B1 * output[i - 1] - B2 * output[i - 2];
                if (aOutput != null)
                {
                    aOutput[outOff + aOutOff] = riseFactor * (output[i] * output[i])
                                                + decayFactor * aOutput[outOff - 1 + aOutOff];
                    outOff++;
                }

            }

            // Saved for the next call: slots 0 and 1 hold the last two inputs, slots 2 and 3 the
            // last two outputs, and slot 5 the last envelope value.
            state[0 + filterStOff] = input[size - 1 + inpOff];
            state[1 + filterStOff] = input[size - 2 + inpOff];

            state[2 + filterStOff] = output[size - 1];
            state[3 + filterStOff] = output[size - 2];

            if (aOutput != null)
                state[5 + filterStOff] = aOutput[outOff - 1 + aOutOff];
        }
    }
}
