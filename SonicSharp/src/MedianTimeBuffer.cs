using System;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.Statistics;

namespace SonicSharp
{
    /// <summary>
    /// A time buffer whose frames are element-wise medians over a window centred on each frame.
    /// Added frames are held until the half window after them has arrived, so EndTime lags
    /// InternalEndTime, the time of the next frame to add, by half a window.
    /// </summary>
    public class MedianTimeBuffer : TimeBuffer<double[]>
    {
        private readonly List<double[]> window = new List<double[]>();
        private readonly Func<double[], double[]> rescale;
        private readonly int half;
        private int held;

        public MedianTimeBuffer(double windowInSec, int step, int sampleRate, int maxSize, int startTime, Func<double[], double[]> action)
            : base(step, sampleRate, maxSize, startTime)
        {
            rescale = action;
            half = (int) Math.Round(windowInSec * sampleRate / step) / 2;
        }

        public override int InternalEndTime
        {
            get { return EndTime + held * StepTime; }
        }

        public override void Add(double[] x)
        {
            window.Add(rescale == null ? x : rescale(x));
            if (window.Count > 2 * half + 1)
                window.RemoveAt(0);
            // The frame half a window back gets the median of the frames around it; at the start
            // the window holds fewer frames before it.
            if (++held > half)
            {
                held--;
                base.Add(Enumerable.Range(0, x.Length).Select(i => window.Select(f => f[i]).Median()).ToArray());
            }
        }
    }
}
