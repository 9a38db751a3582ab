/*
 * Fixed-capacity queue of frames spaced StepTime apart and addressed by time. StartTime is the
 * time of the oldest frame; adding beyond maxSize drops the oldest frame and advances StartTime
 * one step, so every frame keeps its time. Times are integer sample counts, and overloads taking
 * double treat them as seconds multiplied by sampleRate. Lookups round to the nearest frame and
 * clamp to the first or last one; on an empty buffer they throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SonicSharp
{
    public class TimeBuffer<T>
    {
        protected readonly List<T> buffer;
        protected readonly int maxSize;
        protected readonly int sampleRate;
        /// <summary>
        /// Optional transform applied to each frame as it is added.
        /// </summary>
        protected readonly Func<T, T> action;

        public int StepTime { get; private set; }
        public int StartTime { get; set; }

        public int EndTime
        {
            // Time just past the newest frame: StartTime 0, StepTime 512 and 4 frames give 2048.
            get { return StartTime + buffer.Count * StepTime; }
        }

        public virtual int InternalEndTime
        {
            get { return EndTime; }
        }

        public TimeBuffer(int step, int sampleRate = 1, int maxSize = 100, int startTime = 0, Func<T, T> act = null)
        {
            buffer = new List<T>();
            StepTime = step;
            this.maxSize = maxSize;
            StartTime = startTime;
            this.sampleRate = sampleRate;
            action = act;
        }

        public virtual void Add(T x)
        {
            buffer.Add(action == null ? x : action(x));
            //Drop the oldest frames when full
            while (buffer.Count > maxSize)
            {
                buffer.RemoveAt(0);
                StartTime += StepTime;
            }
        }

        public void Add(IEnumerable<T> xe)
        {
            foreach (var x in xe)
                Add(x);
        }

        public T Get(int time)
        {
            // Math.Round rounds halves to even: with StartTime 0 and StepTime 512, time 800 gives
            // index 2 and time 256 gives 0.
            int idx = (int)Math.Round((double)(time - StartTime) / StepTime);
            if (idx < 0)
                return buffer[0];
            if (idx >= buffer.Count)
                return buffer.Last();
            return buffer[idx];
        }

        public T Get(double time)
        {
            return Get((int)Math.Round(time * sampleRate));
        }

        public T[] Get(int time, int nFrames)
        {
            var ret = new T[nFrames];
            for (int i = 0; i < nFrames; i++)
            {
                int idx = (int)Math.Round((double)(time + i * StepTime - StartTime) / StepTime);
                if (idx <= 0)
                    ret[i] = buffer[0];
                else if (idx >= buffer.Count)
                    ret[i] = buffer.Last();
                else
                    ret[i] = buffer[idx];
            }
            return ret;
        }

        public T[] Get(double startTime, double endTime)
        {
            // Counts both ends: 0 to 1 s at 44100 Hz with StepTime 441 yields 101 frames.
            return Get(startTime, (int)Math.Round((endTime - startTime) * sampleRate / StepTime + 1));
        }

        public T[] Get(double time, int nFrames)
        {
            return Get((int)Math.Round(time * sampleRate), nFrames);
        }

        public void AddRange(IEnumerable<T> toadd)
        {
            foreach (var x in toadd)
                Add(x);
        }

        public bool IsEmpty()
        {
            return buffer.Count == 0;
        }

        public bool IsFull()
        {
            return buffer.Count >= maxSize;
        }
    }
}
