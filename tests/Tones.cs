using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NAudio.Wave;
using SonicSharp;

namespace SonicSharp.Tests
{
    /// <summary>
    /// Writes piano-like test recordings and runs the built program on them.
    /// </summary>
    static class Tones
    {
        public const int Rate = 44100;
        private static readonly double[] Partials = { 1, .5, .3, .2, .1 };

        /// <summary>
        /// A fundamental and four harmonics rising in 5 ms and decaying as exp(-2t), for each (MIDI
        /// key, start s, length s), detuned by cents; mono 16-bit, peak 0.5.
        /// </summary>
        public static string Wav(string dir, string name, double seconds, double cents, params (int key, double start, double length)[] notes)
        {
            var y = new double[(int)(seconds * Rate)];
            foreach (var (key, start, length) in notes)
            {
                double f = 440 * Math.Pow(2, (key - 69) / 12.0 + cents / 1200);
                int i0 = (int)(start * Rate), n = Math.Min((int)(length * Rate), y.Length - i0);
                for (int i = 0; i < n; i++)
                {
                    double t = (double)i / Rate, envelope = Math.Min(1, t / 0.005) * Math.Exp(-2 * t);
                    for (int h = 1; h <= Partials.Length && f * h < Rate / 2; h++)
                        y[i0 + i] += Partials[h - 1] * envelope * Math.Sin(2 * Math.PI * f * h * t);
                }
            }
            double max = y.Max(Math.Abs);
            string path = Path.Combine(dir, name);
            using (var w = new WaveFileWriter(path, new WaveFormat(Rate, 16, 1)))
                foreach (var v in y)
                    w.WriteSample((float)(0.5 * v / max));
            return path;
        }

        public static string TempDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "sonic-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs the program in dir; returns its exit code, stdout and stderr.
        /// </summary>
        public static (int code, string output, string error) Run(string dir, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(typeof(Sonic).Assembly.Location);
            foreach (var a in args)
                psi.ArgumentList.Add(a);
            using (var p = Process.Start(psi))
            {
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, output, error.Result);
            }
        }

        /// <summary>
        /// The (onset, length, key index) of each NOTE line the program printed.
        /// </summary>
        public static (double onset, double length, int key)[] Notes(string output)
        {
            return output.Split('\n').Where(l => l.StartsWith("NOTE ")).Select(l => l.Split(' '))
                .Select(p => (double.Parse(p[1], System.Globalization.CultureInfo.InvariantCulture),
                    double.Parse(p[2], System.Globalization.CultureInfo.InvariantCulture), int.Parse(p[4]))).ToArray();
        }
    }
}
