/*
 * Lists files in the top level of one directory whose lowercased names match the given patterns;
 * both methods are virtual.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SonicSharp
{
    public class FileSearcher
    {
        private readonly string dirName;

        public FileSearcher(string dir)
        {
            this.dirName = dir;
        }

        /// <summary>
        /// The file name is lowercased but name is not, so only a lowercase name can match.
        /// </summary>
        public virtual List<string> Find(string name)
        {
            return
                Directory.GetFiles(dirName).Where(file => Path.GetFileName(file).ToLower().Contains(name)).ToList();
        }

        public virtual List<string> FindNets(string start, string end)
        {
            return Directory.GetFiles(dirName).Where(file => file.ToLower().EndsWith(end) && Path.GetFileName(file).ToLower().StartsWith(start))
                .ToList();
        }
    }
}
