/*
 * Computes a constant-Q spectrogram of an in-memory sound on demand and serves its frames by time.
 * The constructor picks one of two back ends: a bank of Hamming-windowed sine/cosine correlators
 * with precomputed kernels, or a ManagedCQ object. Either way it primes a TimeBuffer with frames
 * from a synthetic tone placed before time zero, which also fixes the output scale. Get calls
 * ProcessNextBlock under a lock until the buffer reaches the requested time. Each block consumes
 * soundBuf.Length samples and pushes dB-rescaled frames, and the tail is flushed once the sound
 * runs out. The buffer keeps a bounded number of frames, so a request far ahead discards older
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MathNet.Numerics;
using UkanLyzer;

namespace SonicSharp
{
    public class ConstantQ : IDisposable
    {
        /// <summary>
        /// Centre frequency of each output band; the same array object is handed to
        /// Globals.CqtFreqScale.
        /// </summary>
        public double[] FrequencyBins { get; set; }
        private ConstantQTypeEnum ConstantQType { get; set; }

        //Output
        private double scaleFactor = 1;

        public enum ConstantQTypeEnum
        {
            Sonic,
            Klapuri
        }

        private readonly int sampleRate;
        public int StepSize;
        private readonly float[] sound;
        private int soundIdx;
        private double[] soundBuf;
        /// <summary>
        /// Output frames indexed by sample time; initialisation sets StartTime below zero so the
        /// priming frames come before the sound's first sample.
        /// </summary>
        private TimeBuffer<double[]> cqBuffer;
        private readonly object thisLock = new object();

        public ConstantQ(ConstantQTypeEnum type, float[] sndFile, int step, int sampleRate)
        {
            this.ConstantQType = type;
            this.sampleRate = sampleRate;
            StepSize = step;
            sound = sndFile;

            if (type == ConstantQTypeEnum.Sonic)
                InitSonic(Globals.OscillatorBankFreqScale);
            else if (type == ConstantQTypeEnum.Klapuri)
                InitKlapuri();
            else
                throw new NotImplementedException("Unknown Const Q type");
        }

        private void InitKlapuri()
        {

            kCq = new ManagedCQ(sampleRate, 55, 55 * Math.Pow(2, 83.0 / 12), 12, 2, .5);
            FrequencyBins = new double[kCq.BinFrequencies.Length];
            Array.Copy(kCq.BinFrequencies, FrequencyBins, kCq.BinFrequencies.Length);
            Globals.CqtFreqScale = FrequencyBins;

            // StepSize must take the column hop before GenInitBuffer rounds the priming length to
            // it. StartTime must be set before AddRange so that frames dropped for capacity
            // advance it from the right origin.
            StepSize = kCq.ColumnHop;

            cqBuffer = new TimeBuffer<double[]>(kCq.ColumnHop, sampleRate, 3 * sampleRate / kCq.ColumnHop);

          
            var initBuff = GenInitBuffer(FrequencyBins);
            cqBuffer.StartTime = -initBuff.Length-kCq.Latency;

            var initCqt = kCq.Process(initBuff);
            cqBuffer.AddRange(initCqt);

            // Scales so the loudest priming value becomes 0.25, which Rescale turns into about -12
            // dB; frames louder than the tone rise above that.
            scaleFactor = 0.25 / initCqt.Select(x => x.Max()).Max();
             

            //Prepare buffers
            soundBuf = new double[sampleRate];
        }

        /// <summary>
        /// Builds a priming signal of four seconds rounded down to a multiple of StepSize. It is
        /// silent except for its second second, which holds a sine at the bin nearest 440 Hz. At
        /// 44100 Hz with StepSize 441 the length is 176400 and the tone fills samples 44100 to
        /// 88199.
        /// </summary>
        private double[] GenInitBuffer(double[] frequencyBins)
        {
            var a440idx = frequencyBins.Select((x, i) => new { v = Math.Abs(x - 440), ix = i }).OrderBy(x => x.v).First().ix;
            var ret = new double[4 * sampleRate / StepSize * StepSize];

            for (int i = 0; i < sampleRate; i++)
            {
                ret[i + sampleRate] = Math.Sin(2 * Math.PI * frequencyBins[a440idx] * i / sampleRate);

            }
            return ret;
        }

        /// <summary>
        /// Window length in samples for each band; the entry count sets the number of bands and
        /// kernels, and the largest entry sets the shift-register size.
        /// </summary>
        private static readonly double[] WindowLengths =  {		//PIANO 88 keys
                                                        6615,6615,6615,6615,6615,6615,6615,6615,6615,6615,6615,6615,6615,
                                                        6615,6615,6615,6615,6350,5994,5657,5340,5040,4757,4490,
                                                        4408,4408,4408,4408,4408,4408,4408,4408,4408,4408,4408,4408,
                                                        4288,4047,3820,3605,3403,3212,3032,2861,2701,2549,2406,2271,2144,2023,
                                                        1910,1802,1701,1606,1516,1430,1350,1274,1203,1135,1072,1011,955,901,
                                                        850,803,758,715,675,637,601,567,536,505,477,450,424,400,378,357,337,318,300,283,267,252,238,225             };

        /// <summary>
        /// Builds one kernel per band (band frequency, a Hamming window of the band's length, and
        /// sine and cosine tables at that frequency), then primes the buffer as the other back end
        /// does. freqs needs at least 88 entries, since band 75 reads freqs[87].
        /// </summary>
        private void InitSonic(double[] freqs)
        {
            //Precompute stuff for window length
            FrequencyBins = new double[WindowLengths.Length];
            // The array is shared by reference before it is filled, so the frequencies written in
            // the loop below also appear in Globals.CqtFreqScale.
            Globals.CqtFreqScale = FrequencyBins;
            
            cqBuffer = new TimeBuffer<double[]>(StepSize, sampleRate, sampleRate / StepSize );
            sCqBuffer = new double[(int) WindowLengths.Max()];
           
            soundBuf = new double[sampleRate/ StepSize * StepSize];
            
            sinV=new double[WindowLengths.Length][];
            cosV= new double[WindowLengths.Length][];
            hamV= new double[WindowLengths.Length][];
            
            for (int bandIndex = 0; bandIndex < WindowLengths.Length; ++bandIndex)
            {
                var length = (int)WindowLengths[bandIndex];
                sinV[bandIndex] = new double[(int) WindowLengths[bandIndex]];
                cosV[bandIndex] = new double[(int)WindowLengths[bandIndex]];
                hamV[bandIndex] = new double[(int)WindowLengths[bandIndex]];

                // Bands below 76 take the entry twelve places higher in freqs, so band 0 reads
                // freqs[12]. The rest take twice freqs[bandIndex] times the tuning factor for
                // partial 2.
                double omega = 0.0;

                //Find out frequencies for each band
                if (bandIndex < 76)
                    omega = freqs[bandIndex + 12];
                else
                    omega = freqs[bandIndex] * 2 * Tuning.GetPartialTuning(freqs[bandIndex],2);

                FrequencyBins[bandIndex] = omega;

                //hamv but only for our need 
                hamV[bandIndex] = Window.Hamming(length);

                //For every index in kernel
                for (int i = 0; i < length; ++i)
                {
                    //Precalculate sin(2 PI half_wlen) and cos(2 PI half_wlen)
                    sinV[bandIndex][i] = Math.Sin(2.0 * Math.PI * i / sampleRate * omega);
                    cosV[bandIndex][i] = Math.Cos(2.0 * Math.PI * i/ sampleRate * omega);

                }
            }

            var initBuff = GenInitBuffer(FrequencyBins);

            // With this origin, the frame built after the first StepSize samples of sound is
            // stamped at (int)(0.0567 * sampleRate) - sCqBuffer.Length. Frames are therefore timed
            // from the oldest part of the register, moved by that fixed fraction of a second.
            cqBuffer.StartTime = -initBuff.Length - sCqBuffer.Length + (int) (0.0567*sampleRate); //Try to calm the Cqt at 0s (might need tuning to find the optimal spot)

            //compute init cqt so it can be computed for 0 onward
            var initCqt = ProcessSonicCq(initBuff);
            // The priming frames are stored as raw magnitudes; only frames added by
            // ProcessNextBlock pass through Rescale.
            cqBuffer.AddRange(initCqt);

            scaleFactor = 0.25/initCqt.Select(x => x.Max()).Max();
        }

        /// <summary>
        /// Returns the frame nearest time, given in samples, computing blocks until the buffer
        /// reaches it or the sound is used up; beyond that, the buffer clamps to its last frame. A
        /// time that has already slid out of the buffer throws.
        /// </summary>
        public double[] Get(int time)
        {
            if (time < cqBuffer.StartTime)
                throw new Exception("CQ time before buffer start, probably buffer to short!");
            //Get data from buffer
            lock (thisLock)
            {
                while (time > cqBuffer.EndTime)
                {
                    if (!ProcessNextBlock())
                        break;
                }
            }
            
            return cqBuffer.Get(time);
        }
        public double[] Get(double startTime)
        {
            return Get((int)(startTime * sampleRate));
        }
        /// <summary>
        /// Advancing to endTime first and only then checking startTime makes a span longer than the
        /// buffer throw instead of returning frames that were dropped.
        /// </summary>
        public double[][] Get(double startTime, double endTime)
        {
            //Compute the missing block
            Get(endTime);
            Get(startTime);
            return cqBuffer.Get(startTime, endTime);
        }

        /// <summary>
        /// Pushes frames for the next soundBuf.Length samples, zero-padding a final partial block.
        /// Once the sound is exhausted it flushes the back end's remaining output and returns
        /// false.
        /// </summary>
        private bool ProcessNextBlock()
        {
            if (ConstantQType == ConstantQTypeEnum.Sonic)
            {
                //When done
                if (soundIdx >= sound.Length)
                {

                    // Flushes the tail by pushing one register length of zeros, rounded up to
                    // whole steps, so the last samples pass through every kernel.
                    cqBuffer.AddRange(Rescale(GetRemainingSonicCq()));
                    return false;
                }


                // Clearing first leaves zeros after the copied samples when fewer than
                // soundBuf.Length remain.
                Array.Clear(soundBuf, 0, soundBuf.Length);
                //Copy sound to buffer
                Array.Copy(sound, soundIdx, soundBuf, 0, Math.Min(soundBuf.Length, sound.Length - soundIdx));
                
                cqBuffer.AddRange(Rescale(ProcessSonicCq(soundBuf)));

                //Move processed index forward
                soundIdx += soundBuf.Length;
                return true;
            }

            if (ConstantQType == ConstantQTypeEnum.Klapuri)
            {
                //When done
                if (soundIdx >= sound.Length)
                {

                    cqBuffer.AddRange(Rescale(kCq.GetRemainingOutput()));
                    return false;
                }


                Array.Clear(soundBuf, 0, soundBuf.Length);
                //Copy sound to buffer
                Array.Copy(sound, soundIdx, soundBuf, 0, Math.Min(soundBuf.Length, sound.Length - soundIdx));
                
                cqBuffer.AddRange(Rescale( kCq.Process(soundBuf)));

                //Move processed index forward
                
                soundIdx += soundBuf.Length;
                return true;
            }
           
            return false;
        }

        
        /// <summary>
        /// Converts each frame in place to dB of the scaled magnitude, floored at -75. A value
        /// equal to the priming peak gives about -12 dB, and one 1000 times smaller gives about -72
        /// dB.
        /// </summary>
        private List<double[]> Rescale(List<double[]> inp)
        {
            foreach (var frame in inp)
            {
                frame.Apply(x => Math.Max(20 * Math.Log10(x * scaleFactor + double.Epsilon), -75));
            }

            return inp;
        }

        /// <summary>
        /// A 6615-sample register with StepSize 441 yields 15 zero steps; with StepSize 512 it
        /// yields 13 steps, 6656 samples.
        /// </summary>
        private List<double[]> GetRemainingSonicCq()
        {
            return ProcessSonicCq(new double[(sCqBuffer.Length + StepSize - 1) / StepSize * StepSize]);
        }

        //bank of resonators
        #region BankOfOscilators

        private double[][] sinV;
        private double[][] cosV;
        private double[][] hamV;
        private ManagedCQ kCq;

        /// <summary>
        /// Slides next through the register one StepSize at a time and emits one frame per step, so
        /// N samples yield N / StepSize frames. The register persists between calls, so consecutive
        /// blocks continue one signal.
        /// </summary>
        private List<double[]> ProcessSonicCq(double[] next)
        {
            if (next.Length%StepSize != 0)
                throw new Exception("CQT: Length of segment must be multiplier of StepSize");

            var ret = new List<double[]>();

            // Each copy moves the register toward index 0, dropping its oldest StepSize samples,
            // and the new samples go at the end.
            for (int jj = 0; jj < next.Length; jj += StepSize)
            {
                //Shift registers to right
                Array.Copy(sCqBuffer, StepSize, sCqBuffer, 0, sCqBuffer.Length - StepSize);
                //Set last to new data
                Array.Copy(next, jj, sCqBuffer, sCqBuffer.Length - StepSize, StepSize);
                //Process the CQT transformation
                var retframe = new double[WindowLengths.Length];
                TransformSonic(sCqBuffer, sCqBuffer.Length, retframe);
                ret.Add(retframe);
            }

            return ret;
        }
        private double[] sCqBuffer;
        
        
        /// <summary>
        /// For each band, correlates the last WindowLengths[i] samples before inOffset with the
        /// band's windowed sine and cosine, and stores the magnitude divided by the window length.
        /// Bands run in parallel, each task writing only its own outbuff slot.
        /// </summary>
        private void TransformSonic(double[] inbuff, int inOffset, double[] outbuff)
        {
            var parOpts = new System.Threading.Tasks.ParallelOptions() { MaxDegreeOfParallelism = Globals.MaxThreads };
            Parallel.For(0, WindowLengths.Length, parOpts, i =>
            {
                var length = (int)WindowLengths[i];
                //Calculate FFT for this frequency
                double FFT_j = 0.0;
                double FFT_k = 0.0;

                //Calculate FFT of signal sequence
                for (int n = 0; n < length; ++n)
                {
                    double signal = inbuff[inOffset - length + n] * hamV[i][n];
                    FFT_k += signal * sinV[i][n];
                    FFT_j += signal * cosV[i][n];
                }

                outbuff[i] = Math.Sqrt(FFT_k * FFT_k + FFT_j * FFT_j) / length;
            });
        }
        #endregion
       

        /// <summary>
        /// kCq is created only for the Klapuri type, hence the null-conditional call.
        /// </summary>
        public void Dispose()
        {
            kCq?.Dispose();
        }
    }
}
