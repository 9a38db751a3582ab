/*
 * Loads the sets of feed-forward and LMS networks from a directory into collections the caller
 * provides, resolving a relative directory against the running assembly's location first. Files
 * are grouped by a leading letter category. "p" files go to possibleNets and "o" files go to
 * onsetNetworks. "n" files are placed into one of 88 per-index lists in nets, and each gets a
 * matching NetParameters entry and a zeroed input buffer at the same position in netParams and
 * netInputs. Four LMS networks are then loaded from fixed suffixed names. Any missing or
 * inconsistent file throws, which can leave the output collections partly filled. The caller must
 * supply nets, netParams and netInputs with at least 88 non-null lists each.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MathNet.Numerics.LinearAlgebra.Factorization;
using MathNet.Numerics.Statistics;

namespace SonicSharp
{
    class NetworkUtils
    {
        /// <summary>
        /// Fixed settings passed to every NetParameters built below; the per-network fields are
        /// filled in from each file afterwards.
        /// </summary>
        private const int func = 0;
        private const double divn = 1;
        private const double minn = 0;
        private const double scale = 0;
        private const double shift = 0;
        private const double norm = 0;
        private const bool minAvg = false;

        public static void ReadNetworks(string networkDir, List<FFNetwork> possibleNets, List<FFNetwork> onsetNetworks, List<FFNetwork>[] nets, List<LMSNetwork> lmsNetworks, List<double[]>[] netInputs, List<NetParameters>[] netParams) {
            string networkFullPath = networkDir;
            // A relative directory that does not exist from the working directory is tried next to
            // the running assembly, then two levels above it. A rooted path is used as given, even
            // if it does not exist.
            if (!Directory.Exists(networkFullPath) && !Path.IsPathRooted(networkDir)) {
                networkFullPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), networkDir);
            }
            if (!Directory.Exists(networkFullPath) && !Path.IsPathRooted(networkDir)) {
                networkFullPath = Path.Combine(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../../"), networkDir);
            }
            FileSearcher fs = new FileSearcher(networkFullPath);
            var category = "p";
            var possible_nets = fs.Find(category);
            if (possible_nets.Count == 0) {
                throw new Exception("Some network files are missing. Please reinstall...");
            }
            // Only names from the "p" search that contain an upper-case P are loaded, so the
            // second check catches a search that found files but none of them usable.
            foreach (string networkFile in possible_nets) {
				if(networkFile.Contains("P")) possibleNets.Add(new FFNetwork(networkFile));
            }
            if (possibleNets.Count == 0) {
                throw new Exception("Some network files are missing. Please reinstall...");
            }
            category = "o";
            var onset_nets = fs.FindNets(category, ".net");
            if (onset_nets.Count == 0) {
                throw new Exception("Some network files are missing. Please reinstall...");
            }
            foreach (string networkFile in onset_nets) {
                onsetNetworks.Add(new FFNetwork(networkFile));
            }
            category = "n";
            var onset_amp_nets = fs.FindNets(category, ".net");
            if (onset_amp_nets.Count == 0) {
                throw new Exception("Some network files are missing. Please reinstall...");
            }
            foreach (string networkFile in onset_amp_nets) {
                string fileName = Path.GetFileName(networkFile);
                // For a file named "n123.net", the two digits after the first letter give octIdx
                // 12 - 1 = 11, and the next character gives net 3.
                int net = fileName[3] - '0';
                int octIdx = Convert.ToInt32(fileName.Substring(1, 2)) - 1;
                // The bound allows 0..87, one slot per key of the nets, netParams and netInputs
                // arrays.
                if (octIdx < 0 || octIdx > 87) {
                    throw new Exception("Some network files are missing. Please reinstall...");
                }
                nets[octIdx].Add(new FFNetwork(networkFile));
                // A network reporting zero input units is treated as not loaded.
                if (nets[octIdx].Last().krui_getNoOfInputUnits() == 0) {
                    throw new Exception("Could not load " + networkFile);
                }
                NetParameters netParameters = new NetParameters(f: func, di: divn, mi: minn, sc: scale, sh: shift, no: norm, m: minAvg);
                netParameters.inSize = nets[octIdx].Last().krui_getNoOfInputUnits();
                netParameters.tdnnDelay = nets[octIdx].Last().tdnnDelay;
                // Example: inSize 300 with tdnnDelay 3 gives 100 inputs per frame, and the frame
                // sizes summed below must total exactly that.
                netParameters.inSizeNoDelay = netParameters.inSize / netParameters.tdnnDelay;
                var network = new StringBuilder();
                // temporary hack exclusive to consecutive output
                if (net == 0) {
                    network.Append("ff.A5.157-18-1.-1-1.snch-f2_88-id-s1-9+6_69-sqrt-s1-8+5.0.061646.net");
                }
                else if (net == 1) {
                    network.Append("ff.A5.157-18-1.-1-1.snch-f2_88-sqrt-s1-10+7_69-sqrt-s1-8+5.0.937746.val2.net");
                }
                else if (net == 2) {
                    network.Append("ff.A5.245-18-1.-1-1.snch-f3_88-id-s1-9+6_88-sqrt-s1-10+7_69-sqrt-s1-8+5.0.106264.net");
                }
                else if (net == 3) {
                    network.Append("ff.A5.69-18-1.-1-1.snch-f1_69-sqrt-s1-8+5.0.124598.net");
                }
                else if (net == 4) {
                    network.Append("td.Gb5.157x3-18-1.0-1.snch-f2_88-id-s1-6+3_69-sqrt-s1-5+2.0.008152.net");
                }
                else if (net == 5) {
                    network.Append("td.Gb8.157x3-18-1.0-1.snch-f2_88-sqrt-s1-4+4_69-sqrt-s1-5+2.0.999820.val2.net");
                }
                else if (net == 6) {
                    network.Append("td.Gb8.245x3-18-1.0-1.snch-f3_88-id-s1-6+3_88-sqrt-s1-4+4_69-sqrt-s1-5+2.0.106264.net");
                }
                else if (net == 7) {
                    network.Append("td.Gb8.69x3-18-1.0-1.snch-f1_69-sqrt-s1-5+2.0.999461.val2.net");
                }
                else {
                    network.Append(networkDir).Append(fileName);
                }
                // These calls receive the chosen name and netParameters; numFrames and frameSizes
                // are read from netParameters only after them.
                NetParameters.GetNetworkFrame(network.ToString(), netParameters);
                NetParameters.GetNetworkFunction(network.ToString(), netParameters);
                NetParameters.GetNetworkScaling(network.ToString(), netParameters);
                int sizeOfOneFrame = 0;
                for (int i = 0; i < netParameters.numFrames; i++) {
                    sizeOfOneFrame += netParameters.frameSizes[i];
                }
                if (sizeOfOneFrame != netParameters.inSizeNoDelay) {
                    throw new Exception("Some network files are not valid. Please reinstall...");
                }
                // Entries added here keep the same index as the network just added to
                // nets[octIdx]. Each input buffer is sized to that network's full input count,
                // including delays.
                netParams[octIdx].Add(netParameters);
                netInputs[octIdx].Add(new double[netParameters.inSize]);
            }

            lmsNetworks.Add(new LmsMaxNetwork());
            lmsNetworks.Add(new LmsMaxNetwork());
            lmsNetworks.Add(new LmsMaxNetwork());
            lmsNetworks.Add(new LmsMaxNetwork());
            // The LMS files are named by appending a suffix directly to w.net, as in "w.netRG",
            // and list positions 0 to 3 follow the order of these calls.
            string networkNames = Path.Combine(networkFullPath, "w.net");
            lmsNetworks[0].load_network(networkNames + "RG");
            lmsNetworks[1].load_network(networkNames + "R");
            lmsNetworks[2].load_network(networkNames + "A");
            lmsNetworks[3].load_network(networkNames + "F");
            // Any of the four reporting zero inputs aborts the whole load.
            if (lmsNetworks[0].numinput == 0 || lmsNetworks[1].numinput == 0 || lmsNetworks[2].numinput == 0 ||
                lmsNetworks[3].numinput == 0) {
                throw new Exception("Some network files are missing. Please reinstall...");
            }
        }
    }
}
