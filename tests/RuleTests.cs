/*
 * Unit tests that call the library classes in process rather than running the program. They cover
 * a median frame buffer and the FixRescale scaling it uses, reading a WAV file to one channel, two
 * kinds of ConstantQ analysis, an ERB filter bank, an SNNS network file and the NoteTests rules.
 * Test signals are built in memory by Sine or written with NAudio into a fresh folder from
 * Tones.TempDir. The Sonic-type tests assign the shared static Globals.OscillatorBankFreqScale
 * before they construct ConstantQ, and NetNote objects are filled by hand so that one rule can be
 * checked at a time.
 */
using System;
using System.IO;
using System.Linq;
using NAudio.Wave;
using Xunit;

namespace SonicSharp.Tests
{
    /// <summary>
    /// The rules the jobs rest on, in process: frame buffers and scaling, reading recordings,
    /// the constant-Q analysis and the note rules.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void MedianBufferLagsHalfItsWindowAndKeepsSteps()
        {
            // 0.07 s at a 441-sample step is a window of 7 frames.
            var b = new MedianTimeBuffer(0.07, 441, 44100, 100, 0, x => Utils.FixRescale(x, false));
            // A lone spike of 9 at frame 1 is followed by a step from 0 to 5 at frame 6, and the
            // second value of every frame is 10, which sets the scale so that 5 reads as .5.
            double[] input = { 0, 9, 0, 0, 0, 0, 5, 5, 5, 5, 5, 5 };
            foreach (var v in input)
                b.Add(new[] { v, 10 });

            Assert.Equal(12 * 441, b.InternalEndTime);
            // With a 7-frame window the output runs 3 frames behind input: 12 frames in give
            // output up to frame 9.
            Assert.Equal(9 * 441, b.EndTime);
            // At frame 5 the window is frames 2..8 (0,0,0,0,5,5,5) and the median is 0. At frame 6
            // it is frames 3..9 with median 5, so the spike vanishes and the step stays at frame
            // 6.
            Assert.Equal(new double[] { 0, 0, 0, 0, 0, 0, .5, .5, .5 }, Enumerable.Range(0, 9).Select(i => b.Get(i * 441)[0]));
        }

        [Fact]
        public void FixRescaleBothKinds()
        {
            var x = new double[] { 0, 2, 4 };
            // The false kind scales the given array in place and returns that same array, here
            // dividing {0,2,4} by its maximum of 4.
            Assert.Same(x, Utils.FixRescale(x, false));
            Assert.Equal(new[] { 0, .5, 1 }, x);
            // The true kind is not a plain division, because 1 of a maximum of 4 becomes .5 rather
            // than .25.
            Assert.Equal(new[] { 0, .5, 1 }, Utils.FixRescale(new double[] { 0, 1, 4 }, true));
            // An all-zero input comes back as zeros.
            Assert.Equal(new double[] { 0, 0 }, Utils.FixRescale(new double[] { 0, 0 }, true));
        }

        [Fact]
        public void WaveReadToOneChannel()
        {
            var dir = Tones.TempDir();
            foreach (var channels in new[] { 1, 2 })
            {
                string path = Path.Combine(dir, channels + ".wav");
                // Each call writes one frame: in mono only .25, in stereo .25 on the left and -.5
                // on the right.
                using (var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(22050, channels)))
                    for (int i = 0; i < 100; i++)
                        w.WriteSamples(new[] { .25f, -.5f }, 0, channels);

                var t = WaveUtils.ReadWaveToMemory(path);

                Assert.Equal(22050, t.Item2);
                // Stereo gives .25 as well, so the first channel is kept rather than averaged,
                // which would give -.125.
                Assert.Equal(Enumerable.Repeat(.25f, 100), t.Item1);
            }
        }

        private static float[] Sine(double freq, double start, double seconds, int rate = Tones.Rate)
        {
            // The signal has unit amplitude and is zero before start; its phase counts from sample
            // 0, not from start.
            return Enumerable.Range(0, (int)(seconds * rate)).Select(i => i < start * rate ? 0f : (float)Math.Sin(2 * Math.PI * freq * i / rate)).ToArray();
        }

        [Fact]
        public void ConstantQFindsToneAtItsStart()
        {
            foreach (var freq in new[] { 55.0, 440, 3520 })
            {
                // The tone starts at 1 s in a 2 s signal, with a 441-sample step.
                var cq = new ConstantQ(ConstantQ.ConstantQTypeEnum.Klapuri, Sine(freq, 1, 2), 441, Tones.Rate);
                // The bin whose centre frequency lies within 1% of the tone.
                int bin = Array.FindIndex(cq.FrequencyBins, f => Math.Abs(f / freq - 1) < .01);
                var full = cq.Get(1.5);

                Assert.Equal(bin, Array.IndexOf(full, full.Max()));
                // The neighbouring bins must be at least 15 dB below the tone's bin, and bin 0 has
                // no lower neighbour.
                Assert.All(new[] { bin - 1, bin + 1 }.Where(b => b >= 0), b => Assert.True(full[b] < full[bin] - 15));
                // Just before the onset the bin is at least 6 dB below its full level and no lower
                // than -75, the silence floor seen in the Sonic test.
                Assert.InRange(cq.Get(0.99)[bin], -75, full[bin] - 6);
                Assert.InRange(cq.Get(1.01)[bin], full[bin] - 6, 0);
                // A unit-amplitude sine at 440 Hz reads about 20·log10(.25), roughly -12 dB.
                if (freq == 440)
                    Assert.InRange(full[bin], 20 * Math.Log10(.25) - .5, 20 * Math.Log10(.25) + .5);
            }
        }

        [Fact]
        public void ConstantQSonicType()
        {
            // There are 88 semitone steps from 27.5 Hz, so entry 48 is 27.5·2^4 = 440 Hz.
            Globals.OscillatorBankFreqScale = Enumerable.Range(0, 88).Select(k => 27.5 * Math.Pow(2, k / 12.0)).ToArray();
            var cq = new ConstantQ(ConstantQ.ConstantQTypeEnum.Sonic, Sine(440, 0.5, 1.5), 441, Tones.Rate);

            var frame = cq.Get(1.0);

            // In this type's frame the 440 Hz tone peaks at index 36.
            Assert.Equal(36, Array.IndexOf(frame, frame.Max()));
            Assert.InRange(frame[36], 20 * Math.Log10(.25) - 1, 20 * Math.Log10(.25) + 1);

            // A step that does not divide the register length still flushes the tail, to silence.
            cq = new ConstantQ(ConstantQ.ConstantQTypeEnum.Sonic, Sine(440, 0.5, 1.5), 512, Tones.Rate);
            // 1.95 s lies past the 1.5 s of input.
            Assert.All(cq.Get(1.95), v => Assert.Equal(-75, v));
        }

        [Fact]
        public void ConstantQAtAnotherSampleRate()
        {
            Globals.OscillatorBankFreqScale = Enumerable.Range(0, 88).Select(k => 27.5 * Math.Pow(2, k / 12.0)).ToArray();
            foreach (var type in new[] { ConstantQ.ConstantQTypeEnum.Sonic, ConstantQ.ConstantQTypeEnum.Klapuri })
            {
                // At 48000 Hz a 480-sample step is the same 10 ms as 441 samples at 44100 Hz.
                var frame = new ConstantQ(type, Sine(440, 0.5, 1.5, 48000), 480, 48000).Get(1.0);

                Assert.Equal(36, Array.IndexOf(frame, frame.Max()));
            }
        }

        [Fact]
        public void ErbBankLinesUpItsChannelsInAFullBlock()
        {
            // There are 20 channels from 100 to 4000 Hz.
            var eb = new ErbFilterBank(20, null, null, null, 100, 4000, Tones.Rate);
            eb.MakeErbFilters();
            var input = new double[7056];
            // A single impulse in a 7056-sample block (16 × 441).
            input[1000] = 1;
            var output = Enumerable.Range(0, 20).Select(_ => new double[input.Length]).ToArray();

            eb.ERBFilterBankStep(input, 0, input.Length, output, null, true);

            // The energy-weighted mean sample index of each channel's response.
            var centroids = output.Select(o => o.Select((v, i) => v * v * i).Sum() / o.Sum(v => v * v)).ToArray();
            // Every channel's energy centres within 2 samples of the others, so the channels are
            // aligned in time.
            Assert.InRange(centroids.Max() - centroids.Min(), 0, 2);
        }

        [Fact]
        public void ElmanNetworkReadsItsContext()
        {
            string path = Path.Combine(Tones.TempDir(), "elman.net");
            // The file defines four units: input 1, hidden 2 with bias -5, output 3, and unit 4 of
            // type sh that starts at activation 1. It feeds 2 with weight 10, while the input's
            // weight into 2 is 0.
            File.WriteAllLines(path, new[]
            {
                "SNNS network definition file V1.4-3D", "no. of units : 4", "no. of connections : 3", "unit definition section :",
                "no.|typeName|unitName|act|bias|st|position|act func|out func|sites", "---",
                "1|||0|0|i|||", "2|||0|-5|h|||", "3|||0|0|o|||", "4|||1|0|sh|||", "---",
                "connection definition section :", "target|site|source:weight", "---", "2||1:0,4:10", "3||2:10", "---"
            });

            // The hidden unit's sum is 10 * context 1 - 5, so the output is near 1; without the
            // context it would be near 0.
            Assert.InRange(new FFNetwork(path).TestPattern(new double[] { 0 }), .9, 1);
        }

        private static NetNote Strike(double[] rise)
        {
            var dif = new double[84];
            // Partials sit 0, 12, 19 and 24 bins above index 36, the semitone offsets of harmonics
            // 1 to 4. The onset rise is written only into those bins of an 84-bin array.
            var nn = new NetNote(48) { CQTPIdx = new[] { 36, 48, 55, 60 }, OnsetCqtDbDif = dif };
            for (int i = 0; i < 4; i++)
                dif[nn.CQTPIdx[i]] = rise[i];
            return nn;
        }

        [Fact]
        public void StrikeWhosePartialsRiseLikeTheKeysComesFirst()
        {
            var low = Strike(new double[] { 20, 10, 5, 0 });
            var high = Strike(new double[] { 0, 5, 10, 20 });
            // low's rises fall from the first partial to the fourth, and high's rise.
            NoteTests.SetCorr4FFTFactor(low, false);
            NoteTests.SetCorr4FFTFactor(high, false);
            Assert.True(low.corr4FFTFactor > high.corr4FFTFactor);

            // With the flag set to true, the factor is taken from OnsetCorrectedCqtDbDif instead.
            // Giving high low's rises makes the two factors equal.
            high.OnsetCorrectedCqtDbDif = low.OnsetCqtDbDif;
            NoteTests.SetCorr4FFTFactor(high, true);
            Assert.Equal(low.corr4FFTFactor, high.corr4FFTFactor);
        }

        [Fact]
        public void PossibleNoteNetworks()
        {
            var dir = Path.Combine(Path.GetDirectoryName(typeof(Sonic).Assembly.Location), "networks");
            // The instance is not kept; it is built only for what its construction does.
            new NoteTests(Directory.GetFiles(dir, "P*.net").Select(f => new FFNetwork(f)).ToList());
            // DiffClass packs partials·10 + subs, e.g. 40 or 43. MaxOnsDiff and OnsDiff hold the
            // subharmonic entries first, then the partials, so 3 subs and 4 partials take 7
            // entries.
            NetNote Note(int subs, double[] maxd, double[] onsd, int partials = 4, double netOn = 0) => new NetNote(48)
            {
                CQTPSubIdx = new int[subs], CQTPIdx = new int[partials], DiffClass = partials * 10 + subs, MaxOnsDiff = maxd, OnsDiff = onsd, netAct = 1,
                netOnsetTime = netOn
            };

            // No subharmonic: kept while its first partial is near the loudest bin.
            Assert.True(NoteTests.IsNewNote(Note(0, new double[] { 0, 6, 10, 14 }, new double[] { 50, 45, 40, 35 })));
            // The first partial is 20 below the loudest bin, so the note is dropped.
            Assert.False(NoteTests.IsNewNote(Note(0, new double[] { 20, 26, 30, 34 }, new double[] { 50, 45, 40, 35 })));
            // Dropped: a lone partial 13 dB below the loudest bin, a missing second partial, a first
            // partial that did not rise at the onset, a network that turned on 0.8 s after it.
            Assert.False(NoteTests.IsNewNote(Note(3, new double[] { 40, 40, 40, 13 }, new double[] { 0, 0, 0, 40 }, 1)));
            // The second partial is 25 below, treated as missing.
            Assert.False(NoteTests.IsNewNote(Note(0, new double[] { 0, 25, 5, 26 }, new double[] { 50, 45, 40, 35 })));
            // The first partial's onset rise is 0.
            Assert.False(NoteTests.IsNewNote(Note(0, new double[] { 0, 6, 10, 14 }, new double[] { 0, 45, 40, 35 })));
            // The network turned on 0.8 s after the note.
            Assert.False(NoteTests.IsNewNote(Note(0, new double[] { 0, 6, 10, 14 }, new double[] { 50, 45, 40, 35 }, 4, 0.8)));
            // The octave below is as loud: dropped when it rose with the note, kept when it sounded before.
            Assert.False(NoteTests.IsNewNote(Note(3, new double[] { 40, 35, 0, 6, 10, 14, 18 }, new double[] { 0, 0, 50, 45, 40, 35, 30 })));
            // The third entry is the octave below, 0 below the loudest. Its onset rise of 2 rather
            // than 50 keeps the note.
            Assert.True(NoteTests.IsNewNote(Note(3, new double[] { 40, 35, 0, 6, 10, 14, 18 }, new double[] { 0, 0, 2, 45, 40, 35, 30 })));
        }
    }
}
