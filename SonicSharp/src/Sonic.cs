/*
 * Turns an audio file into a list of notes and writes them as a MIDI file or as MIREX note or F0
 * text. Main parses the options and calls Run. Run loads the per-key networks, sets up the
 * simulation and the onset detector, and calls StepAndInitBuffers, which must follow the detector
 * set-up because it already calls ad.CalcOnsets. Each loop frame then fills the feature time
 * buffers, runs the key networks in CalcNoteNetworks, and passes network on/off edges and
 * amplitude onsets to ProcessNewOnset and CreateNotes. Those two methods move NetNote objects
 * between currentlyActiveNotes, possibleNewNotes and allNotesFound, and only the notes in
 * allNotesFound are written out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;
using MathNet.Numerics;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using CommandLine;
using Wintellect.PowerCollections;
using NAudio.Midi;
using System.Globalization;


namespace SonicSharp
{
    /// <summary>
    /// Holds all state for one transcription run: the time buffers, the onset cursor and the note
    /// sets are fields shared by the frame loop's methods, so one instance serves one Run call.
    /// </summary>
    public class Sonic
    {
        /// <summary>
        /// OscSim.fp, read beside this instance, is the sample position the simulation has reached;
        /// the loop compares it with the end sample to stop feeding new input.
        /// </summary>
        private readonly OscSim sim = new OscSim();
        /// <summary>
        /// Either an AmplitudeOnsetDetector or an ExternalOnsetDetector, chosen in Run; its
        /// amplitudeOnsets list is indexed by lastOnset and by the onset searches below.
        /// </summary>
        private AmplitudeOnsetDetector ad;
        /// <summary>
        /// These three lists are filled by NetworkUtils.ReadNetworks: possibleNets goes to
        /// NoteTests, onsetNetworks to the amplitude detector, and lmsNetworks to the repeated-note
        /// test.
        /// </summary>
        private readonly List<FFNetwork> possibleNets = new List<FFNetwork>();
        private readonly List<FFNetwork> onsetNetworks = new List<FFNetwork>();
        private readonly List<LMSNetwork> lmsNetworks = new List<LMSNetwork>();
        private string outputFile;
        private string networkDir;
        /// <summary>
        /// nets, netInputs and netParams are parallel arrays indexed [key][network].
        /// netInputs[k][j] is a reusable input buffer that FillNetworkFrames overwrites in place,
        /// which works under Parallel.For because each key's buffers are touched only by the
        /// iteration for that key.
        /// </summary>
        private List<FFNetwork>[] nets;
        private NoteTests tests;
        private List<double[]>[] netInputs;
        private List<NetParameters>[] netParams;
        /// <summary>
        /// Final notes keyed by OnsetTime, with duplicate values allowed; only InsertNote adds or
        /// replaces entries, and only notes reached from here are written out.
        /// </summary>
        private readonly OrderedMultiDictionary<double, NetNote> allNotesFound = new OrderedMultiDictionary<double, NetNote>(true);
        /// <summary>
        /// Created in StepAndInitBuffers, each holding sampleRate*3/frameStepSize frames, that is
        /// about three seconds; the Median variants apply the given transform to each frame they
        /// store.
        /// </summary>
        private TimeBuffer<double[]> oscGFreqFb, oscGOutputScaledFb, oscGOutputAmpFb, oscGOutputAmpScaledFb, erbFilterEnvScaledFb, onsOscGroupOutFb,
            noteNetworkFb;
        /// <summary>
        /// Number of amplitude onsets already handled by the frame loop, so
        /// ad.amplitudeOnsets[lastOnset] is the next unhandled onset and lastOnset-1 the latest
        /// handled one.
        /// </summary>
        private int lastOnset;
        /// <summary>
        /// Start time of the latest handled onset; -100 at first so that "time since last onset"
        /// tests fail until a real onset arrives.
        /// </summary>
        private double lastOnsetTime;
        /// <summary>
        /// Per-frame smoothed mean CQT level in dB from CalcNoteNetworks, used as the dB floor in
        /// GetNoteProbability.
        /// </summary>
        private TimeBuffer<double> ampMean;
        /// <summary>
        /// currentlyActiveNotes holds notes that are open or not yet inserted; possibleNewNotes
        /// holds candidates made at an onset for a key that already has an active note, and they
        /// are resolved at the next onset.
        /// </summary>
        private SortedSet<NetNote> currentlyActiveNotes, possibleNewNotes;

        /// <summary>
        /// Half a second counted in frames: with sampleRate 44100 and frameStepSize 441 it is 50.
        /// </summary>
        private int delayBufLength;

        /// <summary>
        /// One entry per frame loop iteration; index t stands for time StartTimeInSec +
        /// t*TimeStepInSec. Used by WriteMirexF0 and CalculateFrequencies.
        /// </summary>
        [DataContract]
        private class PerFrameOutputs
        {
            [DataMember]
            public double StartTimeInSec { get; set; }
            [DataMember]
            public double TimeStepInSec { get; set; }
            [DataMember]
            public List<double[]> OscGOutputWithAmp { get; set; } = new List<double[]>();
            [DataMember]
            public List<double[]> OscGFreq { get; set; } = new List<double[]>();
            [DataMember]
            public List<double[]> NoteNetOutput { get; set; } = new List<double[]>();
        }

        /// <summary>
        /// Exits with code 1 and the usage text when fewer than two arguments are given, and with
        /// -2 when strict parsing fails.
        /// </summary>
        public static void Main(string[] args)
        {
            InputOptions options = new InputOptions();
            if (args.Length < 2)
            {
                Console.Error.WriteLine(options.GetUsage());
                Environment.Exit(1);
            }

            if (new Parser(with => with.HelpWriter = Console.Error).ParseArgumentsStrict(args, options, () => Environment.Exit(-2)))
            {
                new Sonic().Run(options);
            }
        }

        /// <summary>
        /// Steps the simulation once, takes that sample position as the start time of every buffer,
        /// then runs a pre-roll that fills the buffers ahead of it. The main loop starts reading at
        /// the returned time, so the buffers already hold the later frames that CalcNoteNetworks
        /// and FillNetworkFrames read ahead of the current frame.
        /// </summary>
        private int StepAndInitBuffers()
        {
            sim.StepInputErbOscG();
            int osFullTime = OscSim.fp;

            // Must be set before the pre-roll loop, whose bounds use it.
            delayBufLength = (int) (0.5 * sim.sampleRate / sim.frameStepSize);

            // Running maximum of the network output per key since its last reset at a note
            // boundary; it becomes a note's netAct.
            maxNetOutputAvg = ArrayUtils.Create(sim.numFreqs, -1.0);
            int eTime = (int) Math.Round(sim.eTime1 * sim.sampleRate);

            oscGFreqFb = new TimeBuffer<double[]>(sim.frameStepSize, sim.sampleRate, sim.sampleRate * 3 / sim.frameStepSize, osFullTime, null);
            oscGOutputAmpFb = new TimeBuffer<double[]>(sim.frameStepSize, sim.sampleRate, sim.sampleRate * 3 / sim.frameStepSize, osFullTime, null);
            oscGOutputScaledFb = new MedianTimeBuffer(0.07, sim.frameStepSize, sim.sampleRate, sim.sampleRate * 3 / sim.frameStepSize, osFullTime,
                x => Utils.FixRescale(x, false));
            oscGOutputAmpScaledFb = new MedianTimeBuffer(0.07, sim.frameStepSize, sim.sampleRate, sim.sampleRate * 3 / sim.frameStepSize, osFullTime,
                x => Utils.FixRescale(x, true));
            erbFilterEnvScaledFb = new MedianTimeBuffer(0.07, sim.frameStepSize, sim.sampleRate, sim.sampleRate * 3 / sim.frameStepSize, osFullTime,
                x => Utils.FixRescale(x, true));
            onsOscGroupOutFb = new MedianTimeBuffer(0.07, sim.frameStepSize, sim.sampleRate, sim.sampleRate * 3 / sim.frameStepSize, osFullTime, null);
            // This buffer starts one frame earlier and is seeded with an all -1 frame, so the
            // first read of the previous frame's network output in Run finds "no note" for every
            // key.
            noteNetworkFb = new MedianTimeBuffer(0.11, sim.frameStepSize, sim.sampleRate, sim.sampleRate * 3 / sim.frameStepSize, osFullTime - sim.frameStepSize, null);
            noteNetworkFb.Add(ArrayUtils.Create(sim.numFreqs, -1.0));

            ampMean = new TimeBuffer<double>(sim.frameStepSize, sim.sampleRate, sim.sampleRate * 3 / sim.frameStepSize, osFullTime, null);

            // Runs delayBufLength-1 times, for example 49 frames when delayBufLength is 50,
            // feeding frames only while the input has not reached the end time.
            for (int eTimeSteps = delayBufLength + 1; eTimeSteps < 2 * delayBufLength; eTimeSteps++)
            {
                if (OscSim.fp < eTime)
                {
                    // Same per-frame order as in Run: frame sums, onset detection, onset group
                    // output, then the feature buffers, and only then the next simulation step.
                    sim.CalcIIRFrameSums();

                    ad.CalcOnsets(OscSim.fp, sim.ErbFilter, sim.cqt);

                    onsOscGroupOutFb.Add(sim.OscGroupOnset());

                    FillTimeBuffers();

                    sim.StepInputErbOscG();
                }
            }

            // The onset cursor and the note sets are reset here, so Run must call this before its
            // frame loop.
            lastOnset = 0;
            lastOnsetTime = -100;

            currentlyActiveNotes = new SortedSet<NetNote>();
            possibleNewNotes = new SortedSet<NetNote>();
            return osFullTime;
        }

        /// <summary>
        /// Processes the whole input and writes one output file; nGroupOscillators is passed to
        /// sim.numPartials before Init.
        /// </summary>
        public void Run(InputOptions options, int nGroupOscillators = 0)
        {
            // One entry per piano key: index 0 is MIDI note 21 in WriteMidiOutput and 27.5 Hz in
            // GetNoteProbability.
            nets = new List<FFNetwork>[88];
            netInputs = new List<double[]>[88];
            netParams = new List<NetParameters>[88];
            for (int noteIdx = 0; noteIdx < 88; noteIdx++)
            {
                nets[noteIdx] = new List<FFNetwork>();
                netInputs[noteIdx] = new List<double[]>();
                netParams[noteIdx] = new List<NetParameters>();
            }

            var frameOutputs = new PerFrameOutputs();

            sim.numPartials = nGroupOscillators;

            // Set some processing parameters 

            sim.erbQ = 18.5; // reciprocal value of oscillator bandwith. larger values for better discrimination.
            sim.gTuning = options.Tuning;

            // Makes sure the directory ends with exactly one platform separator, so "nets/" and
            // "nets" both become "nets" plus the separator.
            networkDir = options.NetworkDir.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;

            sim.sTime1 = options.StartTime;
            sim.eTime1 = options.EndTime;
            Globals.MaxThreads = options.MaxThreads;

            outputFile = options.OutputFile;
            Console.WriteLine(options.InputFile);
            Console.WriteLine(outputFile);
            Console.WriteLine(networkDir);


            // Must run before the detector set-up, which receives onsetNetworks, and before
            // NoteTests, which receives possibleNets.
            NetworkUtils.ReadNetworks(networkDir, possibleNets, onsetNetworks, nets, lmsNetworks, netInputs, netParams);

            // Init Soundprocessing
            sim.Init(options.InputFile);

            // With no onset file, onsets come from the amplitude detector and its onset networks;
            // otherwise they are read from the given file.
            if (String.IsNullOrEmpty(options.OnsetFileName))
            {
                ad = new AmplitudeOnsetDetector();
                ad.Init(sim.sampleRate, sim.attackStep, sim.frameStepSize, onsetNetworks, sim.eTime1);
            }
            else
            {
                ad = new ExternalOnsetDetector();
                ((ExternalOnsetDetector) ad).Init(options.OnsetFileName, sim.sampleRate, sim.attackStep, sim.frameStepSize, sim.eTime1);
            }

            // Needs ad to be set, because its pre-roll already calls ad.CalcOnsets.
            int osFullTime = StepAndInitBuffers();
            tests = new NoteTests(possibleNets);

            int eTime = (int) (sim.eTime1 * sim.sampleRate);

            // Frame 0 of the per-frame outputs is the start sample returned above, and each later
            // entry is one frameStepSize on.
            frameOutputs.StartTimeInSec = (double) osFullTime/sim.sampleRate;
            frameOutputs.TimeStepInSec = (double) sim.frameStepSize/sim.sampleRate;

            // Continues 11000 samples past the end sample: input stops being processed at eTime,
            // but networks, note edges and the final synthetic onset still need frames.
            while (osFullTime < eTime + 11000)
            {
                // Progress, in seconds, is printed every 50 frames.
                if (osFullTime % (50 * sim.frameStepSize) == 0)
                    Console.Error.WriteLine("{0:0.000}", (double) osFullTime / sim.sampleRate);


                bool doOna = false;

                // Past the end sample no new input or onsets are computed, though the buffers are
                // still filled with the simulation's current values.
                if (OscSim.fp < eTime)
                {
                    sim.CalcIIRFrameSums();

                    ad.CalcOnsets(OscSim.fp, sim.ErbFilter, sim.cqt);

                    onsOscGroupOutFb.Add(sim.OscGroupOnset());
                }

                FillTimeBuffers();

                CalcNoteNetworks();

                double timeInSec = (double) osFullTime/sim.sampleRate;
                // At most one onset is handled per frame; a second onset that falls in the same
                // frame waits for the next one.
                if (lastOnset < ad.amplitudeOnsets.Count && ad.amplitudeOnsets[lastOnset].StartFireTime <= timeInSec)
                {
                    doOna = true;
                    lastOnsetTime = ad.amplitudeOnsets[lastOnset].StartFireTime;
                    lastOnset++;
                }
                else if (osFullTime >= eTime + 10000 && osFullTime < eTime + sim.frameStepSize + 10000)
                {
                    doOna = true;
                    lastOnsetTime = timeInSec;
                }

                var netOutput = noteNetworkFb.Get(osFullTime);
                // When no key's network is positive, the amplitude and frequency entries for this
                // frame are zero arrays, so F0 output and frequency averages get nothing from it.
                if (netOutput.All(x => x<0))                
                {
                    double[] outp = new double[88];
                    frameOutputs.OscGOutputWithAmp.Add(outp);
                    frameOutputs.OscGFreq.Add(outp); // use the same empty instance, as it isn't modified anywhere
                }
                else
                {
                    frameOutputs.OscGOutputWithAmp.Add(oscGOutputAmpFb.Get(osFullTime));
                    frameOutputs.OscGFreq.Add(oscGFreqFb.Get(osFullTime));                    
                }
                // The copy is masked from index 80 up, so WriteMirexF0 never reports those keys,
                // while the buffered array that CreateNotes reads stays unchanged.
                var netOutputClone = (double[]) netOutput.Clone();
                for (int k = 80; k < netOutputClone.Length; k++)
                    netOutputClone[k] = -1;
                frameOutputs.NoteNetOutput.Add(netOutputClone);

                // The previous and current network outputs give the on/off edges for CreateNotes
                // and ProcessNewOnset.
                oldNetOutputAvg = noteNetworkFb.Get(osFullTime - sim.frameStepSize);
                netOutputAvg = noteNetworkFb.Get(osFullTime);
                for (int i = 0; i < netOutputAvg.Length; i++)
                {
                    if (netOutputAvg[i] > maxNetOutputAvg[i])
                        maxNetOutputAvg[i] = netOutputAvg[i];
                }

                // The onset is handled before this frame's edges, so ProcessNewOnset sees the
                // notes as they stood after the last frame.
                if (doOna)
                {
                    ProcessNewOnset(osFullTime);
                }

                // CreateNotes indexes amplitudeOnsets relative to lastOnset, so it waits until at
                // least one onset has been handled.
                if (lastOnset != 0)
                {
                    CreateNotes(osFullTime);
                }

                sim.StepInputErbOscG();
                osFullTime += sim.frameStepSize;
            }

            // Only notes in allNotesFound reach the output; notes still in the active or candidate
            // sets at this point are not written.
            var notes = RemoveOverlapAndShortNotes();

            // F0 output wins over note output, and MIDI is the default.
            if (options.MirexF0)
            {
                WriteMirexF0(frameOutputs);
            }
            else if(options.MirexNote)
            {
                CalculateFrequencies(notes, frameOutputs);
                WriteMirexNote(notes);                
            }
            else
                WriteMidiOutput(notes);
        }


        /// <summary>
        /// Shortens each note so it ends 5 ms before the next note of the same key begins, then
        /// drops notes of 10 ms or less. Example: a note at 1.00 s of length 0.5 followed by one at
        /// 1.30 s gets length min(0.5, 0.295) = 0.295. Lengths are changed on the NetNote objects
        /// themselves, which are the same ones held in allNotesFound.
        /// </summary>
        NetNote[] RemoveOverlapAndShortNotes()
        {
            // Groups by key, each group sorted by maxAmpDifTime, so index i+1 is the next start of
            // the same key.
            var midiDict =  allNotesFound.SelectMany(x => x.Value).GroupBy(x => x.NoteNumber).ToDictionary(x => x.Key, y=> y.OrderBy(z => z.maxAmpDifTime).ToArray());

            foreach (int key in midiDict.Keys)
            {
                for (int i = 0; i < midiDict[key].Length - 1; i++)
                {
                    midiDict[key][i].Length = Math.Min(midiDict[key][i].Length, midiDict[key][i + 1].maxAmpDifTime - midiDict[key][i].maxAmpDifTime - 0.005);
                }
            }

            // remove too short notes
            return allNotesFound
                        .SelectMany(x => x.Value)
                        .OrderBy(x => x.maxAmpDifTime)
                        .ThenBy(x => x.NoteNumber)
                        .Where(x => x.Length > 0.01)
                        .ToArray();
        }

        void WriteMirexNote(NetNote[] notes)
        {
            var lines = new List<string>();
            foreach (NetNote noteItem in notes)
            {
                // Onset, offset and frequency with three decimals, separated by tabs; the
                // invariant culture keeps the decimal point the same on any locale.
                lines.Add(
                    String.Format(CultureInfo.InvariantCulture, "{0:0.000}\t{1:0.000}\t{2:0.000}", noteItem.maxAmpDifTime, noteItem.maxAmpDifTime + noteItem.Length,
                        noteItem.frequency));
            }
            File.WriteAllLines(outputFile, lines);
        }

        void WriteMirexF0(PerFrameOutputs frameOutputs)
        {
            var lines = new List<string>();
            for (int timeIdx = 0; timeIdx < frameOutputs.NoteNetOutput.Count; timeIdx++)
            {
                var ii = timeIdx;
                // Lists the tracked frequency of each key whose masked network output is positive;
                // a frame with none gives just the time, and Trim removes the trailing tab.
                string str = String.Join("\t", frameOutputs.OscGFreq[timeIdx].Where((x, j) => frameOutputs.NoteNetOutput[ii][j] > 0).Select(x => x.ToString("0.000", CultureInfo.InvariantCulture)));
                // Example: StartTimeInSec 0.5, TimeStepInSec 0.01, frame 3 gives a line starting
                // "0.53".
                lines.Add(String.Format(CultureInfo.InvariantCulture, "{0:0.00}\t{1}", frameOutputs.StartTimeInSec + timeIdx*frameOutputs.TimeStepInSec, str).Trim());
            }
            File.WriteAllLines(outputFile, lines);
        }
        void WriteMidiOutput(NetNote[] notes)
        {
            // At 500000 µs per quarter note and 720 pulses per quarter, one second is 1440 ticks.
            int microsecPerQuarterNote = 500000; // (120 bpm)
            int pulsesPerQuarterNote = 720;
            MidiEventCollection myMIDIEventCollection = new MidiEventCollection(1, pulsesPerQuarterNote);
            myMIDIEventCollection.AddTrack();
            myMIDIEventCollection[0].Add(new TempoEvent(microsecPerQuarterNote, 0));

            foreach (var selectedNote in notes)
            {

                Console.WriteLine("NOTE {0} {1} {2} {3} ", selectedNote.maxAmpDifTime.ToString("0.0000", CultureInfo.InvariantCulture), 
                    selectedNote.Length.ToString("0.0000", CultureInfo.InvariantCulture),
                    (selectedNote.maxAmpDifTime + selectedNote.Length).ToString("0.0000", CultureInfo.InvariantCulture),
                    selectedNote.NoteNumber);

                int velocity;
                // Velocity comes from the loudest dB after onset at the key's first partial bin.
                double firstVal = selectedNote.MaxOnsetCQTDb[selectedNote.CQTPIdx[0]];
                if (firstVal < -50) velocity = 45;
                else
                {
                    // Quadratic in dB: -40 dB gives 144.595 - 369.204 + 283.780, about 59; -20 dB
                    // gives about 135, which is capped to 127. Below -50 dB the fixed 45 is used,
                    // and from -50 dB up the curve stays above 48.
                    int val = (int)(0.090372 * firstVal * firstVal + 9.230109 * firstVal + 283.78013);
                    if (val > 127) val = 127;
                    velocity = val;
                }
                // Key index plus 21 gives the MIDI note number; the note starts at maxAmpDifTime
                // on channel 1.
                myMIDIEventCollection[0].Add(new NoteOnEvent(secToMidiTime(selectedNote.maxAmpDifTime, pulsesPerQuarterNote, microsecPerQuarterNote),
                    1, selectedNote.NoteNumber + 21, velocity,
                    (int) secToMidiTime(selectedNote.Length, pulsesPerQuarterNote, microsecPerQuarterNote)));
                // A velocity-0 note-on at the end time serves as the note-off.
                myMIDIEventCollection[0].Add(new NoteOnEvent(secToMidiTime(selectedNote.maxAmpDifTime + selectedNote.Length, pulsesPerQuarterNote, microsecPerQuarterNote),
                    1, selectedNote.NoteNumber + 21, 0, 0));
            }
            myMIDIEventCollection.PrepareForExport();
            MidiFile.Export(outputFile, myMIDIEventCollection);
        }

        /// <summary>
        /// Catches the key-network buffer up to six frames before the end of the scaled oscillator
        /// buffer, because FillNetworkFrames reads up to three frames plus the network delay ahead
        /// of the studied time; a call may process zero, one or several frames.
        /// </summary>
        void CalcNoteNetworks()
        {
            // Smoothing weight of the running CQT mean, scaled by frame size: with frameStepSize
            // 441 it is 0.0441.
            double mixValChg = 0.05* sim.frameStepSize/500;
            for (int i = noteNetworkFb.InternalEndTime; i < oscGOutputScaledFb.EndTime - 6 * sim.frameStepSize; i += sim.frameStepSize)
            {
                int timeStudied = i;

                var cqt = sim.cqt.Get(i);
                double ampMax = cqt.Max();

                double cMean = 0;
                if (ampMean.IsEmpty())
                {
                    cMean = cqt.Mean();
                }
                else
                {
                    // Exponential smoothing over frames; the first frame has no previous value and
                    // uses its raw mean instead.
                    cMean = mixValChg * cqt.Mean() + (1 - mixValChg) * ampMean.Get(i - sim.frameStepSize);
                }
                ampMean.Add(cMean);


                var netOutput = new double[sim.numFreqs];

                // Each key writes only its own slot of netOutput and its own input buffers, so the
                // keys can run in parallel.
                Parallel.For(0, nets.Length, new ParallelOptions {MaxDegreeOfParallelism = Globals.MaxThreads}, (i2, state) =>
                {
                    // A network runs only if the frame's loudest bin is at least -65 dB and the
                    // key's first partial bin exceeds max(mean-6, -75); with a mean of -60 the bar
                    // is -66, with -72 it is -75. Any other key gets -1, meaning off.
                    if (ampMax >= -65 && nets[i2].Count > 0 && cqt[NoteTests.NotePartials[i2].CQTPIdx[0]] > Math.Max(cMean - 6, -75))
                    {
                        netOutput[i2] = GetNetOutputForNote(i2, timeStudied);
                    }
                    else
                    {
                        netOutput[i2] = -1;
                    }
                });

                noteNetworkFb.Add(netOutput);
            }
        }



        /// <summary>
        /// Set each frame in Run from noteNetworkFb: the previous frame's and the current frame's
        /// key outputs, plus the running maxima that note boundaries reset.
        /// </summary>
        private double[] oldNetOutputAvg, netOutputAvg, maxNetOutputAvg;

        /// <summary>
        /// Handles each key's network edges for this frame. On a rising edge, an existing candidate
        /// or active note of the key is reopened (Length -1), and otherwise a new note is attached
        /// to the best nearby onset. On a falling edge, the candidate or active note is given its
        /// length and netAct, and may be re-anchored, dropped or inserted.
        /// </summary>
        void CreateNotes(int time)
        {
            double timeInSec = (double) time/sim.sampleRate;

            for (int noteIdx = 0; noteIdx < 88; noteIdx ++)
            {
                // Output positive in both frames: no edge, nothing to do.
                if (((netOutputAvg[noteIdx] > 0 && oldNetOutputAvg[noteIdx] > 0)))
                {
                    continue;
                }

                if (netOutputAvg[noteIdx] > 0 && oldNetOutputAvg[noteIdx] <= 0) //note on
                {
                    var nn = possibleNewNotes.FirstOrDefault(x => x.NoteNumber == noteIdx);
                    if (nn != null)
                    {
                        nn.Length = -1;
                    }
                    else
                    {
                        nn = currentlyActiveNotes.FirstOrDefault(x => x.NoteNumber == noteIdx);
                        if (nn != null)
                        {
                            nn.Length = -1;
                        }
                        else //normal note
                        {
                            // Walks back from lastOnset-2 past onsets later than 0.2 s before now,
                            // and the increment then leaves i at the earliest onset within that
                            // window, or at lastOnset-1 when the first check already fails.
                            int i = Math.Max(lastOnset - 2, -1);
                            for (; i >= 0 && ad.amplitudeOnsets[i].StartFireTime > timeInSec - 0.2; i--)
                            {
                                //move to previous onset
                            }

                            i++;

                            double maxNoteProbability = -1;
                            double maxPrb = -1;
                            int ixMax = i;
                            // Onsets from there up to 70 ms after now compete, including detected
                            // onsets the loop has not handled yet; each score is the probability
                            // minus twice the distance in seconds. Example: 0.80 at 0.05 s away
                            // scores 0.70, and 0.75 at 0.01 s scores 0.73 and wins; ties go to the
                            // later onset.
                            for (; i < ad.amplitudeOnsets.Count && ad.amplitudeOnsets[i].StartFireTime < timeInSec + 0.07; i++)
                            {
                                double newPrb = GetNoteProbability(noteIdx, i, ampMean.Get(time));
                                var prb = newPrb - 2*Math.Abs(ad.amplitudeOnsets[i].StartFireTime - timeInSec);
                                if (prb >= maxNoteProbability)
                                {
                                    maxPrb = newPrb;
                                    maxNoteProbability = prb;
                                    ixMax = i;
                                }
                            }
                            var nnI = new NetNote(noteIdx) { OnsetTime = ad.amplitudeOnsets[ixMax].StartFireTime, netOnsetTime = timeInSec, NoteProbability = maxPrb };

                            // These three calls fill the note's onset time and strength features
                            // from the chosen onset and must run before the rise test below, which
                            // reads OnsetCqtDbDif.
                            SetMaxAmpDifferenceTime(nnI, ixMax);
                            CalcPtOnsetDifference(nnI, time);
                            CalcPtOnsetADifference(nnI);

                            maxNetOutputAvg[nnI.NoteNumber] = netOutputAvg[nnI.NoteNumber];
                            // The note is kept only if at least one of its partial CQT bins rose
                            // at the onset.
                            if (ArrayUtils.TakeC(nnI.OnsetCqtDbDif, nnI.CQTPIdx).Any( (x) => x>0))
                                currentlyActiveNotes.Add(nnI);
                        }
                    }
                }

                else if (netOutputAvg[noteIdx] <= 0 && oldNetOutputAvg[noteIdx] > 0) //note off
                {
                    var nn = possibleNewNotes.FirstOrDefault(x => x.NoteNumber == noteIdx);
                    if (nn != null)
                    {
                        // A candidate's length runs from its own onset time to now; the running
                        // maximum is moved into netAct and reset.
                        nn.Length = timeInSec - nn.maxAmpDifTime;
                        nn.netOffsetTime = timeInSec;
                        if (nn.netAct < maxNetOutputAvg[noteIdx])
                            nn.netAct = maxNetOutputAvg[noteIdx];
                        maxNetOutputAvg[noteIdx] = netOutputAvg[noteIdx];
                    }
                    else
                    {
                        nn = currentlyActiveNotes.FirstOrDefault(x => x.NoteNumber == noteIdx);
                        if (nn != null)
                        {
                            nn.netOffsetTime = timeInSec;
                            // The active note was attached to the onset the loop will handle next,
                            // so it ends before that onset is even processed.
                            if (ad.amplitudeOnsets.Count > lastOnset && nn.OnsetTime == ad.amplitudeOnsets[lastOnset].StartFireTime)
                            {
                                //next onset but notes have not been taken over yet
                                if (timeInSec - lastOnsetTime <= Globals.MaxNoteDelay[noteIdx]*1.5)
                                {
                                    nn.OnsetTime = lastOnsetTime;
                                    SetMaxAmpDifferenceTime(nn, lastOnset - 1);
                                    CalcPtOnsetDifference(nn, time);
                                    CalcPtOnsetADifference(nn);

                                    nn.Length = timeInSec - nn.maxAmpDifTime;
                                    if (nn.netAct < maxNetOutputAvg[noteIdx])
                                        nn.netAct = maxNetOutputAvg[noteIdx];
                                    maxNetOutputAvg[noteIdx] = netOutputAvg[noteIdx];
                                    if (!ArrayUtils.TakeC(nn.OnsetCqtDbDif, nn.CQTPIdx).Any((x) => x > 0))
                                        currentlyActiveNotes.Remove(nn);
                                }
                                else
                                {
                                    currentlyActiveNotes.Remove(nn);
                                    maxNetOutputAvg[noteIdx] = netOutputAvg[noteIdx];
                                }
                            }
                            else
                            {
                                nn.Length = timeInSec - nn.maxAmpDifTime;
                                if (nn.netAct < maxNetOutputAvg[noteIdx])
                                    nn.netAct = maxNetOutputAvg[noteIdx];
                                maxNetOutputAvg[noteIdx] = netOutputAvg[noteIdx];
                                // A note that goes off within 20 ms after a handled onset it did
                                // not start at is inserted now rather than waiting for the next
                                // onset.
                                if (timeInSec - lastOnsetTime < 0.02 && nn.OnsetTime != lastOnsetTime)
                                {
                                    InsertNote(allNotesFound, nn);
                                    currentlyActiveNotes.Remove(nn);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the candidates made at the previous onset against the active notes of the same
        /// key, then inserts closed notes that ended at least 0.1 s before this onset, and finally
        /// makes new candidates or notes for the keys active at this onset. Candidates are only
        /// created for a key that already has an active note, and that note is looked up again for
        /// each candidate.
        /// </summary>
        void ProcessNewOnset(int time)
        {
            while (possibleNewNotes.Count > 0)
            {
                // get highest correlation
                NetNote nnI = possibleNewNotes.Aggregate((i1, i2) => i1.corr4FFTFactor > i2.corr4FFTFactor ? i1 : i2);



                NetNote nn = currentlyActiveNotes.FirstOrDefault(x => x.NoteNumber == nnI.NoteNumber);

                // Neither the key's running maximum nor the candidate's netAct ever went positive,
                // so the old note is closed; if the candidate's off time equals its on time, the
                // old note ends there.
                if (maxNetOutputAvg[nnI.NoteNumber] < 0 && nnI.netAct < 0)
                {
                    if (nnI.netOffsetTime == nnI.netOnsetTime)
                    {
                        nn.netOffsetTime = nnI.netOffsetTime;
                        nn.Length = nnI.netOffsetTime - nn.maxAmpDifTime;
                    }
                    InsertNote(allNotesFound, nn);
                    currentlyActiveNotes.Remove(nn);
                }
                else if (tests.IsRepeatedNote(ad.amplitudeOnsets, nnI, currentlyActiveNotes, lastOnset, lmsNetworks))
                {
                    // For a repeated note, the old note is first cut to end 5 ms before the
                    // candidate's start.
                    nn.Length = nnI.maxAmpDifTime - nn.maxAmpDifTime - 0.005;

                    // If that leaves the old note under 40 ms or under a quarter of the key's
                    // maximum note delay, the two are merged into the old note; otherwise the old
                    // note is inserted and a copy of the candidate becomes active.
                    if (nn.Length < 0.040f || nn.Length < Globals.MaxNoteDelay[nn.NoteNumber]/4.0)
                    {
                        //update old note
                        if (nnI.Length == -1)
                        {
                            nn.Length = -1;

                            if (nn.netAct < maxNetOutputAvg[nn.NoteNumber])
                                nn.netAct = maxNetOutputAvg[nn.NoteNumber];
                        }
                        else
                        {
                            // Merging takes the old note to the candidate's end: old start 1.0 s,
                            // candidate start 1.5 s and length 0.3 s give length 0.8 s.
                            nn.Length = nnI.maxAmpDifTime + nnI.Length - nn.maxAmpDifTime;
                            if (nn.netAct < nnI.netAct)
                                nn.netAct = nnI.netAct;
                        }
                        if (nnI.netOffsetTime != -1)
                            nn.netOffsetTime = nnI.netOffsetTime;
                    }
                    else
                    {
                        //new note and add old,
                        nn.netOffsetTime = -2;
                        InsertNote(allNotesFound, nn);
                        currentlyActiveNotes.Remove(nn);

                        // The copy's network onset is moved to its amplitude onset time before it
                        // becomes active.
                        nnI.netOnsetTime = nnI.maxAmpDifTime;
                        currentlyActiveNotes.Add((NetNote) nnI.Clone());
                    }
                }
                else
                {
                    // Not a repeated note: the candidate is merged into the old note the same way,
                    // staying open if the candidate is still open.
                    if (nnI.Length == -1)
                    {
                        nn.Length = -1;

                        if (nn.netAct < maxNetOutputAvg[nn.NoteNumber])
                            nn.netAct = maxNetOutputAvg[nn.NoteNumber];
                    }
                    else
                    {
                        nn.Length = nnI.maxAmpDifTime + nnI.Length - nn.maxAmpDifTime;
                        if (nn.netAct < nnI.netAct)
                            nn.netAct = nnI.netAct;
                    }
                    if (nnI.netOffsetTime != -1)
                        nn.netOffsetTime = nnI.netOffsetTime;
                }

                possibleNewNotes.Remove(nnI);
            }
            // Every candidate has been removed by the loop, so this Clear has no effect.
            possibleNewNotes.Clear();


            //add "long" notes (could not be fixed by repeated note rule)
            foreach (var n in
                currentlyActiveNotes.Where(x => x.Length != -1 && (lastOnsetTime - (x.maxAmpDifTime + x.Length)) >= 0.1).ToArray())
            {
                InsertNote(allNotesFound, n);
                currentlyActiveNotes.Remove(n);
            }




            //new notes
            for (int noteIdx = 0; noteIdx < 88; noteIdx ++)
            {
                // Keys that are on through this onset, or that still have an active note, get a
                // candidate anchored on the onset just handled, index lastOnset-1 because Run
                // already advanced lastOnset.
                if ((netOutputAvg[noteIdx] > 0 && oldNetOutputAvg[noteIdx] > 0) || 
                    (currentlyActiveNotes.Any(x => x.NoteNumber == noteIdx)))
                {
                    var nn = currentlyActiveNotes.FirstOrDefault(x => x.NoteNumber == noteIdx);

                    var nnI = new NetNote(noteIdx) { OnsetTime = lastOnsetTime };
                    SetMaxAmpDifferenceTime(nnI, lastOnset - 1);
                    CalcPtOnsetDifference(nnI, time);
                    CalcPtOnsetADifference(nnI);
                    nnI.Length = -1;
                    nnI.netOnsetTime = (double)(time) / sim.sampleRate;
                    nnI.NoteProbability = GetNoteProbability(nnI.NoteNumber, lastOnset - 1, ampMean.Get(time));


                    // An active note from an earlier onset turns the candidate into a pending one;
                    // a key with no active note makes it active at once; an active note started at
                    // this very onset is left as it is.
                    if (nn != null && nn.OnsetTime != lastOnsetTime)
                    {
                        if (nn.Length == -1 && nn.netAct < maxNetOutputAvg[noteIdx])
                            nn.netAct = maxNetOutputAvg[noteIdx];
                        maxNetOutputAvg[noteIdx] = netOutputAvg[noteIdx];
                        possibleNewNotes.Add(nnI);
                    }
                    else if (nn == null)
                    {
                        currentlyActiveNotes.Add(nnI);
                    }
                }
            }

        }

        /// <summary>
        /// Averages all networks of key i. Each input holds tdnnDelay consecutive frame blocks,
        /// block k at offset k*inSizeNoDelay. Callers only call this when the key has at least one
        /// network, so the division never has a zero count.
        /// </summary>
        double GetNetOutputForNote(int i, int time)
        {
            double netOutput = 0;
            for (int j = 0; j < nets[i].Count; j++)
            {
                var np = netParams[i][j];
                for (int k = 0; k < np.tdnnDelay; k++)
                    FillNetworkFrames(netInputs[i][j], k, k*np.inSizeNoDelay, np, time);

                netOutput += nets[i][j].TestPattern(netInputs[i][j]);
            }

            netOutput /= nets[i].Count;
            return netOutput;
        }

        /// <summary>
        /// Copies, per frame type, frameSizes[j] values starting at startAt[j] into netInput from
        /// offset s, each slice following the last. Type 2 reads the ERB envelope at the delayed
        /// time, type 1 reads the scaled amplitude outputs two frames later, and type 0 reads the
        /// scaled oscillator outputs three frames later.
        /// </summary>
        void FillNetworkFrames(double[] netInput, int delay, int s, NetParameters np, int time, bool useCQ = false)
        {
            double[] data = null;
            if (useCQ)
                data = new double[sim.numFreqs];

            for (int j = 0; j < np.numFrames; j++)
            {
                if (np.frames[j] == 2)
                {
                    if (!useCQ)
                        Array.Copy(erbFilterEnvScaledFb.Get(time + delay * sim.frameStepSize), np.startAt[j], netInput, s, np.frameSizes[j]);
                    else
                    {
                        var cqtdb = sim.cqt.Get(time + delay * sim.frameStepSize);
                        for (int k = 0; k < data.Length; k++)
                        {
                            // dB to linear amplitude, 10^(dB/20): -20 dB becomes 0.1, before
                            // rescaling in place.
                            data[k] = Math.Pow(10, cqtdb[NoteTests.NotePartials[k].CQTPIdx[0]] / 20);
                        }
                        Utils.FixRescale(data,true);
                        Array.Copy(data, np.startAt[j], netInput, s, np.frameSizes[j]);
                    }
                }
                else if (np.frames[j] == 0)
                    Array.Copy(oscGOutputScaledFb.Get(time + (3 + delay) * sim.frameStepSize), np.startAt[j], netInput, s, np.frameSizes[j]);
                else if (np.frames[j] == 1)
                    Array.Copy(oscGOutputAmpScaledFb.Get(time + (2 + delay) * sim.frameStepSize), np.startAt[j], netInput, s, np.frameSizes[j]);
                else
                    throw new NotImplementedException("other options removed");
                s += np.frameSizes[j];
            }
        }

        /// <summary>
        /// Seconds to ticks, truncated: 0.5 s at 500000 µs per quarter and 720 ppq is
        /// 0.5/500000*1000000*720 = 720.
        /// </summary>
        long secToMidiTime(double time, int ppq, int microsecperQn)
        {
            return (long) (time/microsecperQn*1000000*ppq);
        }

        /// <summary>
        /// Rejects notes shorter than the key's minimum length or that NoteTests.IsNewNote turns
        /// down, then merges near duplicates: a same-key note within 50 ms of maxAmpDifTime is
        /// replaced only if the new note is longer.
        /// </summary>
        void InsertNote(OrderedMultiDictionary<double, NetNote> allNotes, NetNote nn)
        {
            if (nn.Length < Globals.MinNoteLength[nn.NoteNumber])
                return;


            // Fills the onset difference arrays before NoteTests.IsNewNote examines the note.
            CalcDiffs(nn);

            if (!NoteTests.IsNewNote(nn)) return;


            if (allNotes.Count == 0)
                allNotes.Add(nn.OnsetTime, nn);
            else
            {
                bool found = false;
                int j;
                var notes = allNotes.KeyValuePairs.ToArray();
                // Scans from the highest onset key downward and stops at the first same-key match,
                // or once a same-key note is more than 1 s older. Example: new 5.02 s against
                // existing 5.00 s is a duplicate.
                for (j = notes.Length; (j--) != 0;)
                {
                    if (notes[j].Value.NoteNumber == nn.NoteNumber)
                    {
                        double diff = nn.maxAmpDifTime - notes[j].Value.maxAmpDifTime;
                        if (Math.Abs(diff) < 0.05)
                        {
                            found = true;
                            break;
                        }
                        if (diff > 1)
                            break;
                    }
                }

                if (found)
                {
                    if (nn.Length > notes[j].Value.Length)
                    {
                        allNotes.Remove(notes[j].Key, notes[j].Value);
                        allNotes.Add(nn.OnsetTime, nn);
                    }
                }
                else
                {
                    allNotes.Add(nn.OnsetTime, nn);
                }
            }
        }

        void CalcDiffs(NetNote nn)
        {
            // Sub-partial bins come first, followed by partial bins. MaxOnsDiff is how far each
            // bin lies below the loudest bin after onset (max -10 dB and bin -25 dB give 15), and
            // OnsDiff is the bin's rise at onset.
            nn.MaxOnsDiff = new double[nn.CQTPSubIdx.Length + nn.CQTPIdx.Length];
            nn.OnsDiff = new double[nn.CQTPSubIdx.Length + nn.CQTPIdx.Length];
            var mx = nn.MaxOnsetCQTDb.Max();
            for (int j = 0; j < nn.CQTPSubIdx.Length; j++)
            {
                nn.MaxOnsDiff[j] = mx - nn.MaxOnsetCQTDb[nn.CQTPSubIdx[j]];
                nn.OnsDiff[j] = nn.OnsetCqtDbDif[nn.CQTPSubIdx[j]];
            }

            for (int j = 0; j < nn.CQTPIdx.Length; j++)
            {
                nn.MaxOnsDiff[nn.CQTPSubIdx.Length + j] = mx - nn.MaxOnsetCQTDb[nn.CQTPIdx[j]];
                nn.OnsDiff[nn.CQTPSubIdx.Length + j] = nn.OnsetCqtDbDif[nn.CQTPIdx[j]];
            }
        }

        /// <summary>
        /// Gives each note the amplitude-weighted mean of its key's tracked frequency over the
        /// frames it covers, from onset to onset+Length. Example: amplitudes 1 and 3 with 440 and
        /// 442 Hz give 441.5 Hz.
        /// </summary>
        void CalculateFrequencies(NetNote[] nn, PerFrameOutputs frameOutputs)
        {
            foreach (var item in nn)
            {
                // Frame index = round((time - start)/step), clamped to the recorded frames.
                int startTimeIdx =
                    Math.Max(
                        0,
                        (int) Math.Round((item.maxAmpDifTime - frameOutputs.StartTimeInSec)/frameOutputs.TimeStepInSec));


                int endTimeIdx =
                    Math.Min(
                        frameOutputs.OscGFreq.Count,
                        (int) Math.Round((item.maxAmpDifTime + item.Length - frameOutputs.StartTimeInSec)/frameOutputs.TimeStepInSec));

                // Starting at double.Epsilon avoids dividing by zero, so an empty range gives
                // frequency 0.
                double sum = double.Epsilon;
                double fSum = 0;
                for (int j = startTimeIdx; j < endTimeIdx; j++)
                {
                    sum += frameOutputs.OscGOutputWithAmp[j][item.NoteNumber];
                    fSum += frameOutputs.OscGOutputWithAmp[j][item.NoteNumber] * frameOutputs.OscGFreq[j][item.NoteNumber];
                }
                item.frequency = fSum/sum;
            }
        }

        /// <summary>
        /// Onset strength per bin is the mean of two frames read 56 ms after maxAmpDifTime; attack
        /// strength is that mean minus the value at maxAmpDifTime.
        /// </summary>
        void CalcPtOnsetADifference(NetNote nANI)
        {
            var oPAofs = oscGOutputAmpFb.Get(nANI.maxAmpDifTime + 0.056, 2);

            nANI.ptOnsetAStrength = ArrayUtils.Multiply(ArrayUtils.AddC(oPAofs[0], oPAofs[1]), 0.5);
            nANI.ptOnsetAAttackStrength = ArrayUtils.SubtractC(nANI.ptOnsetAStrength, oscGOutputAmpFb.Get(nANI.maxAmpDifTime));
        }

        /// <summary>
        /// Same scheme on the onset-group buffer but negated, so the attack strength is the mean
        /// minus the onset value. Keys with a matching per-key onset event then take that event's
        /// strengths and time, and other keys keep time 0.
        /// </summary>
        void CalcPtOnsetDifference(NetNote nAni, int time)
        {
            var ptOnFs = onsOscGroupOutFb.Get(nAni.maxAmpDifTime + 0.056, 2);
            nAni.ptOnsetStrength = ArrayUtils.Multiply(ArrayUtils.AddC(ptOnFs[0], ptOnFs[1]), -0.5);
            nAni.ptOnsetAttackStrength = ArrayUtils.Subtract(ArrayUtils.MultiplyC(nAni.ptOnsetStrength, -1), onsOscGroupOutFb.Get(nAni.maxAmpDifTime));

            var chan = new SortedSet<PtOnset>();
            GetClosestPtOnset(nAni, (double) time/sim.sampleRate, chan);

            nAni.ptOnsetTimes = new double[88];
            if (chan.Count > 0)
            {
                foreach (PtOnset ptOnset in chan)
                {
                    nAni.ptOnsetStrength[ptOnset.noteNumber] = ptOnset.strength;
                    nAni.ptOnsetAttackStrength[ptOnset.noteNumber] = ptOnset.attackStrength;
                    nAni.ptOnsetTimes[ptOnset.noteNumber] = ptOnset.Time;
                }
            }
        }

        /// <summary>
        /// Walks sim.ptAllOnsets as a time-ordered list and gathers, for each key, the event from
        /// 30 ms before the note's time up to the key's MaxPtOnsetDif after it, stopping at the
        /// first later event.
        /// </summary>
        void GetClosestPtOnset(NetNote nAni, double currTime, SortedSet<PtOnset> chan)
        {
            chan.Clear();

            int i = 0;
            while (i < sim.ptAllOnsets.Count)
            {
                var pton = sim.ptAllOnsets[i];
                // An event older than one second whose key's onset group is Waiting is removed;
                // indices in sim.ptAOI that pointed to it become -1 and later ones shift down by
                // one, so they stay valid.
                if (pton.Time < currTime - 1 && sim.onsOscGroupState[pton.noteNumber] == (int) OscOnsetDetector.State.Waiting)
                {
                    for (int j = 0; j < sim.ptAOI.Length; j++)
                    {
                        if (sim.ptAOI[j] == i)
                            sim.ptAOI[j] = -1;
                        else if (sim.ptAOI[j] > i)
                            sim.ptAOI[j]--;
                    }
                    sim.ptAllOnsets.RemoveAt(i);
                    continue;
                }
                double diff = nAni.maxAmpDifTime - pton.Time;

                if (diff < 0.03 && diff > -Globals.MaxPtOnsetDif[pton.noteNumber])
                {
                    // When the set already holds an equal entry under its comparer, the entry with
                    // the same key is replaced only if the new event has the larger
                    // attackStrength.
                    if (chan.Contains(pton))
                    {
                        var pton2 = chan.First(x => x.noteNumber == pton.noteNumber);
                        if (pton2.attackStrength < pton.attackStrength)
                        {
                            chan.Remove(pton2);
                            chan.Add(pton);
                        }
                    }
                    else
                        chan.Add(pton);
                }
                else if (diff <= -Globals.MaxPtOnsetDif[pton.noteNumber])
                {
                    break;
                }
                i++;
            }
        }

        /// <summary>
        /// Chooses the note's maxAmpDifTime. Start times step by 10 ms from m1 (erb20msLogAmpsDelay
        /// before the onset, but not before the previous onset plus 10 ms) up to 10 ms after it.
        /// Each is compared with points 30 to 60 ms later, capped at the next onset, and the time
        /// with the largest partial-ratio-weighted ERB rise wins. The CQT analysis follows for the
        /// same onset.
        /// </summary>
        void SetMaxAmpDifferenceTime(NetNote nn, int onsetIx)
        {
            double clo = ad.amplitudeOnsets[onsetIx].StartFireTime;
            double m1 = clo - Onset.erb20msLogAmpsDelay;
            double m2 = clo + Onset.erb20msLogAmpsDelay;
            var erbs = ad.amplitudeOnsets[onsetIx].erb20msLogAmps;

            double maxFirst4N = -1000.0;
            double maxFirst4T = clo;
            if (onsetIx > 0)
                m1 = Math.Max(m1, ad.amplitudeOnsets[onsetIx - 1].StartFireTime + 0.01);

            if (onsetIx < ad.amplitudeOnsets.Count - 1)
                m2 = Math.Min(m2, ad.amplitudeOnsets[onsetIx + 1].StartFireTime);

            // Holds up to four partial rises, matching the four ratios in First4PartialRatios.
            double[] m = new double[4];


            for (var amp1 = m1; amp1 <= clo + 0.01; amp1 += 0.01)
            {
                ArrayUtils.Fill(m, -1000.0, nn.OnsetErbPIdx.Length);

                var vOsOut1 = erbs.Get(amp1);

                // If the cap m2 is closer than 30 ms, the loop runs once, at m2.
                for (var amp2 = Math.Min(m2, amp1 + 0.03); amp2 <= Math.Min(m2, amp1 + 0.06); amp2 += 0.01)
                {
                    var vOsOut2 = erbs.Get(amp2);
                    for (int indIdx = 0; indIdx < nn.OnsetErbPIdx.Length; indIdx++)
                    {
                        int ind = nn.OnsetErbPIdx[indIdx];
                        m[indIdx] = Math.Max(m[indIdx], vOsOut2[ind] - vOsOut1[ind]);
                    }
                }
                double firstN = ArrayUtils.Dot(Globals.First4PartialRatios[nn.NoteNumber], m);
                if (firstN > maxFirst4N)
                {
                    maxFirst4T = amp1;
                    maxFirst4N = firstN;
                }
            }

            nn.maxAmpDifTime = maxFirst4T;

            SetMaxCqtAmpDifferenceTime(nn, onsetIx);
        }


        /// <summary>
        /// Same search on the onset's CQT dB frames. It stores the best weighted rise as
        /// first4FFTFactor, the per-bin maximum 30 to 60 ms after the best time (floored at -75 dB)
        /// as MaxOnsetCQTDb, and that maximum minus the value at the best time as OnsetCqtDbDif.
        /// </summary>
        void SetMaxCqtAmpDifferenceTime(NetNote nn, int lastOnsetIx)
        {
            double clo = ad.amplitudeOnsets[lastOnsetIx].StartFireTime;
            double m1 = clo - Onset.CQTDbDelay;
            double m2 = clo + Onset.CQTDbDelay;
            var cqts = ad.amplitudeOnsets[lastOnsetIx].CQTDb;

            double maxFirst4N = -1000.0;
            double maxFirst4T = clo;
            if (lastOnsetIx > 0)
                m1 = Math.Max(m1, ad.amplitudeOnsets[lastOnsetIx - 1].StartFireTime + 0.01);

            if (lastOnsetIx < ad.amplitudeOnsets.Count - 1)
                m2 = Math.Min(m2, ad.amplitudeOnsets[lastOnsetIx + 1].StartFireTime);

            double[] m = new double[4];


            for (var amp1 = m1; amp1 <= clo + 0.01; amp1 += 0.01)
            {
                ArrayUtils.Fill(m, -1000.0, nn.CQTPIdx.Length);

                var vOsOut1 = cqts.Get(amp1);

                for (var amp2 = Math.Min(m2, amp1 + 0.03); amp2 <= Math.Min(m2, amp1 + 0.06); amp2 += 0.01)
                {
                    var vOsOut2 = cqts.Get(amp2);
                    for (int indIdx = 0; indIdx < nn.CQTPIdx.Length; indIdx++)
                    {
                        int ind = nn.CQTPIdx[indIdx];
                        m[indIdx] = Math.Max(m[indIdx], vOsOut2[ind] - vOsOut1[ind]);
                    }
                }
                double firstN = ArrayUtils.Dot(Globals.First4PartialRatios[nn.NoteNumber], m);
                if (firstN > maxFirst4N)
                {
                    maxFirst4T = amp1;
                    maxFirst4N = firstN;
                }
            }

            nn.first4FFTFactor = maxFirst4N;


            var tmpV = cqts.Get(maxFirst4T);
            nn.MaxOnsetCQTDb = ArrayUtils.Create(tmpV.Length, -75.0);
            for (var amp2 = Math.Min(m2, maxFirst4T + 0.03); amp2 <= Math.Min(m2, maxFirst4T + 0.06); amp2 += 0.01)
            {
                var vOsOut2 = cqts.Get(amp2);
                for (int j = 0; j < tmpV.Length; j++)
                {
                    nn.MaxOnsetCQTDb[j] = Math.Max(nn.MaxOnsetCQTDb[j], vOsOut2[j]);
                }
            }


            nn.OnsetCqtDbDif = ArrayUtils.SubtractC(nn.MaxOnsetCQTDb, tmpV);

            // Needs the arrays set above; its corr4FFTFactor sets the order in ProcessNewOnset.
            NoteTests.SetCorr4FFTFactor(nn, false);
        }

        /// <summary>
        /// Calculates the probability of a key pressed.
        /// The function calculates the maximum weighted sum of cqt-amplitude differences of the note's partials
        /// around the onset.
        /// </summary>
        /// <param name="noteNumber"></param>
        /// <param name="onsetIx"></param>
        /// <param name="ampFloorInDb"> Replaces all values below ampFloorInDb with ampFloorInDb before calculating the difference </param>
        double GetNoteProbability(int noteNumber, int onsetIx, double ampFloorInDb)
        {
            // Same onset window search as SetMaxCqtAmpDifferenceTime, but only the best weighted
            // rise is kept.
            double clo = ad.amplitudeOnsets[onsetIx].StartFireTime;
            double m1 = clo - Onset.CQTDbDelay;
            double m2 = clo + Onset.CQTDbDelay;
            var cqts = ad.amplitudeOnsets[onsetIx].CQTDb;

            double maxFirst4N = -1000.0;
            if (onsetIx > 0)
                m1 = Math.Max(m1, ad.amplitudeOnsets[onsetIx - 1].StartFireTime + 0.01);

            if (onsetIx < ad.amplitudeOnsets.Count - 1)
                m2 = Math.Min(m2, ad.amplitudeOnsets[onsetIx + 1].StartFireTime);

            var CQTPIdx = NoteTests.NotePartials[noteNumber].CQTPIdx;

            double[] m = new double[4];


            for (var amp1 = m1; amp1 <= clo + 0.01; amp1 += 0.01)
            {
                ArrayUtils.Fill(m, -1000.0, CQTPIdx.Length);

                var cqt1 = cqts.Get(amp1);

                for (var amp2 = Math.Min(m2, amp1 + 0.03); amp2 <= Math.Min(m2, amp1 + 0.06); amp2 += 0.01)
                {
                    var cqt2 = cqts.Get(amp2);
                    for (int indIdx = 0; indIdx < CQTPIdx.Length; indIdx++)
                    {
                        int ind = CQTPIdx[indIdx];
                        m[indIdx] = Math.Max(m[indIdx], Math.Max( cqt2[ind], ampFloorInDb) - Math.Max( cqt1[ind], ampFloorInDb));
                    }
                }

                double firstN = ArrayUtils.Dot(Globals.First4PartialRatios[noteNumber], m);
                if (firstN > maxFirst4N)
                {
                    maxFirst4N = firstN;
                }
            }
            double centroidDiff = maxFirst4N;

            // Key 0 is 27.5 Hz, and each key adds a semitone, so key 48 is 440 Hz.
            double fundFreq = 27.5 * Math.Pow(2, noteNumber / 12.0);

            // Example: a rise of 20 dB on key 48 gives -2.436 + 0.66 - 0.0999 = -1.876, the
            // logistic of that is about 0.133, and the returned probability is about 0.867.
            var probNoHammer = MathNet.Numerics.SpecialFunctions.Logistic(-0.1218 * centroidDiff + 0.0015 * fundFreq - 0.0999);
            return 1 - probNoHammer;
        }

        /// <summary>
        /// Maps this step's oscillator outputs onto the fixed frequency grid and stores one frame
        /// in every feature buffer. Each buffer gets its own array, because the scaled buffers'
        /// transform can rescale the array it receives.
        /// </summary>
        void FillTimeBuffers()
        {
            double[] outputs = new double[sim.numFreqs];
            CopyAccordingToFreq(sim.OscGroupOutput,
                sim.OscGroupFrequency,
                outputs, Globals.OscillatorBankFreqScale);
            oscGOutputScaledFb.Add((double[]) outputs.Clone());
            outputs = new double[sim.numFreqs];
            CopyAccordingToFreq(sim.OscGroupOutputWithAmplitude,
                sim.OscGroupFrequency,
                outputs, Globals.OscillatorBankFreqScale);
            oscGOutputAmpFb.Add(outputs);
            oscGOutputAmpScaledFb.Add((double[]) outputs.Clone());
            oscGFreqFb.Add((double[]) sim.OscGroupFrequency.Clone());
            erbFilterEnvScaledFb.Add((double[]) sim.ErbFilterEnv.Clone());
        }

        //copy values at given frequencies. Assuming that "freqsTo" is in ascending order
        void CopyAccordingToFreq(double[] from, double[] freqsFrom, double[] to, double[] freqsTo)
        {
            // For each source oscillator it starts at bin i, moves down while the lower neighbour
            // is closer and up while the upper one is closer, ending at a locally nearest bin, and
            // keeps the larger output when several oscillators land there. Example: grid
            // [100,200,300] with oscillator 2 at 190 Hz moves from bin 2 to bin 1.
            Array.Clear(to, 0, to.Length);
            for (int i = 0; i < from.Length; i++)
            {
                // The frequency's magnitude is used, so a negative value maps like a positive one.
                double freq = Math.Abs(freqsFrom[i]);
                int j = i;
                while (j > 0 && (Math.Abs(freqsTo[j - 1] - freq)) < (Math.Abs(freqsTo[j] - freq)))
                {
                    j--;
                }
                while (j < freqsTo.Length - 1 && Math.Abs(freqsTo[j + 1] - freq) < Math.Abs(freqsTo[j] - freq))
                    j++;

                to[j] = Math.Max(to[j], from[i]);
            }
        }
    }
}
