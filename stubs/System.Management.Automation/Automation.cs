// Replacement for Windows PowerShell's hosting API (System.Management.Automation), which no package
// serves for net48. Only the members that the Telvino parts call are here. A pipeline is handed to
// the pwsh tool on PATH (NuGet's PowerShell tool), after Import-Module for the session's modules;
// each object it outputs comes back, through one line of JSON, as a PSObject with its properties.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Web.Script.Serialization;

namespace System.Management.Automation
{
    public class PSObject
    {
        public PSObject(object baseObject)
        {
            BaseObject = baseObject;
        }

        public object BaseObject { get; private set; }

        public PSMemberInfoCollection Properties
        {
            get { return new PSMemberInfoCollection(BaseObject); }
        }

        /// <summary>An object with properties reads as PowerShell writes it: @{name=value; ...}.</summary>
        public override string ToString()
        {
            var properties = BaseObject as IDictionary<string, object>;
            if (properties != null)
            {
                return "@{" + string.Join("; ", properties.Select(p => p.Key + "=" + Convert.ToString(p.Value, CultureInfo.InvariantCulture))) + "}";
            }
            return Convert.ToString(BaseObject, CultureInfo.InvariantCulture);
        }
    }

    public class PSMemberInfoCollection
    {
        private readonly object baseObject;

        internal PSMemberInfoCollection(object baseObject)
        {
            this.baseObject = baseObject;
        }

        /// <summary>The names of the base object's properties of that name; empty, never null, when none.</summary>
        public Collection<string> Match(string name)
        {
            var properties = baseObject as IDictionary<string, object>;
            var names = properties != null ? properties.Keys
                : baseObject == null ? Enumerable.Empty<string>() : baseObject.GetType().GetProperties().Select(p => p.Name);
            return new Collection<string>(names.Where(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)).ToList());
        }
    }

    public class PowerShell : IDisposable
    {
        private readonly List<Command> commands = new List<Command>();

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddCommand(string command)
        {
            commands.Add(new Command(command));
            return this;
        }

        public PowerShell AddParameter(string name, object value)
        {
            commands.Last().Parameters.Add(name, value);
            return this;
        }

        public Collection<PSObject> Invoke()
        {
            return Pwsh.Invoke(new string[0], commands);
        }

        public void Dispose()
        {
        }
    }

    public class RunspaceInvoke
    {
        private readonly Runspace runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public Collection<PSObject> Invoke(string script)
        {
            return Pwsh.Invoke(runspace.Modules, new[] { new Command(script, true) });
        }
    }

    /// <summary>Runs a pipeline in the pwsh tool and answers the objects it output.</summary>
    internal static class Pwsh
    {
        public static Collection<PSObject> Invoke(IEnumerable<string> modules, IEnumerable<Command> pipeline)
        {
            var script = Path.Combine(Path.GetTempPath(), "pwsh-" + Guid.NewGuid().ToString("N") + ".ps1");
            var lines = modules.Select(m => "Import-Module " + Quote(m)).ToList();
            // Only the output stream comes back, as from a hosted pipeline: warnings, verbose,
            // debug and host messages are dropped.
            lines.Add("& { " + string.Join(" | ", pipeline.Select(c => c.ToScript())) + " } 3>$null 4>$null 5>$null 6>$null" +
                " | ForEach-Object { ConvertTo-Json -InputObject $_ -Compress -Depth 1 -WarningAction SilentlyContinue }");
            File.WriteAllLines(script, lines);
            try
            {
                var info = new ProcessStartInfo("pwsh", "-NoLogo -NoProfile -NonInteractive -File \"" + script + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // Plain text, as a hosted pipeline answers, without the terminal's colours.
                info.EnvironmentVariables["NO_COLOR"] = "1";
                using (var process = Process.Start(info))
                {
                    var error = process.StandardError.ReadToEndAsync();
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // Errors only reach the trace: a terminating error throws from a hosted
                    // Invoke, but here Invoke answers whatever was output.
                    Trace.WriteLineIf(error.Result.Length > 0, error.Result);
                    var json = new JavaScriptSerializer();
                    // With depth 1, nested objects come back as strings, where a hosted pipeline
                    // answers the objects themselves.
                    return new Collection<PSObject>(output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(l => new PSObject(json.DeserializeObject(l))).ToList());
                }
            }
            finally
            {
                File.Delete(script);
            }
        }

        public static string Quote(object value)
        {
            if (value == null) return "$null";
            if (value is bool) return (bool)value ? "$true" : "$false";
            if (value is IFormattable && !(value is string)) return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            return "'" + value.ToString().Replace("'", "''") + "'";
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class InitialSessionState
    {
        internal readonly List<string> Modules = new List<string>();

        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        public void ImportPSModule(string[] name)
        {
            Modules.AddRange(name);
        }
    }

    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace(new string[0]);
        }

        public static Runspace CreateRunspace(InitialSessionState initialSessionState)
        {
            return new Runspace(initialSessionState.Modules);
        }

        public static Runspace CreateRunspace(RunspaceConfiguration runspaceConfiguration)
        {
            return new Runspace(new string[0]);
        }
    }

    public class Runspace : IDisposable
    {
        internal Runspace(IEnumerable<string> modules)
        {
            Modules = modules.ToList();
        }

        internal List<string> Modules { get; private set; }

        /// <summary>
        /// Nothing is opened: each pipeline runs in a new pwsh process, so variables and state
        /// never carry from one Invoke to the next, unlike a real runspace.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }

        public void Dispose()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace runspace;

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
            Commands = new CommandCollection();
        }

        public CommandCollection Commands { get; private set; }

        public Collection<PSObject> Invoke()
        {
            return Pwsh.Invoke(runspace.Modules, Commands);
        }

        public void Dispose()
        {
        }
    }

    public class CommandCollection : Collection<Command>
    {
        public void AddScript(string scriptContents)
        {
            Add(new Command(scriptContents, true));
        }

        public void Add(string command)
        {
            Add(new Command(command));
        }
    }

    public class Command
    {
        private readonly string text;
        private readonly bool isScript;

        public Command(string command) : this(command, false)
        {
        }

        internal Command(string text, bool isScript)
        {
            this.text = text;
            this.isScript = isScript;
            Parameters = new CommandParameterCollection();
        }

        public CommandParameterCollection Parameters { get; private set; }

        internal string ToScript()
        {
            if (isScript)
            {
                return "& {\n" + text + "\n}";
            }
            return text + string.Concat(Parameters.Select(p => " -" + p.Key + " " + Pwsh.Quote(p.Value)));
        }
    }

    public class CommandParameterCollection : List<KeyValuePair<string, object>>
    {
        public void Add(string name, object value)
        {
            Add(new KeyValuePair<string, object>(name, value));
        }
    }
}
