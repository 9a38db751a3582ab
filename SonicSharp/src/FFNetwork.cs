/*
 * Loads a feed-forward, Elman or time-delay network from an SNNS text file and evaluates it for
 * one input pattern. The constructor sets single-delay, logistic and no-context defaults, then
 * load_network checks the file kind and hands off to load_snns_network. That method counts the
 * units, sizes the weight arrays through alloc_weights, reads the link weights and stores each
 * unit's bias in the last slot of its weight vector. TestPattern then reads those shared arrays,
 * uses only the first output unit, and returns a value between -1 and 1.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.IO;
using System.Globalization;
using MathNet.Numerics.LinearAlgebra.Double;

namespace SonicSharp
{
	#region C# FFNetwork

	public class FFNetwork
	{
		public int numinput;
		public int numhidden;
		public int numoutput;
		public int numcontext;
        /// <summary>
        /// One vector per hidden unit, holding the per-delay input weights, then the context
        /// weights, then the bias in the final slot.
        /// </summary>
        public MathNet.Numerics.LinearAlgebra.Vector<double>[] in_hid_weights;
        /// <summary>
        /// One vector per output unit, holding the hidden weights followed by the bias at index
        /// numhidden.
        /// </summary>
        public MathNet.Numerics.LinearAlgebra.Vector<double>[] hid_out_weights;
        public double[] context_activations;
        public double[] context_biases;

        public MathNet.Numerics.LinearAlgebra.Vector<double>[] hOWChange;
        public MathNet.Numerics.LinearAlgebra.Vector<double>[] iHWChange;

        public string fileName;
		public string netName;
		/// <summary>
		/// 0 selects the logistic activation and 1 selects tanh; it becomes 1 if any unit in the
		/// file uses Act_TanH.
		/// </summary>
		public int actFun;

        public NetType netType;
		/// <summary>
		/// Number of distinct delays in the time delay section; numinput and numhidden are divided
		/// by it to get the size of one delay block.
		/// </summary>
		public int tdnnDelay;
        
		/// <summary>
		/// Inputs of 10000 or more give 1, the logistic's limit.
		/// </summary>
		static double Act_Logistic(double tt)
		{

			if (tt < 10000)
				return (1 / (1 + Math.Exp(-tt)));
			else
				return 1;
		}

        
		public FFNetwork(string n)
		{
			tdnnDelay = 1;
			actFun = 0;
			numcontext = 0;
			// Must come after the defaults, because loading resets numcontext and, for TDNN files,
			// replaces tdnnDelay.
			load_network(n);
		}

		public virtual int krui_getNoOfInputUnits()
		{
			return numinput;
		}

		public virtual void load_network(string n)
		{
			netName = Path.GetFileName(n);
			fileName = n;
			// is_snns returns 1 only when NetParameters classifies the file as type 2; any other
			// kind throws.
			if (is_snns() != 0)
			{
				this.load_snns_network();
			}
			else
			{
				throw new System.NotImplementedException("Not implemented in C#");
			}
		}
        
		public virtual void alloc_weights()
		{
            this.in_hid_weights = new MathNet.Numerics.LinearAlgebra.Vector<double>[numhidden];
            this.iHWChange = new MathNet.Numerics.LinearAlgebra.Vector<double>[numhidden];
			for (var i = 0; i < numhidden; i++)
			{
                // Example: 30 inputs, 3 delays and no context give 30/3 + 1 = 11 slots, the last
                // holding the bias; integer division drops any remainder.
                this.in_hid_weights[i]  = new MathNet.Numerics.LinearAlgebra.Double.DenseVector((numinput / tdnnDelay + 1) + numcontext);
                this.iHWChange[i]       = new MathNet.Numerics.LinearAlgebra.Double.DenseVector((numinput / tdnnDelay + 1) + numcontext);
			}
            this.hid_out_weights    = new MathNet.Numerics.LinearAlgebra.Vector<double>[numoutput];
            this.hOWChange          = new MathNet.Numerics.LinearAlgebra.Vector<double>[numoutput];
			for (var i = 0; i < numoutput; i++)
			{
                this.hid_out_weights[i] = new MathNet.Numerics.LinearAlgebra.Double.DenseVector(numhidden + 1);
                this.hOWChange[i]       = new MathNet.Numerics.LinearAlgebra.Double.DenseVector(numhidden + 1);
            }
			// Context arrays stay null for plain and TDNN nets, which is why TestPattern copies
			// them with a null-conditional call.
			if (numcontext != 0)
			{
				this.context_activations = ArrayUtils.Create<double>(numcontext, 0);
				this.context_biases = ArrayUtils.Create<double>(numcontext, 0);
			}
		}

        public virtual void load_snns_network()
		{
			int start;
			var lines = File.ReadAllLines(fileName);
			var lnidx = 0;
			if (!lines[lnidx++].Contains("SNNS"))
				throw new Exception(String.Format("Invalid network type!! Only SNNS supported! {0}", fileName));
			var str = lines[lnidx++];
			while (!str.Contains("no. of units"))
					str = lines[lnidx++];
			var parts = str.Split(new[] { ':' });
			int pidx = 1;
			// The text after the first colon, minus its leading character, gives the total unit
			// count that sizes the bias and activation arrays.
			start = Convert.ToInt32(parts[pidx++].Substring(1));
			str = lines[lnidx++];
			parts = str.Split(new[] { ':' });
			pidx = 1;
			var ConNumber = Convert.ToInt32(parts[pidx++].Substring(1));
			while (!str.Contains("unit definition section :"))
				str = lines[lnidx++];
			str = lines[lnidx++];
			while (String.IsNullOrEmpty(str))
				str = lines[lnidx++];
			var biases = new double[start];
			var acts = new double[start];
			numinput = 0;
			numhidden = 0;
			numoutput = 0;
			numcontext = 0;
			var aidx = 0;
			netType = NetType.FF;

			// The first non-blank line and the one after it are passed over, so the next line is
			// the first unit row; rows run until a line starting with '-'.
			str = lines[lnidx++];
			str = lines[lnidx++];
			while (str[0] != '-')
			{
				// Split on '|', field 3 is the activation, field 4 the bias, field 5 the type code
				// and field 7 the activation function name; any type other than i, h or sh counts
				// as output.
				parts = str.Split(new[] { '|' });
				acts[aidx] = Convert.ToDouble(parts[3], CultureInfo.InvariantCulture);
				biases[aidx++] = Convert.ToDouble(parts[4], CultureInfo.InvariantCulture);
				var type = parts[5];
				type = type.Trim();
				if (type == "i")
				{
					numinput++;
				}
				else if (type == "h")
				{
					numhidden++;
				}
				else if (type == "sh")
				{
					// sh units are context units and make the net an Elman type.
					numcontext++;
					netType = NetType.ELMAN;
				}
				else
				{
					numoutput++;
				}
				if (parts[7].Trim() == "Act_TanH")
				{
					actFun = 1;
				}
				str = lines[lnidx++];
			}

			// The rest of the file is searched for a time delay section, then the index is
			// restored to this point so the connection section is read next.
			int delpos = lnidx;
			while (lnidx < lines.Length)
			{
				str = lines[lnidx++];
				if (str.Contains("time delay section :"))
				{
					netType = NetType.TDNN;
					var delays = new HashSet<int>();
					while (!str.StartsWith("-"))
						str = lines[lnidx++];
					str = lines[lnidx++];
					while (str[0] != '-' && lnidx < lines.Length)
					{
						parts = str.Split(new[] { '|' });
						// tdnnDelay counts distinct values in column 4, so a repeated delay adds
						// nothing.
						delays.Add(Convert.ToInt32(parts[4]));
						str = lines[lnidx++];
					}
					tdnnDelay = delays.Count;
					break;
				}                               
			}
			lnidx = delpos;
			// Allocation has to wait until the unit counts and tdnnDelay are known, since they set
			// every vector length.
			this.alloc_weights();

			str = lines[lnidx++];
			while (!str.StartsWith("-"))
			{
				str = lines[lnidx++];
			}
			string[] w;
			// For TDNN only the first numhidden/tdnnDelay hidden rows are in the file; for
			// example, 6 hidden units with 3 delays read 2 rows.
			for (var i = 0; i < numhidden / tdnnDelay; i++)
			{
				str = lines[lnidx++];
				// A row ending in a comma continues on the next line, which is appended before
				// splitting.
				while (str[str.Length - 1] == ',')
				{
					str += lines[lnidx++];
				}
				// Only the last '|' field is used, and each comma-separated entry is taken by
				// position with the number after its colon parsed, so source ids are not checked.
				str = str.Split(new[] { '|' }).Last<string>();
				w = str.Split(new[] { ',' });
				pidx = 0;
				for (var j = 0; j < (numinput / tdnnDelay) + numcontext; j++)
				{
					var pwVal = w[pidx++];
					pwVal = pwVal.Trim();
					pwVal = pwVal.Substring(pwVal.IndexOf(":") + 1);
					in_hid_weights[i][j] = Convert.ToDouble(pwVal, CultureInfo.InvariantCulture);
				}
			}

			for (var i = 0; i < numoutput; i++)
			{
				str = lines[lnidx++];
				while (str[str.Length - 1] == ',')
				{
					str += lines[lnidx++];
				}
				str = str.Split(new[] { '|' }).Last<string>();
				w = str.Split(new[] { ',' });
				pidx = 0;
				for (var j = 0; j < numhidden; j++)
				{
					var pwVal = w[pidx++];
					pwVal = pwVal.Trim();
					pwVal = pwVal.Substring(pwVal.IndexOf(":") + 1);
					hid_out_weights[i][j] = Convert.ToDouble(pwVal, CultureInfo.InvariantCulture);
				}
			}                       

			if (netType == NetType.TDNN)
			{
				var copyLen = numhidden / tdnnDelay;
				for (int del = 1; del < tdnnDelay; del++)
					for (var i = 0; i < copyLen; i++)
					{
						// Continuing the example, rows 0-1 are cloned into rows 2-3 and 4-5, so
						// each delay block has the same weights in its own vectors.
						in_hid_weights[copyLen * del + i] = (MathNet.Numerics.LinearAlgebra.Vector<double>)in_hid_weights[i].Clone();
					}
			}

			// Biases are written after cloning so each copy gets its own bias; the index math
			// assumes units are listed as inputs, hidden, outputs, then context.
			for (var i = 0; i < numhidden; i++)
			{
				in_hid_weights[i][numinput / tdnnDelay + numcontext] = biases[numinput + i];
			}
			for (var i = 0; i < numoutput; i++)
			{
				hid_out_weights[i][numhidden] = biases[numinput + numhidden + i];
			}
			for (var i = 0; i < numcontext; i++)
			{
				// Context units keep the bias and initial activation given in the file.
				context_biases[i] = biases[numinput + numhidden + numoutput + i];
				context_activations[i] = acts[numinput + numhidden + numoutput + i];
			}
		}

		private int is_snns()
		{
			return NetParameters.NetworkType(fileName) == 2 ? 1 : 0;
		}
		public double TestPattern(double[] netinp)
		{
			double res, sum;
			double outVal = 0;
			if (netType == NetType.TDNN)
			{
				for (var i = 0; i < numhidden; ++i)
				{
					// Picks hidden unit i's input window by its delay block: with 6 hidden, 3
					// delays and 30 inputs, unit 4 gives 3*4/6 = 2 and starts at 2*30/3 = 20,
					// reading netinp[20..29].
					var st1 = ((tdnnDelay * i / numhidden) * numinput / tdnnDelay);
					sum = 0.0;
					int j;
					for (j = 0; j < numinput / tdnnDelay; j++)
					{
						sum += netinp[st1 + j] * in_hid_weights[i][j];
					}
					// After the loop, j equals the per-delay input count, which is the bias slot.
					sum += in_hid_weights[i][j];
					sum = Act_Logistic(sum);
					outVal += sum * hid_out_weights[0][i];
				}
				outVal += hid_out_weights[0][numhidden];
				// Scales the logistic output from (0,1) to (-1,1); an outVal of 0 gives 0.
				res = 2.0 * Act_Logistic(outVal) - 1.0;
			}
			else
			{            
				double[] ins = new double[numinput + numcontext + 1];
				// The context activations follow the inputs, and a constant 1 input multiplies the
				// bias stored in the last weight slot.
				ins[numinput + numcontext] = 1;
				Array.Copy(netinp, ins, numinput);
				// Context activations are read here but not updated by this method.
				context_activations?.CopyTo(ins, numinput);
				var inputs = new DenseVector(ins);
				// Elman and plain nets use one activation for both the hidden and output layers,
				// chosen by actFun.
				if (actFun != 0)
				{
				
					for (var i = 0; i < numhidden; i++)
					{
						sum = inputs * in_hid_weights[i];
						sum = Math.Tanh(sum);
						outVal += sum * hid_out_weights[0][i];
					}
					outVal += hid_out_weights[0][numhidden];
					res = Math.Tanh(outVal);
				}
				else
				{
					for (var i = 0; i < numhidden; i++)
					{
						sum = inputs * in_hid_weights[i];
						sum = Act_Logistic(sum);
						outVal += sum * hid_out_weights[0][i];
					}
					outVal += hid_out_weights[0][numhidden];
					res = 2.0 * Act_Logistic(outVal) - 1.0;
				}
			}
			return res;
        }
    }

    #endregion
}
