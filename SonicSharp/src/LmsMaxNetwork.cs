/*
 * Overrides the linear layer so each output is the largest single input-weight product rather than
 * their sum.
 */
using MathNet.Numerics.LinearAlgebra.Double;

namespace SonicSharp
{
    public class LmsMaxNetwork : LMSNetwork
    {
        public override void CalcOutput(MathNet.Numerics.LinearAlgebra.Vector<double> inv, MathNet.Numerics.LinearAlgebra.Vector<double> outv)
        {
            for (int o = 0; o < numoutput; o++)
            {
                // No reduction, just raw results.
                outv[o] = inv.PointwiseMultiply(lmsWeights[o]).Maximum();
            }
        }
    }
}
