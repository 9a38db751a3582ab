using System;
using System.IO;
using System.Linq;
using NAudio.Midi;
using Xunit;

namespace SonicSharp.Tests
{
    /// <summary>
    /// Each job of the program, run as a user runs it, on generated piano-like recordings. Key
    /// indices count from A0 (MIDI 21): A4 is 48, C4 39, A6 72.
    /// </summary>
    public class ProgramTests
    {
        private readonly string dir = Tones.TempDir();

        /// <summary>
        /// Runs the program without tuning estimates, whose random places would vary the result.
        /// </summary>
        private (double onset, double length, int key)[] Transcribe(string wav, params string[] options)
        {
            var r = Tones.Run(dir, new[] { wav, "out.mid", "-t", "0" }.Concat(options).ToArray());
            Assert.True(r.code == 0, r.error);
            return Tones.Notes(r.output);
        }

        private string HeldA4ThenC4()
        {
            return Tones.Wav(dir, "held.wav", 2, 0, (69, 0.5, 1.5), (60, 1.0, 1.0));
        }

        [Fact]
        public void UsageAndBadOption()
        {
            var r = Tones.Run(dir);
            Assert.Equal(1, r.code);
            Assert.Contains("Usage: SonicSharp InputAudioFile OutputFile", r.error);
            Assert.Contains("--mirexNote", r.error);

            r = Tones.Run(dir, "in.wav", "out.mid", "--bogus");
            Assert.Equal(254, r.code);
            Assert.Contains("Option '--bogus' is unknown.", r.error);
        }

        [Fact]
        public void OneToneToMidi()
        {
            var notes = Transcribe(Tones.Wav(dir, "a4.wav", 2, 0, (69, 0.5, 1.5)));

            var n = Assert.Single(notes);
            Assert.Equal(48, n.key);
            Assert.InRange(n.onset, 0.48, 0.53);
            var midi = new MidiFile(Path.Combine(dir, "out.mid"), false);
            var on = midi.Events[0].OfType<NoteOnEvent>().ToArray();
            Assert.Equal(2, on.Length);
            Assert.All(on, e => Assert.Equal(69, e.NoteNumber));
            Assert.InRange(on[0].Velocity, 1, 127);
            Assert.InRange(on[0].AbsoluteTime, 690, 760);
            Assert.Equal(0, on[1].Velocity);
        }

        [Fact]
        public void OctaveAbovePlayedKeyIsNoNote()
        {
            // The A7 oscillator group locks on A6's second partial; the possible-note network
            // drops that note.
            var notes = Transcribe(Tones.Wav(dir, "a6.wav", 2, 0, (93, 0.5, 1.5)));

            Assert.Equal(new[] { 72 }, notes.Select(n => n.key));
        }

        [Fact]
        public void BassKeyAloneGivesOnlyItsKey()
        {
            // At the attack every oscillator group holds only the bank's stand-in for zero; such
            // frames must not reach full scale, or every key's network fires.
            var notes = Transcribe(Tones.Wav(dir, "ds2.wav", 2, 0, (39, 0.5, 1.5)));

            Assert.Equal(new[] { 18 }, notes.Select(n => n.key));
        }

        [Fact]
        public void NoOctaveBelowPlayedKeys()
        {
            // C2's group hears C3's partials: alone, C2's odd partials are missing; with G3, the
            // groups of C3 and G3 lock more firmly than C2's own.
            Assert.Equal(new[] { 27 }, Transcribe(Tones.Wav(dir, "c3.wav", 2, 0, (48, 0.5, 1.5))).Select(n => n.key));
            Assert.Equal(new[] { 27, 34 }, Transcribe(Tones.Wav(dir, "c3g3.wav", 2, 0, (48, 0.5, 1.5), (55, 0.5, 1.5))).Select(n => n.key));
        }

        [Fact]
        public void LegatoScaleGivesEachKeyOnce()
        {
            // Five keys 0.3 s apart, each held. A held key is not struck again by its neighbour's
            // strike (the second key sounds on past the third's onset), nor does its network
            // turning on again late make a note.
            foreach (int first in new[] { 48, 67 })
            {
                var keys = new[] { 0, 2, 4, 5, 7 }.Select(d => first + d).ToArray();
                var notes = Transcribe(Tones.Wav(dir, "legato.wav", 3, 0, keys.Select((k, i) => (k, 0.5 + 0.3 * i, 2.5 - 0.3 * i)).ToArray()));

                Assert.Equal(keys.Select(k => k - 21), notes.Select(n => n.key));
                Assert.True(notes[1].onset + notes[1].length > 1.2);
            }
        }

        [Fact]
        public void TwoKeysTogetherOnAnyThreadCount()
        {
            var wav = Tones.Wav(dir, "c4a4.wav", 2, 0, (60, 0.5, 1.5), (69, 0.5, 1.5));
            var notes = Transcribe(wav);

            Assert.Equal(new[] { 39, 48 }, notes.Select(n => n.key));
            Assert.Equal(notes, Transcribe(wav, "-m", "1"));
        }

        [Fact]
        public void KeyStruckAgainIsTwoNotes()
        {
            var notes = Transcribe(Tones.Wav(dir, "rep.wav", 2, 0, (69, 0.5, 0.5), (69, 1.0, 1.0)));

            Assert.Equal(new[] { 48, 48 }, notes.Select(n => n.key));
            Assert.InRange(notes[1].onset, 0.98, 1.03);
        }

        [Fact]
        public void HeldKeyStaysOneNoteWhileAnotherIsStruck()
        {
            var notes = Transcribe(HeldA4ThenC4());

            Assert.Equal(new[] { 48, 39 }, notes.Select(n => n.key));
            Assert.True(notes[0].onset + notes[0].length > 1.8);
        }

        [Fact]
        public void MirexF0()
        {
            Transcribe(Tones.Wav(dir, "a4.wav", 2, 0, (69, 0.5, 1.5)), "--mirexF0");

            var lines = File.ReadAllLines(Path.Combine(dir, "out.mid"));
            Assert.Equal("0.00", lines[0]);
            Assert.Equal("0.10", lines[10]);
            var f = lines[100].Split('\t');
            Assert.Equal("1.00", f[0]);
            Assert.InRange(double.Parse(Assert.Single(f.Skip(1)), System.Globalization.CultureInfo.InvariantCulture), 435, 445);
        }

        [Fact]
        public void MirexNote()
        {
            Transcribe(Tones.Wav(dir, "a4.wav", 2, 0, (69, 0.5, 1.5)), "--mirexNote");

            var f = Assert.Single(File.ReadAllLines(Path.Combine(dir, "out.mid"))).Split('\t').Select(x => double.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.InRange(f[0], 0.48, 0.53);
            Assert.InRange(f[1], 1.8, 2.1);
            Assert.InRange(f[2], 435, 445);
        }

        [Fact]
        public void GivenOnsetsOnly()
        {
            File.WriteAllText(Path.Combine(dir, "onsets.txt"), "0.5\tA4\n");

            var notes = Transcribe(HeldA4ThenC4(), "-o", "onsets.txt");

            Assert.Equal(48, Assert.Single(notes).key);
        }

        [Fact]
        public void PartOfRecording()
        {
            // Both notes still sound at the end time; the onsets keep their times when the
            // analysis starts later.
            var notes = Transcribe(HeldA4ThenC4(), "-s", "0.3", "-e", "1.5");

            Assert.Equal(new[] { 48, 39 }, notes.Select(n => n.key));
            Assert.InRange(notes[0].onset, 0.48, 0.53);
            Assert.InRange(notes[1].onset, 0.98, 1.03);
            Assert.All(notes, n => Assert.InRange(n.onset + n.length, 1.4, 1.6));
        }

        [Fact]
        public void TuningOfDetunedRecording()
        {
            var r = Tones.Run(dir, Tones.Wav(dir, "det.wav", 2.5, 30, (69, 0.5, 2), (60, 1.0, 1.5)), "out.mid", "-t", "10");

            var factor = double.Parse(r.output.Split('\n').Single(l => l.StartsWith("Tuning factor is:")).Substring(17), System.Globalization.CultureInfo.InvariantCulture);
            Assert.InRange(factor, Math.Pow(2, 20 / 1200.0), Math.Pow(2, 40 / 1200.0));
            var notes = Tones.Notes(r.output);
            Assert.Equal(new[] { 48, 39 }, notes.Select(n => n.key));
            // The held A4 lasts to the end, as it does in tune.
            Assert.InRange(notes[0].onset + notes[0].length, 2.4, 2.6);
        }

        [Fact]
        public void NetworkDirectory()
        {
            var wav = Tones.Wav(dir, "a4.wav", 2, 0, (69, 0.5, 1.5));
            var nets = Path.Combine(Path.GetDirectoryName(typeof(Sonic).Assembly.Location), "networks");
            Directory.CreateDirectory(Path.Combine(dir, "my.nets"));
            foreach (var f in Directory.GetFiles(nets))
                File.Copy(f, Path.Combine(dir, "my.nets", Path.GetFileName(f)));
            Directory.CreateDirectory(Path.Combine(dir, "empty"));

            Assert.Equal(48, Assert.Single(Transcribe(wav, "-n", "my.nets")).key);
            Assert.Equal(48, Assert.Single(Transcribe(wav, "-n", Path.Combine(dir, "my.nets"))).key);
            var r = Tones.Run(dir, wav, "out.mid", "-n", "empty");
            Assert.NotEqual(0, r.code);
            Assert.Contains("Some network files are missing. Please reinstall...", r.error);
        }
    }
}
