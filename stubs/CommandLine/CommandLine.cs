// Stands in for CommandLineParser 1.9 (namespaces CommandLine, CommandLine.Text): the parser, attributes and help text the program uses.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName)
        {
            ShortName = shortName.ToString();
            LongName = longName;
        }

        public OptionAttribute(string longName)
        {
            LongName = longName;
        }

        public string ShortName { get; }
        public string LongName { get; }
        public bool Required { get; set; }
        public string HelpText { get; set; }
        public object DefaultValue { get; set; }

        internal string Name
        {
            get { return ShortName == null ? "--" + LongName : "-" + ShortName + ", --" + LongName; }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ValueOptionAttribute : Attribute
    {
        public ValueOptionAttribute(int index)
        {
            Index = index;
        }

        public int Index { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ParserStateAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
    }

    public interface IParserState
    {
        List<string> Errors { get; }
    }

    class ParserState : IParserState
    {
        public List<string> Errors { get; } = new List<string>();
    }

    public class ParserSettings
    {
        public TextWriter HelpWriter { get; set; }
    }

    public class Parser
    {
        readonly ParserSettings settings = new ParserSettings();

        public Parser(Action<ParserSettings> configuration)
        {
            configuration(settings);
        }

        internal static IEnumerable<(PropertyInfo p, OptionAttribute a)> Options(object options)
        {
            return options.GetType().GetProperties()
                .Select(p => (p, a: p.GetCustomAttribute<OptionAttribute>())).Where(x => x.a != null);
        }

        public bool ParseArgumentsStrict(string[] args, object options, Action onFail)
        {
            var opts = Options(options).ToList();
            var values = options.GetType().GetProperties().Where(p => p.IsDefined(typeof(ValueOptionAttribute)))
                .OrderBy(p => p.GetCustomAttribute<ValueOptionAttribute>().Index).ToList();
            var state = new ParserState();
            var errors = state.Errors;
            var seen = new HashSet<OptionAttribute>();
            bool help = false;
            int pos = 0;

            foreach (var (p, a) in opts)
                p.SetValue(options, a.DefaultValue == null ? null : Convert.ChangeType(a.DefaultValue, p.PropertyType, CultureInfo.InvariantCulture));

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i], value = null;
                (PropertyInfo p, OptionAttribute a) o = default;
                // Only the literal --help asks for help in this stub, and HelpOptionAttribute
                // takes no names; the library's help option also answers to -h by default.
                if (arg == "--help")
                {
                    help = true;
                    continue;
                }
                if (arg.StartsWith("--"))
                {
                    string name = arg.Substring(2);
                    int eq = name.IndexOf('=');
                    if (eq >= 0)
                    {
                        value = name.Substring(eq + 1);
                        name = name.Substring(0, eq);
                    }
                    o = opts.FirstOrDefault(x => x.a.LongName == name);
                }
                else if (arg.Length > 1 && arg[0] == '-')
                {
                    // Everything after the letter is taken as the option's value, so -t0 sets t to
                    // "0"; unlike the library, short boolean flags cannot be grouped as in -ab.
                    if (arg.Length > 2)
                        value = arg.Substring(2);
                    o = opts.FirstOrDefault(x => x.a.ShortName == arg.Substring(1, 1));
                }
                else
                {
                    if (pos < values.Count)
                        values[pos++].SetValue(options, arg);
                    else
                        errors.Add("Value '" + arg + "' is not expected.");
                    continue;
                }

                if (o.a == null)
                {
                    errors.Add("Option '" + arg + "' is unknown.");
                    continue;
                }
                seen.Add(o.a);
                if (o.p.PropertyType == typeof(bool) && value == null)
                    value = "true";
                else if (value == null && i + 1 < args.Length)
                    value = args[++i];
                if (value == null)
                {
                    errors.Add("Option '" + o.a.Name + "' is missing its value.");
                    continue;
                }
                try
                {
                    o.p.SetValue(options, Convert.ChangeType(value, o.p.PropertyType, CultureInfo.InvariantCulture));
                }
                catch (Exception)
                {
                    errors.Add("Option '" + o.a.Name + "' has an invalid value '" + value + "'.");
                }
            }

            foreach (var (p, a) in opts)
                if (a.Required && !seen.Contains(a))
                    errors.Add("Option '" + a.Name + "' is required.");

            if (!help && errors.Count == 0)
                return true;

            options.GetType().GetProperties().FirstOrDefault(p => p.IsDefined(typeof(ParserStateAttribute)))?.SetValue(options, state);
            var usage = options.GetType().GetMethods().FirstOrDefault(m => m.IsDefined(typeof(HelpOptionAttribute)));
            if (usage != null)
                settings.HelpWriter?.WriteLine(usage.Invoke(options, null));
            onFail();
            return false;
        }
    }
}

namespace CommandLine.Text
{
    public class HelpText
    {
        readonly StringBuilder text = new StringBuilder();

        static List<string> Errors(object options)
        {
            var state = options.GetType().GetProperties().FirstOrDefault(p => p.IsDefined(typeof(ParserStateAttribute)));
            return (state?.GetValue(options) as IParserState)?.Errors ?? new List<string>();
        }

        public static HelpText AutoBuild(object options, Action<HelpText> onError)
        {
            var h = new HelpText();
            if (Errors(options).Count > 0)
                onError(h);
            var opts = Parser.Options(options).ToList();
            int width = opts.Max(x => x.a.Name.Length) + 4;
            foreach (var (p, a) in opts)
            {
                h.text.Append("  " + a.Name.PadRight(width));
                if (a.Required)
                    h.text.Append("Required. ");
                if (a.DefaultValue != null)
                    h.text.Append("(Default: " + Convert.ToString(a.DefaultValue, CultureInfo.InvariantCulture) + ") ");
                h.text.AppendLine(a.HelpText);
            }
            return h;
        }

        public static void DefaultParsingErrorsHandler(object options, HelpText current)
        {
            current.text.AppendLine("ERROR(S):");
            foreach (var e in Errors(options))
                current.text.AppendLine("  " + e);
            current.text.AppendLine();
        }

        public override string ToString()
        {
            return text.ToString();
        }
    }
}
