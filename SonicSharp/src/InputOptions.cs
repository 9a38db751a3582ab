/*
 * Command-line settings filled by the CommandLine parser from attributes. They cover two
 * positional file names, then named options with defaults for the networks directory, tuning
 * count, time range, thread limit, an onsets file and two Mirex output modes. GetUsage supplies
 * the help screen.
 */
using System;
using System.Reflection;
using CommandLine;
using CommandLine.Text;

namespace SonicSharp
{
    
    public class InputOptions
    {
        //Files
        [ValueOption(0)]
        public String InputFile { get; set; }

        /// <summary>
        /// Second positional argument, after the input file.
        /// </summary>
        [ValueOption(1)]
        public String OutputFile { get; set; }

        

        [Option('n', "networkdir", Required = false, HelpText = "Directory where networks are stored.",
             DefaultValue = "networks")]

        public string NetworkDir { get; set; }

        [Option('t', "tuning", Required = false, HelpText = "Number of tuning calculations.",
             DefaultValue = 10)]
        public int Tuning { get; set; }

        [Option('s', "starttime", Required = false, HelpText = "Start time in seconds.",
            DefaultValue = 0)]
        public double StartTime { get; set; }

        [Option('e', "endtime", Required = false, HelpText = "End time in seconds.",
            DefaultValue = 0)]
        public double EndTime { get; set; }

        [Option('m', "maxthreads", Required = false, HelpText = "Maximal number of threads to use.",
            DefaultValue = -1)]
        public int MaxThreads { get; set; }


        [Option('o', "onsets", Required = false, HelpText = "File with onset times used instead of calculated ones.",
            DefaultValue = null)]
        public string OnsetFileName { get; set; }

        //Mirex f0 estimation
        [Option("mirexF0", Required = false, HelpText = "Output Mirex F0 estimation instead of midi", DefaultValue = false)]
        public bool MirexF0 { get; set; }

        //Mirex note onset/offset estimation
        [Option("mirexNote", Required = false, HelpText = "Output Mirex note onset/offset estimation instead of midi", DefaultValue = false)]
        public bool MirexNote { get; set; }


        /// <summary>
        /// The parser stores its state here, including parse errors that GetUsage reports through
        /// DefaultParsingErrorsHandler.
        /// </summary>
        [ParserState]
        public IParserState LastParserState { get; set; }

        /// <summary>
        /// Returns a usage line naming the running assembly, followed by the generated option list
        /// with any parse errors.
        /// </summary>
        [HelpOption]
        public string GetUsage()
        {
            var _header = string.Format("\nUsage: {0} InputAudioFile OutputFile [options]\n\n", Assembly.GetExecutingAssembly().GetName().Name);            
            var _helpText = HelpText.AutoBuild(this, (HelpText current) => HelpText.DefaultParsingErrorsHandler(this, current));

            return _header + _helpText;
        }
    }
}
