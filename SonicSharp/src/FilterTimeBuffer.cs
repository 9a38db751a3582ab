/*
 * A TimeBuffer of double arrays, built without a per-frame transform.
 */
namespace SonicSharp
{
    public class FilterTimeBuffer:TimeBuffer<double[]>
    {
        public FilterTimeBuffer(int step,int sampleRate=1, int maxSize=100, int startTime=0) : base(step, sampleRate, maxSize, startTime)
        {
        }
    }
}
