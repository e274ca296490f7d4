// Stand-in for the CommandLineParser library's 1.9 API (CommandLine, CommandLine.Text), which
// NuGet no longer serves: only what VDIPrepareOptions and PrepareMain call. Options are the
// public fields marked [Option]: "--name value", "--name=value" and "-n value"; a bool field is a
// switch and an enum takes a member's name. An unknown option, a bad or missing value or a
// missing required option makes ParseArguments false and writes the [HelpOption] method's text
// (GetUsage, with the errors) to the settings' writer; "--help" writes it too.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace CommandLine
{
    [AttributeUsage(AttributeTargets.Field)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(string shortName, string longName)
        {
            ShortName = shortName;
            LongName = longName;
        }

        public string ShortName { get; private set; }
        public string LongName { get; private set; }
        public string HelpText { get; set; }
        public bool Required { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class HelpOptionAttribute : Attribute
    {
        public string HelpText { get; set; }
    }

    public abstract class CommandLineOptionsBase
    {
        internal readonly List<string> Errors = new List<string>();
    }

    public class CommandLineParserSettings
    {
        public CommandLineParserSettings(TextWriter helpWriter, bool caseSensitive)
        {
            HelpWriter = helpWriter;
            CaseSensitive = caseSensitive;
        }

        public TextWriter HelpWriter { get; set; }
        public bool CaseSensitive { get; set; }
    }

    public class CommandLineParser
    {
        private readonly CommandLineParserSettings settings;

        public CommandLineParser(CommandLineParserSettings settings)
        {
            this.settings = settings;
        }

        public bool ParseArguments(string[] args, object options)
        {
            var comparison = settings.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // The options object must derive from CommandLineOptionsBase here, or the cast throws;
            // the library parses into any object.
            var errors = ((CommandLineOptionsBase)options).Errors;
            var fields = options.GetType().GetFields().Where(f => f.IsDefined(typeof(OptionAttribute), false)).ToList();
            var set = new List<FieldInfo>();
            var help = false;
            errors.Clear();
            for (var i = 0; i < args.Length; i++)
            {
                string name = args[i], value = null;
                var isLong = name.StartsWith("--");
                if (isLong && name.Contains("="))
                {
                    value = name.Substring(name.IndexOf('=') + 1);
                    name = name.Substring(0, name.IndexOf('='));
                }
                var key = name.TrimStart('-');
                var field = name.StartsWith("-") ? fields.FirstOrDefault(f =>
                {
                    var option = Option(f);
                    return string.Equals(isLong ? option.LongName : option.ShortName, key, comparison);
                }) : null;
                if (field == null)
                {
                    if (isLong && string.Equals(key, "help", comparison)) help = true;
                    else errors.Add("unknown argument " + args[i]);
                    continue;
                }
                set.Add(field);
                if (field.FieldType == typeof(bool))
                {
                    field.SetValue(options, true);
                    continue;
                }
                if (value == null && i + 1 < args.Length) value = args[++i];
                if (value == null)
                {
                    errors.Add(name + " needs a value");
                }
                else if (field.FieldType.IsEnum)
                {
                    var member = Enum.GetNames(field.FieldType).FirstOrDefault(n => string.Equals(n, value, comparison));
                    if (member == null) errors.Add(name + ": bad value " + value);
                    else field.SetValue(options, Enum.Parse(field.FieldType, member));
                }
                else
                {
                    // The value is stored as a string, so only string fields can take one; the
                    // library converts it to the field's type.
                    field.SetValue(options, value);
                }
            }
            foreach (var field in fields.Where(f => Option(f).Required && !set.Contains(f)))
            {
                errors.Add("--" + Option(field).LongName + " is required");
            }
            if ((help || errors.Count > 0) && settings.HelpWriter != null)
            {
                var usage = options.GetType().GetMethods().First(m => m.IsDefined(typeof(HelpOptionAttribute), false));
                settings.HelpWriter.Write(usage.Invoke(options, null));
            }
            return !help && errors.Count == 0;
        }

        internal static OptionAttribute Option(FieldInfo field)
        {
            return (OptionAttribute)field.GetCustomAttributes(typeof(OptionAttribute), false)[0];
        }
    }
}

namespace CommandLine.Text
{
    public class HeadingInfo
    {
        private readonly string text;

        public HeadingInfo(string programName, string version)
        {
            text = programName + " " + version;
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class CopyrightInfo
    {
        private readonly string text;

        public CopyrightInfo(string author, int fromYear, int toYear)
        {
            text = "Copyright (C) " + (fromYear == toYear ? fromYear.ToString() : fromYear + "-" + toYear) + " " + author.Trim();
        }

        public override string ToString()
        {
            return text;
        }
    }

    public class HelpText
    {
        private readonly HeadingInfo heading;
        private readonly StringBuilder preOptions = new StringBuilder();
        private readonly StringBuilder options = new StringBuilder();

        public HelpText(HeadingInfo heading)
        {
            this.heading = heading;
        }

        public bool AdditionalNewLineAfterOption { get; set; }
        public CopyrightInfo Copyright { get; set; }

        /// <summary>The errors of the last parse, one a line; "" after a successful one.</summary>
        public string RenderParsingErrorsText(object options)
        {
            return string.Join(Environment.NewLine, ((CommandLineOptionsBase)options).Errors);
        }

        public void AddPreOptionsLine(string line)
        {
            preOptions.AppendLine(line);
        }

        public void AddOptions(object target)
        {
            foreach (var field in target.GetType().GetFields().Where(f => f.IsDefined(typeof(OptionAttribute), false)))
            {
                var option = CommandLineParser.Option(field);
                AddOption((option.ShortName == null ? "" : "-" + option.ShortName + ", ") + "--" + option.LongName, option.HelpText);
            }
            foreach (var method in target.GetType().GetMethods().Where(m => m.IsDefined(typeof(HelpOptionAttribute), false)))
            {
                AddOption("--help", ((HelpOptionAttribute)method.GetCustomAttributes(typeof(HelpOptionAttribute), false)[0]).HelpText);
            }
        }

        private void AddOption(string names, string helpText)
        {
            options.AppendLine("  " + names.PadRight(20) + " " + helpText);
            if (AdditionalNewLineAfterOption) options.AppendLine();
        }

        public override string ToString()
        {
            return heading + Environment.NewLine + (Copyright == null ? "" : Copyright + Environment.NewLine) + preOptions + Environment.NewLine + options;
        }

        public static implicit operator string(HelpText help)
        {
            return help.ToString();
        }
    }
}
