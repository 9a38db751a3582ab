/*
 * Reads a linear weight matrix from a binary file and applies it to input vectors, each output
 * being the dot product of the input with that output's weight row.
 */
using System;
using System.IO;
using MathNet.Numerics.LinearAlgebra.Double;

namespace SonicSharp
{
    #region C# LMSNetwork

    public class LMSNetwork
    {
        #region Constructors

        public LMSNetwork()
        {
        }

        #endregion
        public int numinput;
        public int numoutput;
        public MathNet.Numerics.LinearAlgebra.Vector<double>[] lmsWeights;

        
        public string fileName;

        public void load_network(string name)
        {
            var index = 0;
            if ((index = name.IndexOf("/")) != -1)
            {
                ++index;
            }
            else if ((index = name.IndexOf("\\")) != -1)
            {
                ++index;
            }
            fileName = name;
            using (var br = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
            {
                // File layout: two 32-bit ints (input count, then output count), followed by
                // numoutput rows of numinput 32-bit floats, each widened to double.
                numinput = br.ReadInt32();
                numoutput = br.ReadInt32();

                lmsWeights = new MathNet.Numerics.LinearAlgebra.Vector<double>[numoutput];
                for (var i = 0; i < numoutput; i++)
                {
                    lmsWeights[i] = new MathNet.Numerics.LinearAlgebra.Double.DenseVector(numinput);
                    for (var j = 0; j < numinput; j++)
                        lmsWeights[i][j] = br.ReadSingle();
                }
                br.Close();
            }
        }

        /// <summary>
        /// inv needs numinput entries and outv at least numoutput; the results are written into
        /// outv in place.
        /// </summary>
        public virtual void CalcOutput(MathNet.Numerics.LinearAlgebra.Vector<double> inv, MathNet.Numerics.LinearAlgebra.Vector<double> outv)
        {
            for (int o = 0; o < numoutput; o++)
            {
                outv[o] = inv * lmsWeights[o];
            }            
        }

       
    }

    #endregion
}
