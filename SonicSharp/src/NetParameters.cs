/*
 * Reads a network's input layout and scaling from dot-separated fields of its model file name, and
 * tells which network format a file holds from its first line. The constructor sets single-frame
 * defaults. GetNetworkFrame then reads the frame count and resizes every per-frame array, copying
 * frame 0 into each slot. Only after that can GetNetworkFunction and GetNetworkScaling write
 * per-frame values. Frame parsing splits the settings field on '-', '_' and '+', while the other
 * two parsers split only on '-', so the same item index can point to different text in each.
 */
using System;
using System.Globalization;
using System.IO;

namespace SonicSharp
{
    /// <summary>
    /// Input layout and scaling for a network, filled in from dot-separated fields of the model
    /// file name.
    /// </summary>
    public class NetParameters
    {
        /// <summary>
        /// Per-frame function codes: 0 for "id" and 1 for "sqrt".
        /// </summary>
        int[] function;
        public int numFrames;
        public int[] frameSizes;
        public int[] startAt;
        public int inSize;
        public int tdnnDelay = 1;
        public int inSizeNoDelay;
        public int[] frames;
        /// <summary>
        /// These per-frame arrays hold one entry until GetNetworkFrame resizes them to numFrames.
        /// </summary>
        private double[] scale;
        private double[] shift;
        private double[] divn;
        private double[] minn;
        private double[] norm;
        private bool[] minAvg;

        /// <summary>
        /// Builds a one-frame layout; frames[0] and startAt[0] keep their default of 0.
        /// </summary>
        public NetParameters(int f, double sc, double sh, double di, double mi, double no, bool m)
        {
            numFrames = 1;
            function = new[] { f };
            frames = new int[1];
            scale = new[] { sc };
            shift = new[] { sh };
            divn = new[] { di };
            minn = new[] { mi };
            norm = new[] { no };
            minAvg = new[] { m };
            startAt = new int[1];
            // By default there is one frame of 88 values starting at 0.
            frameSizes = new[] { 88 };
        }

        /// <summary>
        /// Throws IndexOutOfRangeException if the file name has fewer than five dot fields, and
        /// NotImplementedException for any function name other than "sqrt" or "id".
        /// </summary>
        public static void GetNetworkFunction(string str, NetParameters netParams)
        {
            int index;
            string fileNameNonpath;
            if ((index = str.LastIndexOfAny(new[] { '/', '\\' })) != -1)
            {
                // Only the part after the last separator is kept, so the directories' dots do
                // not shift the fields.
                fileNameNonpath = str.Substring(index + 1);
            }
            else
            {
                fileNameNonpath = str;
            }

            var parts = fileNameNonpath.Split(new[] { '.' });
            // The fifth dot field holds the settings; its second '-' item must start with 'f'.
            var items = parts[4].Split(new[] { '-' });
            // An empty second item makes items[1][0] throw.
            if (items[1][0] == 'f')
            {
                var itemidx = 2;
                // Each frame takes three items, and its function name is the first of them;
                // numFrames must already be set by GetNetworkFrame.
                for(var i=0;i<netParams.numFrames;i++)
                {
                    if (items[itemidx] == "sqrt")
                    {
                        netParams.function[i] = 1;
                    }
                    else if (items[itemidx] == "id")
                    {
                        netParams.function[i] = 0;
                    }
                    else
                    {
                        throw new System.NotImplementedException("Not implemented in C#");
                    }
                    // Frame i reads its function name from items[2 + 3*i].
                    itemidx = itemidx + 3;
                }
            }
            else
            {
                throw new System.NotImplementedException("Not implemented in C#");
            }
        }

        /// <summary>
        /// Sets numFrames, frame indexes, sizes and start offsets, then widens the other per-frame
        /// arrays. It must run before the function and scaling parsers, which index up to
        /// numFrames.
        /// </summary>
        public static void GetNetworkFrame(string str, NetParameters netParams)
        {
            int index;
            string fileNameNonpath;
            if ((index = str.LastIndexOfAny(new[] { '/', '\\' })) != -1)
            {
                fileNameNonpath = str.Substring(index + 1);
            }
            else
            {
                fileNameNonpath = str;
            }
            var parts = fileNameNonpath.Split(new[] { '.' });
            try
            {
                // '_' and '+' also separate items here, so positions do not match the '-'-only
                // split used by the other parsers.
                var items = parts[4].Split(new[] { '-', '_', '+' });
                if (items[1][0] == 'f')
                {
                    // For example "f2" means two frames.
                    netParams.numFrames = Convert.ToInt32(items[1].Substring(1));
                    // The existing frame index, 0 after the constructor, seeds every slot before
                    // the loop overwrites each one.
                    var tframe = netParams.frames[0];
                    netParams.frames = new int[netParams.numFrames];
                    ArrayUtils.Fill(netParams.frames, tframe);
                    netParams.frameSizes = new int[netParams.numFrames];
                    ArrayUtils.Fill(netParams.frameSizes, 88);
                    netParams.startAt = new int[netParams.numFrames];
                    var itemidx = 2;
                    for (var i = 0; i < netParams.numFrames; i++)
                    {
                        // Frame i takes its size from items[2 + 5*i] and its frame index from
                        // items[5 + 5*i]. For example, frame 1 reads items[7] and items[10].
                        netParams.frameSizes[i] = Convert.ToInt32(items[itemidx]);
                        // Each frame takes the top frameSizes[i] of 88 values; a size of 60 starts
                        // at 28.
                        netParams.startAt[i]    = 88 - netParams.frameSizes[i];
                        itemidx                 = itemidx + 3;
                        // Frame indexes are reduced modulo 3.
                        netParams.frames[i]     = Convert.ToInt32(items[itemidx]) % 3;
                        itemidx                 = itemidx + 2;
                    }
                }
                else
                {
                    throw new System.NotImplementedException("Not implemented in C#");
                }

                // Now fill all the filter params for every frame.
                var nfunc       = new int[netParams.numFrames];
                // Every frame gets the settings of frame 0, so this must run before
                // GetNetworkFunction and GetNetworkScaling write per-frame values.
                ArrayUtils.Fill(nfunc,      netParams.function[0]);
                // A function code written before this call is replaced by frame 0's value in every
                // slot.
                netParams.function = nfunc;

                var nscale      = new double[netParams.numFrames];
                ArrayUtils.Fill(nscale,     netParams.scale[0]);
                netParams.scale = nscale;

                var nshift      = new double[netParams.numFrames];
                ArrayUtils.Fill(nshift,     netParams.shift[0]);
                netParams.shift = nshift;

                var ndivn       = new double[netParams.numFrames];
                ArrayUtils.Fill(ndivn,      netParams.divn[0]);
                netParams.divn  = ndivn;

                var nminn       = new double[netParams.numFrames];
                ArrayUtils.Fill(nminn,      netParams.minn[0]);
                netParams.minn  = nminn;

                var nnorm       = new double[netParams.numFrames];
                ArrayUtils.Fill(nnorm,      netParams.norm[0]);
                netParams.norm  = nnorm;

                var nminAvg     = new bool[netParams.numFrames];
                ArrayUtils.Fill(nminAvg,    netParams.minAvg[0]);
                netParams.minAvg = nminAvg;
            }
            catch (Exception)
            {
                Console.Error.WriteLine("Exception when parsing frame " + str);
                throw;
            }
        }

        /// <summary>
        /// Reads a scale for each frame, with numFrames and the array sizes coming from
        /// GetNetworkFrame.
        /// </summary>
        public static void GetNetworkScaling(string str, NetParameters netParams)
        {
            int index;
            string fileNameNonpath;
            if ((index = str.LastIndexOfAny(new[] { '/', '\\' })) != -1)
            {
                fileNameNonpath = str.Substring(index + 1);
            }
            else
            {
                fileNameNonpath = str;
            }
            var parts = fileNameNonpath.Split(new[] { '.' });

            try
            {
                var items = parts[4].Split(new[] { '-' });
                if (items[1][0] == 'f')
                {
                    var itemidx = 3;
                    for (var i=0;i<netParams.numFrames;i++)
                    {
                        // Frame i reads items[3 + 3*i], which must start with 's'. For example,
                        // "s2" gives scale 2 and shift -1.
                        if (items[itemidx][0] == 's')
                        {
                            // InvariantCulture makes the decimal point a '.' whatever the
                            // machine's locale, so "s0.5" gives 0.5.
                            netParams.scale[i] = Convert.ToDouble(items[itemidx].Substring(1), CultureInfo.InvariantCulture);
                            // Scale 2 goes with shift -1 and scale 1 with shift 0; any other scale
                            // leaves the shift unchanged.
                            if (netParams.scale[i] == 2)
                            {
                                netParams.shift[i] = -1;
                            }
                            else if (netParams.scale[i] == 1)
                            {
                                netParams.shift[i] = 0;
                            }
                        }
                        else
                        {
                            throw new System.NotImplementedException("Not implemented in C#");
                        }
                        itemidx = itemidx + 3;
                    }
                }
                else
                {
                    throw new System.NotImplementedException("Not implemented in C#");
                }
            }
            catch (Exception)
            {
                Console.Error.WriteLine("Exception when parsing frame " + str);
                throw;
            }
        }

        /// <summary>
        /// Returns 1 when the first line contains "MLP", 2 when it contains "SNNS", and 0
        /// otherwise.
        /// </summary>
        public static int NetworkType(String fileName)
        {
            // Reads the whole file, and an empty file makes lines[0] throw.
            var lines = File.ReadAllLines(fileName);
            // The "MLP" check comes first, so a first line holding both words returns 1.
            if (lines[0].Contains("MLP"))
            {
                return 1;
            }
            return lines[0].Contains("SNNS") ? 2 : 0;
        }
    }
}
