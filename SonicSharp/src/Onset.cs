/*
 * Finds note onsets from ERB filterbank output. CalcOnsets is fed sample blocks; it smooths 69
 * channels with a fast and a slow one-pole filter. Every attackStep samples it stores a dB frame
 * and runs GetOnset. GetOnset averages channels into 22 overlapping bands and runs an
 * integrate-and-fire state machine per band. It merges each firing into a known onset within 40
 * ms, or keeps it as a candidate. Candidates are scored by the onset networks, and those with a
 * positive average are promoted to amplitudeOnsets. Recent onsets then get ERB and CQT excerpts
 * around their start. ExternalOnsetDetector instead takes onset times from a file. Init must run
 * before CalcOnsets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MathNet.Numerics.Statistics;

namespace SonicSharp {
	public class Onset {
		/// <summary>
		/// Half-widths in seconds of the ERB and CQT windows copied around each onset's start time,
		/// e.g. an onset at 2.0 s gets ERB frames from 1.945 s to 2.055 s.
		/// </summary>
		public static double erb20msLogAmpsDelay = 0.055;
		public static double CQTDbDelay = 0.06;
		public double StartFireTime { get; protected set; }
		public TimeBuffer<double[]> erb20msLogAmps;
		public TimeBuffer<double[]> CQTDb;

		public Onset() { }

		public Onset(double time) {
			StartFireTime = time;
		}
	}

	/// <summary>
	/// Candidate onset built from one band's firing and grown by merging others. It keeps
	/// strength-weighted mean times, summed strength per band and a weighted spread of the merged
	/// firing times.
	/// </summary>
	public class IntegrateAndFireOnset : Onset {
		internal double Time { get; private set; }
		internal double Strength { get; private set; }
		/// <summary>
		/// Cached average score from the onset networks; null means not yet scored, or cleared by a
		/// merge.
		/// </summary>
		internal double? NetworkOutput { get; set; }
		private int NumOnsets { get; set; }
		double perc;
		double sPerc;
		private double std;
		private double sumweight;
		private double mean;
		private double m2;
		private double[] act;
		internal double[] ODif;
		internal double[] MaxODif;
		internal double[] MinODif;
		internal double[] OctAmps;

		public IntegrateAndFireOnset(double time, double strength, int onsetChannel, double? startFireTime = null) {
			if(startFireTime == null) startFireTime = time;
			// Both times are moved 10 ms earlier, and perc is built from the moved time, as the
			// merged times are.
			Time = time - 0.01;
			Strength = strength;
			// perc and sPerc are strength-weighted sums of the two times, so MergeWith can keep
			// Time and StartFireTime as weighted means.
			perc = Time * strength;
			StartFireTime = startFireTime.Value - 0.01;
			sPerc = StartFireTime * Strength;
			// One slot per band; onsetChannel must lie in 0..21.
			act = new double[22];
			act[onsetChannel] = Strength;
			UpdateVariance(Time, Strength);
		}

		private void UpdateVariance(double x, double weight) {
			NumOnsets++;
			// Weighted incremental algorithm
			double temp = weight + sumweight;
			double delta = x - mean;
			double R = delta * weight / temp;
			mean = mean + R;
			m2 = m2 + sumweight * delta * R;
			sumweight = temp;

			// On the first call sumweight is 0, so mean becomes x and m2 stays 0, giving variance
			// 0. double.Epsilon only keeps the NumOnsets - 1 divisor non-zero. std holds the
			// variance itself, and GetNetInput takes its square root.
			double variance = m2 / sumweight * NumOnsets / (NumOnsets - 1 + double.Epsilon);
			std = variance;
		}
		/// <summary>
		/// ODif, MaxODif, MinODif and OctAmps must already be set by SetAmpDiffs, since the input
		/// vector is built from them.
		/// </summary>
		internal double TestNetwork(FFNetwork net) {
			var input = GetNetInput(net);
			return net.TestPattern(input);
		}

		/// <summary>
		/// Layout of the 56 inputs: 0 strength; 1 scaled spread of firing times and 2 that spread
		/// per onset; 3 and 4 band summaries; 5 onset count; 6-11 means of the level differences
		/// over all or active bands; 12-33 per-band strength; 34-55 per-band ODif.
		/// </summary>
		private double[] GetNetInput(FFNetwork net) {
			double[] input = new double[56];
			if (net.numinput == 56) {
				input[0] = Strength;
				input[1] = 1000 * Math.Sqrt(std);
				input[2] = input[1] / NumOnsets;
				input[5] = NumOnsets;
				input[6] = ODif.Where((x, i) => act[i] > 0).Mean();
				input[7] = ODif.Mean();
				Array.Copy(act, 0, input, 12, act.Length);
				Array.Copy(ODif, 0, input, 34, ODif.Length);
				input[8] = MaxODif.Mean();
				input[10] = MinODif.Mean();
				input[9] = MaxODif.Where((x, i) => act[i] > 0).Mean();
				input[11] = MinODif.Where((x, i) => act[i] > 0).Mean();
				input[3] = 0;
				for (int i = 12; i < 34; i++)
					input[3] += input[i] * Math.Pow(10, input[i + 22] / 20);
				input[3] /= 22;
				double maxOctAmps = OctAmps.Max();
				// Counts rises only in bands within 18 dB of the loudest band at 25 ms after the
				// start, averaged over all 22 bands.
				input[4] = ODif.Where((x, i) => OctAmps[i] - maxOctAmps >= -18).Sum() / 22;
			} else {
				throw new NotImplementedException("not implemented in C#. ");
			}
			return input;
		}

		/// <summary>
		/// Example: an onset at 1.00 s with strength 2 merged with one at 1.02 s, strength 2, gives
		/// perc 4.04 and Strength 4, so Time is 1.01 s. Clearing the excerpts and score makes
		/// FillOnsetAmplitudes and GetOnset recompute them for the moved times.
		/// </summary>
		public void MergeWith(IntegrateAndFireOnset vi) {
			Strength += vi.Strength;

			perc += vi.Strength * vi.Time;
			Time = perc / Strength;

			sPerc += vi.Strength * vi.StartFireTime;
			StartFireTime = sPerc / Strength;

			UpdateVariance(vi.Time, vi.Strength);

			act = ArrayUtils.Add(act, vi.act);

			erb20msLogAmps = null;
			CQTDb = null;
			NetworkOutput = null;
		}
	}

	public class AmplitudeOnsetDetector {
		private const int NumIntervals = 22;
		private const int LastF = 69;
		/// <summary>
		/// Pairs of [start, end) channel indices for the 22 bands. Each band spans six channels and
		/// overlaps its neighbour by three, except the last, which spans 66 to 68. Channels 0 to 2
		/// are never used.
		/// </summary>
		private static readonly int[] OctIntervals = {
		   3, 9, 6, 12, 9, 15, 12, 18, 15, 21,
		  18, 24, 21, 27, 24, 30, 27, 33, 30, 36, 33, 39, 36, 42, 39, 45, 42, 48, 45,
		  51, 48, 54, 51, 57, 54, 60, 57, 63, 60, 66, 63, 69,
		  66, 69
		};

		/// <summary>
		/// Per-channel coefficients a for env = a * env + (1 - a) * |x|; a value nearer 1 smooths
		/// more slowly. Each table needs at least LastF entries.
		/// </summary>
		private static readonly double[] Onset5MsFiltFact = {
			0.999066,0.999011,0.998952,0.99889,0.998824,0.998754,0.99868,0.998601,0.998518, 0.99843,0.998337,
			0.998238,0.998133,0.998022,0.997905, 0.99778,0.997648,0.997509,0.997361,0.997204,0.997038,0.996862,
			0.996676,0.996479, 0.99627, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228,
			0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228,
			0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228,
			0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228, 0.996228,
			0.996228, 0.996228, 0.996228
		};

		private static readonly double[] Onset20MsFiltFact =  {
			0.999533, 0.999505, 0.999476,	0.999445, 0.999412, 0.999377, 0.99934, 0.9993, 0.999259, 0.999215,
			0.999168, 0.999119, 0.999066,  0.999011, 0.998952,  0.99889, 0.998867, 0.998867, 0.998867, 0.998867,
			0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867,
			0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867,
			0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867,
			0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867,
			0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867, 0.998867
		};


		private readonly double[] ErbFiltEnv5ms = new double[LastF];
		private readonly double[] ErbFiltEnv20ms = new double[LastF];
		private TimeBuffer<double[]> erb20msLogMeanOctBuffer;
		/// <summary>
		/// Per-band state machine. repFlag 0 is idle, 1 is collecting the firing peak and 2 is
		/// refractory after emitting; 3 is set on a fall below 0.1 and reset to 0 in the same step.
		/// repcounter counts steps within the current phase.
		/// </summary>
		readonly double[] state = new double[NumIntervals];
		readonly int[] repFlag = new int[NumIntervals];
		readonly int[] repcounter = new int[NumIntervals];
		readonly double[] fireTime = new double[NumIntervals];
		readonly double[] startFireTime = new double[NumIntervals];
		readonly double[] fireValue = new double[NumIntervals];
		/// <summary>
		/// Extra input for the next step, spread from bands that have just started firing.
		/// </summary>
		readonly double[] stateAdd = new double[NumIntervals];
		readonly int[] replenish = new int[NumIntervals];
		public TimeBuffer<double[]> erb20msLogBuffer;
		protected int frameStepSize;
		protected int attackStep;
		protected int sampleRate;
		protected double endTimeInSec;
		/// <summary>
		/// Scored or unscored candidates not yet accepted. A candidate is only promoted if it
		/// starts no earlier than the last accepted onset.
		/// </summary>
		readonly List<IntegrateAndFireOnset> tempOnsets = new List<IntegrateAndFireOnset>();
		private List<FFNetwork> onsetNetworks;
		public readonly List<Onset> amplitudeOnsets = new List<Onset>();

		public void Init(int sampleRate, int attackStep, int frameStepSize, List<FFNetwork> networks, double endTimeInSec) {
			this.sampleRate = sampleRate;
			this.attackStep = attackStep;
			this.frameStepSize = frameStepSize;
			this.endTimeInSec = endTimeInSec;
			onsetNetworks = networks;
			erb20msLogMeanOctBuffer = new TimeBuffer<double[]>(attackStep, sampleRate, 100);
			erb20msLogBuffer = new TimeBuffer<double[]>(attackStep, sampleRate, 100);

			for (int i = 2; i < NumIntervals; i++)
				replenish[i] = (int)(0.05 * attackStep + 0.5);

			// repeats before detection
			replenish[0] = (int)(0.06 * attackStep + 0.5);
			replenish[1] = (int)(0.06 * attackStep + 0.5);
		}

		internal bool CalcOnsets(int time, double[][] erbFilter, ConstantQ cqt)
		{
		    // time is the sample index of the block's first sample. (step + k) % attackStep is 0
		    // exactly when time + k is a multiple of attackStep, so detection points stay on that
		    // grid across blocks.
		    int step = time%attackStep;
			bool newOnset = false;
			for (int k = 0; k < frameStepSize; k++) {
				for (int n = 0; n < LastF; n++) {
					// ERB channels 19 to 87 map to envelope slots 0 to 68, so erbFilter needs at
					// least 88 rows with frameStepSize samples each. The envelopes persist between
					// calls as filter state.
					ErbFiltEnv5ms[n] = Math.Abs(erbFilter[n + 19][k]) * (1 - Onset5MsFiltFact[n]) + Onset5MsFiltFact[n] * ErbFiltEnv5ms[n];
					ErbFiltEnv20ms[n] = Math.Abs(erbFilter[n + 19][k]) * (1 - Onset20MsFiltFact[n]) + Onset20MsFiltFact[n] * ErbFiltEnv20ms[n];
				}
				if ((step + k) % attackStep == 0) {
					// The buffers start at the first detection time, which is later than 0 when the
					// analysis starts later.
					if (erb20msLogBuffer.IsEmpty()) erb20msLogBuffer.StartTime = time + k;
					erb20msLogBuffer.Add(ArrayUtils.ToDbAndTresholdC(ErbFiltEnv20ms, -75));
					newOnset |= GetOnset(time + k, cqt);
				}
			}
			return newOnset;
		}

		/// <summary>
		/// Must run after the slow-envelope frame for time has been added to erb20msLogBuffer, as
		/// CalcOnsets does. The fast envelope in dB minus the slow one, clipped at 0, measures how
		/// far each channel rises above its recent level.
		/// </summary>
		private Tuple<double[],double[]> CalcErbOctaves(int time)
		{
			double[] erb20MsPlusNoiseLogMeanOct = new double[NumIntervals];
			double[] erb20MsAboveNoiseLogMeanOct = new double[NumIntervals];
			double[] erb5MsLog = ArrayUtils.ToDbAndTresholdC(ErbFiltEnv5ms, -75);
			double[] erb20msLog = erb20msLogBuffer.Get(time);
			double[] erb20msLogAboveNoise = ArrayUtils.Apply(ArrayUtils.SubtractC(erb5MsLog, erb20msLog), x => Math.Max(x, 0));
			for (int j = 0; j < NumIntervals; j++) {
				int k = 2 * j;
				for (int i = OctIntervals[k]; i < OctIntervals[k + 1]; i++) {
					erb20MsPlusNoiseLogMeanOct[j] += erb20msLog[i];
					erb20MsAboveNoiseLogMeanOct[j] += erb20msLogAboveNoise[i];
				}
				erb20MsPlusNoiseLogMeanOct[j] /= OctIntervals[k + 1] - OctIntervals[k];
				erb20MsAboveNoiseLogMeanOct[j] /= OctIntervals[k + 1] - OctIntervals[k];
			}
			return Tuple.Create(erb20MsPlusNoiseLogMeanOct, erb20MsAboveNoiseLogMeanOct);
		}

		protected virtual bool GetOnset(int time, ConstantQ cqt)
		{
			double timeInSec = (double) time/sampleRate;
			int repeatsMax   = (int)(0.01 * attackStep + 0.5);
			int fireRepeatFunctionThreshold = (int)(0.04 * attackStep + 0.5);
			int reactivateThreshold = (int)(0.09 * attackStep + 0.5);

			var newFireList = new List<IntegrateAndFireOnset>();
			var octs = CalcErbOctaves(time);
			var erb20MsPlusNoiseLogMeanOct = octs.Item1;
			var erb20MsAboveNoiseLogMeanOct = octs.Item2;
			if (erb20msLogMeanOctBuffer.IsEmpty()) erb20msLogMeanOctBuffer.StartTime = time;
			erb20msLogMeanOctBuffer.Add(erb20MsPlusNoiseLogMeanOct);
			for (int i = 0; i < NumIntervals; i++) {
				double stateSum = 0;
				// Bands whose slow level is under -60 contribute nothing. Between -60 and -57 the
				// rise is scaled linearly, e.g. -58.5 gives a factor of 0.5.
				if (erb20MsPlusNoiseLogMeanOct[i] >= -60) {
					stateSum = erb20MsAboveNoiseLogMeanOct[i];
					if (erb20MsPlusNoiseLogMeanOct[i] < -57)
						stateSum *= (erb20MsPlusNoiseLogMeanOct[i] + 60) / 3;
				}
				if (repFlag[i] == 1) {
					state[i] = 0.3 * stateSum + 0.7 * state[i];
					// A short, weak firing that drops below 0.4 within repeatsMax steps, with a
					// peak no higher than 1, is cancelled. repcounter -1 becomes 0 after the
					// increment below.
					if (state[i] < 0.4 && repcounter[i] < repeatsMax && fireValue[i] <= 1) {
						repFlag[i] = 0;
						if (state[i] > 0)
							state[i] = 0;
						repcounter[i] = -1;
					} else if (repcounter[i] > replenish[i]) {
						repFlag[i] = 2;
						var fto = new IntegrateAndFireOnset(fireTime[i], fireValue[i], i, startFireTime[i]);
						newFireList.Add(fto);
					} else if ((repcounter[i] < fireRepeatFunctionThreshold) && (state[i] > fireValue[i])) {
						fireTime[i] = timeInSec;
						fireValue[i] = state[i];
					}
					repcounter[i]++;
				} else if (repFlag[i] > 1) {
					state[i] = 0.3 * stateSum + 0.7 * state[i];
					if (state[i] < 0.1) {
						repFlag[i] = 3;
					}
					if (repFlag[i] == 3 || repcounter[i] > reactivateThreshold) {
						repFlag[i] = 0;
						if (state[i] > 0)
							state[i] = 0;
					}
					repcounter[i]++;
				} else {
					state[i] = 0.3 * stateSum + 0.7 * state[i] + stateAdd[i];
					// Crossing 0.4 starts a firing, and repcounter 1 marks this step for the
					// lateral boost below.
					if (state[i] > 0.4) {
						repcounter[i] = 1;
						repFlag[i] = 1;
						fireValue[i] = state[i];
						fireTime[i] = timeInSec;
						startFireTime[i] = timeInSec;
					}
				}
			}
			Array.Clear(stateAdd, 0, stateAdd.Length);
			for (int i = 0; i < NumIntervals; i++) {
				// Each band that just started firing adds state/11 to every other band's next-step
				// input; its own slot is excluded by the subtraction.
				if (repcounter[i] == 1) {
					for (int j = 0; j < stateAdd.Length; j++) {
						stateAdd[j] += 1.0 / 11 * state[i];
					}
					stateAdd[i] -= 1.0 / 11 * state[i];
				}
			}

			bool newOnset = false;
			int k1 = 0;
			// k1 never advances; every branch removes the current firing, so the loop drains the
			// list.
			while (k1 < newFireList.Count) {
				var vi = newFireList[k1];
				int l2 = amplitudeOnsets.Count - 1;
				if (l2 >= 0) {
					double time_diff = Math.Abs(vi.Time - ((IntegrateAndFireOnset)amplitudeOnsets[l2]).Time);
					l2--;
					// Walks back from the newest onset while the distance keeps shrinking, so l2
					// ends one past the closest. The l2++ below steps back onto it.
					while (l2 >= 0 && Math.Abs(vi.Time - ((IntegrateAndFireOnset)amplitudeOnsets[l2]).Time) < time_diff) {
						time_diff = Math.Abs(vi.Time - ((IntegrateAndFireOnset)amplitudeOnsets[l2]).Time);
						l2--;
					}
					if (time_diff < 0.04) {
						l2++;
						var closestOnset = ((IntegrateAndFireOnset)amplitudeOnsets[l2]);
						MergeOnsets(closestOnset, vi);
						// Enumerable.Average throws on an empty sequence, so onsetNetworks must
						// hold at least one network. A merged onset whose score drops to 0 or
						// below goes back to the candidates.
						closestOnset.NetworkOutput = onsetNetworks.Average(t => closestOnset.TestNetwork(t));
						if (closestOnset.NetworkOutput <= 0) {
							tempOnsets.Add(closestOnset);
							amplitudeOnsets.RemoveAt(l2);
						}
						newFireList.RemoveAt(k1);
						continue;
					}
				}
				l2 = tempOnsets.Count - 1;
				if (l2 >= 0) {
					double time_diff = Math.Abs(vi.Time - tempOnsets[l2].Time);
					l2--;
					while (l2 >= 0 && Math.Abs(vi.Time - tempOnsets[l2].Time) < time_diff) {
						time_diff = Math.Abs(vi.Time - tempOnsets[l2].Time);
						l2--;
					}
					if (time_diff < 0.04) {
						l2++;
						MergeOnsets(tempOnsets[l2], vi);
						newFireList.RemoveAt(k1);
						continue;
					}
				}
				SetAmpDiffs(vi);
				tempOnsets.Add(vi);
				newFireList.RemoveAt(k1);
			}

			// remove early temp onsets
			for (int i = 0; i < tempOnsets.Count; i++) {
				var to = tempOnsets[i];
				// Candidates older than 0.5 s, or starting before the last accepted onset, are
				// dropped for good.
				if (to.StartFireTime < timeInSec - 0.5
					|| (amplitudeOnsets.Count > 0 && to.StartFireTime < amplitudeOnsets[amplitudeOnsets.Count - 1].StartFireTime)) {
					tempOnsets.RemoveAt(i);
					i--;
					continue;
				}
				if(to.NetworkOutput == null)
				{
					to.NetworkOutput = onsetNetworks.Average(t => to.TestNetwork(t));
				}
				if (to.NetworkOutput > 0)
				{
					// Promotion needs a positive score and a gap of at least 30 ms from the last
					// accepted onset. It also needs a gap of 0.1 s, a last onset weaker than 12,
					// or a candidate stronger than 5.
					if ((amplitudeOnsets.Count == 0 || to.StartFireTime - amplitudeOnsets[amplitudeOnsets.Count - 1].StartFireTime >= 0.1
						|| ((IntegrateAndFireOnset)amplitudeOnsets.Last()).Strength<12 || to.Strength > 5)
						&& (amplitudeOnsets.Count == 0 || Math.Abs(to.StartFireTime - amplitudeOnsets[amplitudeOnsets.Count - 1].StartFireTime)>=0.03)){
						amplitudeOnsets.Add(to);
						tempOnsets.RemoveAt(i);
						i--;
						newOnset = true;
						continue;
					}
				}
			}
			FillOnsetAmplitudes(timeInSec, cqt);
			return newOnset;
		}

		private void MergeOnsets(IntegrateAndFireOnset closestOnset, IntegrateAndFireOnset vi) {
			closestOnset.MergeWith(vi);
			SetAmpDiffs(closestOnset);
		}

		void SetAmpDiffs(IntegrateAndFireOnset tOns, double? time = null) {
			if (time == null) time = tOns.StartFireTime;
			// Band levels 25 ms after the start minus those 5 ms before. The loop repeats this
			// with the pair shifted by -3 to +3 detection steps, e.g. 10 ms per step for
			// attackStep 441 at 44100 Hz.
			tOns.ODif = ArrayUtils.SubtractC(erb20msLogMeanOctBuffer.Get(time.Value + 0.025), erb20msLogMeanOctBuffer.Get(time.Value - 0.005));
			// The wide initial bounds make the first shift set both. With the strict comparisons,
			// the earliest shift wins ties.
			double minDif = 100000, maxDif = -100000;
			for (int i = -3; i <= 3; i++) {
				var temp = ArrayUtils.SubtractC(erb20msLogMeanOctBuffer.Get(time.Value + 0.025 + i * attackStep / (double)sampleRate), erb20msLogMeanOctBuffer.Get(time.Value - 0.005 + i * attackStep / (double)sampleRate));
				double sum = temp.Sum();
				if (sum > maxDif){
					maxDif = sum;
					tOns.MaxODif = temp;
				}
				if (sum < minDif){
					minDif = sum;
					tOns.MinODif = temp;
				}
			}
			tOns.OctAmps = erb20msLogMeanOctBuffer.Get(time.Value + 0.025);
		}

		private void FillOnsetAmplitudes(double timeInSec, ConstantQ cqt) {
			// Walks back from the newest accepted onset and stops at the first one that started
			// 0.2 s or more ago. Only missing excerpts are captured, so each stays fixed until a
			// merge clears it.
			for (int i = amplitudeOnsets.Count - 1; i >= 0 && (timeInSec - amplitudeOnsets[i].StartFireTime < 0.2); i--) {
				if (amplitudeOnsets[i].erb20msLogAmps == null) {
					// The buffer start is the window start in samples, truncated, e.g. (int)(1.945
					// * 44100) = 85774 for an onset at 2.0 s.
					amplitudeOnsets[i].erb20msLogAmps = new TimeBuffer<double[]>(attackStep, sampleRate, 100, (int) ((amplitudeOnsets[i].StartFireTime - Onset.erb20msLogAmpsDelay) *sampleRate));
					amplitudeOnsets[i].erb20msLogAmps.Add(erb20msLogBuffer.Get(amplitudeOnsets[i].StartFireTime - Onset.erb20msLogAmpsDelay, amplitudeOnsets[i].StartFireTime + Onset.erb20msLogAmpsDelay));
				}
				if (amplitudeOnsets[i].CQTDb == null) {
					amplitudeOnsets[i].CQTDb = new TimeBuffer<double[]>(cqt.StepSize, sampleRate, 100, (int) ((amplitudeOnsets[i].StartFireTime - Onset.CQTDbDelay) *sampleRate));
					amplitudeOnsets[i].CQTDb.Add(cqt.Get(amplitudeOnsets[i].StartFireTime - Onset.CQTDbDelay, amplitudeOnsets[i].StartFireTime + Onset.CQTDbDelay));
				}
			}
		}
	}

	/// <summary>
	/// Replaces detection with onset times from a text file. The base detector's onset networks and
	/// band buffer are not set up here, and the overridden GetOnset does not use them.
	/// </summary>
	public class ExternalOnsetDetector : AmplitudeOnsetDetector
	{
		double[] externalOnsets;
		int onsetPtr;

		public void Init(string onsetFileName, int sampleRate, int attackStep, int frameStepSize, double endTimeInSec)
		{
			this.sampleRate = sampleRate;
			this.attackStep = attackStep;
			this.frameStepSize = frameStepSize;
			this.endTimeInSec = endTimeInSec;
			// Takes the first space- or tab-separated field of each non-empty line; a field that
			// does not parse as a number makes Double.Parse throw. Times after endTimeInSec are
			// dropped and the rest sorted ascending.
			externalOnsets = ((from fileline in File.ReadAllLines(onsetFileName)
							 where !String.IsNullOrEmpty(fileline)
							 select Double.Parse(fileline.Split(new char[] { ' ', '\t' })[0],
								 System.Globalization.CultureInfo.InvariantCulture)).Where(x => x <= endTimeInSec).OrderBy(x => x)).ToArray();
			erb20msLogBuffer = new TimeBuffer<double[]>(attackStep, sampleRate, 100);
		}

		protected override bool GetOnset(int time, ConstantQ cqt)
		{
			double timeInSec = (double) time / sampleRate;
			var retval = false;
			// A file onset is emitted once processing is at least 0.11 s past it, which covers
			// both excerpt windows. Onsets within 0.11 s of the end are emitted at the first call.
			// onsetPtr only advances, so each onset is emitted once.
			while (onsetPtr < externalOnsets.Length &&
				   (externalOnsets[onsetPtr] <= timeInSec - 0.11 ||
				   externalOnsets[onsetPtr] >= endTimeInSec - 0.11))
			{
				Onset ons = new Onset(externalOnsets[onsetPtr]);
				ons.erb20msLogAmps = new TimeBuffer<double[]>(attackStep, sampleRate, 100,
					(int) ((ons.StartFireTime - Onset.erb20msLogAmpsDelay)*sampleRate));
				ons.erb20msLogAmps.Add(erb20msLogBuffer.Get(ons.StartFireTime - Onset.erb20msLogAmpsDelay, ons.StartFireTime + Onset.erb20msLogAmpsDelay));
				ons.CQTDb = new TimeBuffer<double[]>(cqt.StepSize, sampleRate, 100,
					(int) ((ons.StartFireTime - Onset.CQTDbDelay)*sampleRate));
				ons.CQTDb.Add(cqt.Get(ons.StartFireTime - Onset.CQTDbDelay, ons.StartFireTime + Onset.CQTDbDelay));
				amplitudeOnsets.Add(ons);
				retval = true;
				onsetPtr++;
			}
			return retval;
		}
	}
}
