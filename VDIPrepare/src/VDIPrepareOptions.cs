/*
 * Declares the command-line options, which the CommandLine library fills into the public fields
 * according to their Option attributes. The fields also carry XmlAttribute, so the same options
 * can be serialized as attributes of an <Options> XML element. Every option is optional, so code
 * acting on Action has to check which of the fields it needs were actually given. GetUsage builds
 * the help screen and puts any parse errors before the option list.
 */
using System;
using System.Management;
using System.Xml.Serialization;
using CommandLine;
using CommandLine.Text;

/// <summary>
/// The main command line argument
/// </summary>
namespace Selvidex.Telvino.VDIPrepare
{
    [XmlRoot("Options")]
    class VDIPrepareOptions : CommandLineOptionsBase
    {
        /// <summary>
        /// Static heading placed at the top of the help text, with the version taken from
        /// Util.ProductVersion.
        /// </summary>
        static readonly HeadingInfo HeadingInfo = new HeadingInfo("Telvino VDIPrepare", Util.ProductVersion);

        [XmlAttribute]
        [Option(null, "action", HelpText = "The action to take. Can be: vdiprep, sysprep, joindomain, joinworkgroup, setupcomputername", Required = false)]
        public PrepareAction Action;

        [XmlAttribute]
        [Option("r", "rearm", HelpText = "Use if you want the rearm count to be reset.", Required = false)]
        public bool Rearm;

        [XmlAttribute]
        [Option("c", "copyprofile", HelpText = "Make the administrator profile the default profile", Required = false)]
        public bool CopyProfile;

        /// <summary>
        /// Passed through sysprep() to the XP path only; the Win7 path ignores it.
        /// </summary>
        [XmlAttribute]
        [Option("k", "key", HelpText = "XP Only. The Volume Key", Required = false)]
        public string ProductKey;

        [XmlAttribute]
        [Option("a", "admin", HelpText = "The name of the domain administrator used for joining a domain", Required = false)]
        public string AdminName;

        [XmlAttribute]
        [Option("p", "password", HelpText = "To domain administrator password for joining a domain", Required = false)]
        public string Password;

        /// <summary>
        /// XmlAttribute without a name uses the field name, so this option is serialized as
        /// forceReboot.
        /// </summary>
        [XmlAttribute]
        [Option(null, "forcereboot", HelpText = "Force reboot after performing the operation", Required = false)]
        public bool forceReboot;

        [XmlAttribute]
        [Option("v", "verbose", HelpText = "Depending on the mode, the resulting log, xml, and/or dry run file will be opened in notepad", Required = false)]
        public bool Verbose;

        [XmlAttribute]
        [Option("d", "domain", HelpText = "The name of the domain to join", Required = false)]
        public string DomainName;

        [XmlAttribute]
        [Option("o", "orgunit", HelpText = "The name of the organizational unit to join", Required = false)]
        public string OrgUnit;

        [XmlAttribute]
        [Option("n", "computername", HelpText = "The new name of the computer", Required = false)]
        public string ComputerName;

        [XmlAttribute]
        [Option("w", "workgroupname", HelpText = "Name of the workgroup", Required = false)]
        public string WorkgroupName;

        [XmlAttribute]
        [Option("f", "fastrefresh", HelpText = "Enable fast refresh", Required = false)]
        public bool EnableFastRefresh;

         [XmlAttribute]
        [Option("i", "ipconfig", HelpText = "Enable fast refresh", Required = false)]
        public string ipconfig;

        /// <summary>
        /// The HelpOption attribute has the library call this method when help is requested and
        /// print the string it returns.
        /// </summary>
        [HelpOption(HelpText = "Display this help screen.")]
        public string GetUsage()
        {
            var help = new HelpText(HeadingInfo)
            {
                AdditionalNewLineAfterOption = true,
                Copyright = new CopyrightInfo(" Sample Software Inc.", 2014, 2014)
            };

            // Reads the errors the parser recorded on this instance through
            // CommandLineOptionsBase, so the text is empty after a successful parse.
            var errors = help.RenderParsingErrorsText(this);

            if (!string.IsNullOrEmpty(errors))
            {
                help.AddPreOptionsLine(Environment.NewLine + "ERROR: " + errors + Environment.NewLine);
            }
			
            help.AddOptions(this);

            // The HelpText is returned through its implicit conversion to string, which renders
            // the whole screen.
            return help;
        }
    }//EOC

}//EON
