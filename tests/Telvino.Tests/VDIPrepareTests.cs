using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using CommandLine;
using Microsoft.Win32;
using Quasavia.Telvino.AgentLib;
using Selvidex.Telvino.VDIPrepare;
using Xunit;

namespace Telvino.Tests
{
    /// <summary>
    /// Runs VDIPrepare.exe under mono with its Windows folders and registry redirected into a
    /// temporary root. The tests read back what the child leaves in these files and logs.
    /// </summary>
    public class VDIPrepareTests
    {
        private const string CurrentVersionKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string NetLogonKey = @"SYSTEM\CurrentControlSet\Services\NetLogon\Parameters";

        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own root, binaries,
        /// registry and logs.
        /// </summary>
        private readonly string root = TestSupport.NewTempDir();
        private readonly Dictionary<string, string> env;

        public VDIPrepareTests()
        {
            // These variables reach only the child processes. Calls made inside the test process
            // see its own environment and registry.
            env = new Dictionary<string, string>
            {
                { "MONO_REGISTRY_PATH", Path.Combine(root, "registry") },
                { "windir", Path.Combine(root, "Windows") },
                { "SystemDrive", Path.Combine(root, "C") },
                { "ProgramFiles", Path.Combine(root, "Program Files") },
                { "PROCESSOR_ARCHITECTURE", "amd64" },
                { "SHUTDOWN_LOG", Path.Combine(root, "shutdown.log") },
                { "WMI_LOG", Path.Combine(root, "wmi.log") },
                { "WIN32_LOG", Path.Combine(root, "win32.log") },
                { "MONO_TRACE_LISTENER", "Console.Out" }
            };
            // The log is written next to the copied exe, so Log() only ever holds the runs of this
            // test.
            TestSupport.CopyFolder(TestSupport.Out("VDIPrepare"), Path.Combine(root, "bin"));
            File.Delete(Path.Combine(root, "bin", "vdiprepare.log"));
            // Version 6.1 is the default for every test, and tests switch to 5.1 for the XP path.
            SetValue(CurrentVersionKey, "CurrentVersion", "6.1");
        }

        // Under Mono on Linux a process's exit code is 8 bits wide.
        private static int Exit(int code)
        {
            // For example, 5006 & 0xFF = 142 and 5009 & 0xFF = 145, so an expected code has to
            // pass through here before it is compared.
            return code & 0xFF;
        }

        private ProcessResult Prepare(string arguments)
        {
            return TestSupport.Run("mono", "\"" + Path.Combine(root, "bin", "VDIPrepare.exe") + "\" " + arguments, root, env);
        }

        private string Log()
        {
            return File.ReadAllText(Path.Combine(root, "bin", "vdiprepare.log"));
        }

        // The child's registry, in the files of Mono's emulation under its MONO_REGISTRY_PATH.
        private string ValuesFile(string key)
        {
            // Example: @"Software\Quasavia\VDI" maps to
            // registry/LocalMachine/software/quasavia/vdi/values.xml.
            return Path.Combine(env["MONO_REGISTRY_PATH"], "LocalMachine", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
        }

        private void SetValue(string key, string name, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ValuesFile(key)));
            // This overwrites the whole file, so the key keeps only this one value. Name and value
            // are not escaped and must not contain XML markup characters.
            File.WriteAllText(ValuesFile(key), "<values><value name=\"" + name + "\" type=\"string\">" + value + "</value></values>");
        }

        private string GetValue(string key, string name)
        {
            // Single throws when the value is missing or appears twice.
            return XDocument.Load(ValuesFile(key)).Root.Elements().Single(v => v.Attribute("name").Value == name).Value;
        }

        private string Template(string folder, string file, string text)
        {
            // folder is "Custom" or "Standard". The path is returned so that generators called
            // in-process can be given it directly.
            var path = Path.Combine(env["ProgramFiles"], "Quasavia", "Telvino", "Scripts", folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void VdiPrepareRenamesAndJoinsTheWorkgroupButRefusesADomainWithoutAnAdmin()
        {
            var outOfDomain = Prepare("--action VDIPrepare");
            // This applies only to the runs after it, so the first run happens out of the domain.
            env["TELVINO_JOINED_DOMAIN"] = "corp";
            // The 16-letter name is rejected, so this run generates a name of its own.
            var inDomainWithAdmin = Prepare("--action VDIPrepare --admin a --password p --computername ABCDEFGHIJKLMNOP");
            var inDomainWithoutAdmin = Prepare("--action VDIPrepare");

            Assert.Equal(0, outOfDomain.ExitCode);
            Assert.Equal(0, inDomainWithAdmin.ExitCode);
            Assert.Equal(Exit(5006), inDomainWithoutAdmin.ExitCode);
            Assert.Contains("image is in domain", inDomainWithoutAdmin.Output);
            var log = Log();
            // The names come from the first two runs, and the refused run generates none.
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("Generated new computer name: VDIPREP-")));
            Assert.Contains("Received invalid computer name: ABCDEFGHIJKLMNOP.", log);
            // This is exactly one unjoin across all three runs.
            Assert.Single(log.Split('\n'), l => l.Contains("Invoking method UnjoinDomainOrWorkgroup"));
        }

        [Fact]
        public void SysPrepTakesTheTemplateOfTheOsTypeFromTheCustomOrTheStandardFolderOrExits5005()
        {
            // Version 5.1 takes the XP path, which has no template yet.
            SetValue(CurrentVersionKey, "CurrentVersion", "5.1");
            var xpWithoutTemplate = Prepare("--action SysPrep");
            SetValue(CurrentVersionKey, "CurrentVersion", "6.1");
            // Created as a folder only, so the key exists with no values.xml.
            Directory.CreateDirectory(Path.Combine(env["MONO_REGISTRY_PATH"], "LocalMachine", "software", "microsoft", "windows nt", "currentversion", "profilelist", "s-1-5-18"));
            Directory.CreateDirectory(Path.Combine(env["windir"], "system32", "sysprep"));
            Template("Standard", "SysPrepWin7.template.xml", "");
            var emptyTemplate = Prepare("--action SysPrep");
            // Read now, because later runs write to the same shutdown log.
            var shutDownForEmptyTemplate = File.Exists(env["SHUTDOWN_LOG"]);
            // $SystemArchitecture comes from PROCESSOR_ARCHITECTURE and $CopyProfile from
            // --copyprofile.
            Template("Standard", "SysPrepWin7.template.xml", "standard $SystemArchitecture $CopyProfile");
            var standard = Prepare("--action SysPrep --copyprofile");
            var answerFile = Path.Combine(env["windir"], "system32", "sysprep", "sysprep.xml");
            var fromStandard = File.ReadAllText(answerFile);
            // Read before the custom run, which overwrites it with pool42.
            var standardPrefix = GetValue(CurrentVersionKey, "RegisteredOrganization");
            // The Standard template still exists, so this run shows that Custom takes precedence.
            Template("Custom", "SysPrepWin7.template.xml", "custom $SystemArchitecture $CopyProfile\n<RegisteredOrganization>pool42</RegisteredOrganization>");
            var custom = Prepare("--action SysPrep");

            Assert.Equal(Exit(5005), xpWithoutTemplate.ExitCode);
            Assert.Contains("XP sysprep answer file template not found", xpWithoutTemplate.Output);
            Assert.Equal(Exit(5008), emptyTemplate.ExitCode);
            Assert.False(shutDownForEmptyTemplate);
            Assert.Equal(0, standard.ExitCode);
            Assert.Equal(0, custom.ExitCode);
            Assert.Equal("standard amd64 true", fromStandard);
            // StartsWith is used because the custom text goes on with its RegisteredOrganization
            // line.
            Assert.StartsWith("custom amd64 false", File.ReadAllText(answerFile));
            Assert.Equal("prepared", GetValue(@"Software\Quasavia\VDI", "status"));
            Assert.Equal("viab", standardPrefix);
            Assert.Equal("pool42", GetValue(CurrentVersionKey, "RegisteredOrganization"));
            Assert.Equal("pool42", GetValue(CurrentVersionKey, "RegisteredOwner"));
            // There is one line each for the standard and custom runs, and none for the
            // empty-template run.
            Assert.Equal(new[] { "-t 5 -s -d p:2:4", "-t 5 -s -d p:2:4" }, File.ReadAllLines(env["SHUTDOWN_LOG"]));
        }

        [Fact]
        public void SysPrepOnXpWritesTheAnswerFileOfItsTemplateWithTheProductKeyAndFailsOnAnEmptyOne()
        {
            SetValue(CurrentVersionKey, "CurrentVersion", "5.1");
            var prepareFolder = Path.Combine(env["ProgramFiles"], "Quasavia", "Telvino", "Prepare", "sysprep");
            Directory.CreateDirectory(prepareFolder);
            // An empty sysprep.exe is placed where the XP path looks for it.
            File.WriteAllText(Path.Combine(prepareFolder, "sysprep.exe"), "");
            Template("Custom", "SysPrepWinXP.template.inf", "");
            var emptyTemplate = Prepare("--action SysPrep --key ABCDE-12345");
            Template("Custom", "SysPrepWinXP.template.inf", "[UserData]\nOrgName=\"xpdesk\"\nProductKey=$ProductKey\n");

            var result = Prepare("--action SysPrep --key ABCDE-12345");

            Assert.Equal(Exit(5008), emptyTemplate.ExitCode);
            Assert.Equal(0, result.ExitCode);
            Assert.Equal("[UserData]\nOrgName=\"xpdesk\"\nProductKey=ABCDE-12345\n", File.ReadAllText(Path.Combine(env["SystemDrive"], "sysprep", "sysprep.inf")));
            Assert.Equal("xpdesk", GetValue(CurrentVersionKey, "RegisteredOrganization"));
        }

        [Fact]
        public void JoinDomainTakesTheAgentsCommandLineAndSetsTheFastRefreshValue()
        {
            var task = new DomainerTask { Mode = DomainerMode.JoinDomain, Name = "corp", AdminName = "admin", Password = "pw", EnableFastRefresh = true };
            // Options is the command line the agent would pass.
            var fastRefresh = Prepare(task.Options);
            // Read before the second run overwrites it.
            var fastRefreshValue = GetValue(NetLogonKey, "DisablePasswordChange");
            task.EnableFastRefresh = false;
            var other = Prepare(task.Options);

            Assert.Equal(0, fastRefresh.ExitCode);
            Assert.Equal(0, other.ExitCode);
            Assert.Equal("1", fastRefreshValue);
            Assert.Equal("0", GetValue(NetLogonKey, "DisablePasswordChange"));
            Assert.Equal("joineddomain", GetValue(@"Software\Quasavia\VDI", "status"));
            Assert.Contains("joindomain return value: 0", Log());
            // The empty org unit is shown as (null).
            Assert.Equal("NetJoinDomain " + Environment.MachineName + " corp (null) admin pw", File.ReadAllLines(env["WIN32_LOG"])[0]);
        }

        [Fact]
        public void JoinWorkgroupUnjoinsAndJoinsTheWorkgroup()
        {
            var result = Prepare(new DomainerTask { Mode = DomainerMode.JoinWorkgroup, Name = "WG" }.Options);

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Unjoin domain return code 0.", Log());
            Assert.Equal(new[] { "UnjoinDomainOrWorkgroup   0", "JoinDomainOrWorkgroup WG    0" }, File.ReadAllLines(env["WMI_LOG"]));
        }

        [Fact]
        public void SetComputerNamePassesOn5009FromARenameWithoutRestartAndRearms()
        {
            var task = new DomainerTask { Mode = DomainerMode.SetComputerName, Name = "desk01", Rearm = true };
            // Version 6.1 without ForceReboot: the 5009 from the rename becomes the exit code.
            var withoutRestart = Prepare(task.Options);
            task.ForceReboot = true;
            var withRestart = Prepare(task.Options);

            Assert.Equal(Exit(5009), withoutRestart.ExitCode);
            Assert.Equal(0, withRestart.ExitCode);
            var log = Log();
            Assert.Contains("Set computer name: True", log);
            Assert.Equal("SetComputerNameEx 5 desk01", File.ReadAllText(env["WIN32_LOG"]).Trim());
            Assert.Contains("Rename desk01", File.ReadAllText(env["WMI_LOG"]));
            // Rearm runs in both runs, whatever the rename returned.
            Assert.Equal(2, log.Split('\n').Count(l => l.Contains("Rearm requested")));
        }

        [Fact]
        public void SetStaticIpHandsTheJsonConfigToTheAdapterAndFailsOnAConfigThatIsNoJson()
        {
            var result = Prepare("--action SetStaticIP --ipconfig '{\"ip\":\"10.0.0.5\",\"subnetmask\":\"255.255.255.0\",\"gateway\":\"10.0.0.1\",\"dns\":\"10.0.0.2\",\"dns1\":\"10.0.0.3\"}'");
            // Its exit code goes unchecked; it is only the source of the EnableDHCP line.
            Prepare("--action SetStaticIP --ipconfig '{\"mode\":\"AUTO\"}'");
            // The four expected lines show that this run writes nothing to the WMI log.
            var noJson = Prepare("--action SetStaticIP --ipconfig 'ip=10.0.0.5'");

            Assert.Equal(0, result.ExitCode);
            Assert.Equal(1, noJson.ExitCode);
            Assert.Equal(new[]
            {
                "EnableStatic IPAddress=10.0.0.5 SubnetMask=255.255.255.0",
                "SetGateways DefaultIPGateway=10.0.0.1",
                "SetDNSServerSearchOrder DNSServerSearchOrder=10.0.0.2,10.0.0.3",
                "EnableDHCP"
            }, File.ReadAllLines(env["WMI_LOG"]));
        }

        [Fact]
        public void ABadCommandLineExitsOneWithTheErrorsAndTheHelp()
        {
            var result = Prepare("--action JoinDomain --bogus");

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("ERROR: unknown argument --bogus", result.Error);
            Assert.Contains("-n, --computername", result.Error);
            // The parse fails before any option is logged.
            Assert.DoesNotContain("Option: ", Log());
        }

        private static VDIPrepareOptions Parse(bool expected, params string[] args)
        {
            var options = new VDIPrepareOptions();
            // The agent mixes case, as in --FastRefresh and --action=setcomputername.
            // TextWriter.Null swallows the help text.
            var settings = new CommandLineParserSettings(TextWriter.Null, false) { CaseSensitive = false };
            Assert.Equal(expected, new CommandLineParser(settings).ParseArguments(args, options));
            return options;
        }

        [Fact]
        public void TheAgentsCommandLinesParseIntoTheOptions()
        {
            // An empty org unit stays "" rather than null.
            var join = Parse(true, "--action", "JoinDomain", "--domain", "d", "--admin", "a", "--password", "p", "--orgunit", "", "--FastRefresh");
            // "null" stays a literal string.
            var rename = Parse(true, "--action=setcomputername", "-n", "n", "--admin", "null", "--password", "null", "--rearm", "--forcereboot");

            Assert.Equal(new object[] { PrepareAction.JoinDomain, "d", "a", "p", "", true, false }, new object[] { join.Action, join.DomainName, join.AdminName, join.Password, join.OrgUnit, join.EnableFastRefresh, join.Rearm });
            Assert.Equal(new object[] { PrepareAction.SetComputerName, "n", "null", "null", true, true }, new object[] { rename.Action, rename.ComputerName, rename.AdminName, rename.Password, rename.Rearm, rename.forceReboot });
        }

        private static void SetOsType(string version)
        {
            // This writes to the test process's own registry, not the child's files.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + CurrentVersionKey, "CurrentVersion", version);
        }

        [Fact]
        public void RenameComputerSkipsAnEmptyOrTheSameNameAndRenamesWithoutRestartOnlyOnWin7To81()
        {
            SetOsType("6.3");
            // An empty name gives -1. The same name in another case gives 0.
            Assert.Equal(-1, VDIPrepare.renameComputer(null, null, "", false));
            Assert.Equal(0, VDIPrepare.renameComputer(null, null, Environment.MachineName.ToLower(), false));
            // Only versions below 10.0 (6.3 here) return 5009 for a rename without restart.
            Assert.Equal(5009, VDIPrepare.renameComputer(null, null, "desk01", false));
            Assert.Equal(0, VDIPrepare.renameComputer(null, null, "desk01", true));
            SetOsType("10.0");
            Assert.Equal(0, VDIPrepare.renameComputer(null, null, "desk01", false));
        }

        [Fact]
        public void GetErrorMessageNamesKnownCodesAndNumbersTheRest()
        {
            Assert.Equal(string.Empty, Util.getErrorMessage(0));
            Assert.Equal("The specified domain either does not exist or could not be contacted", Util.getErrorMessage(1355));
            Assert.Equal("Error on OU", Util.getErrorMessage(2224));
            // An unknown code comes back as its decimal number.
            Assert.Equal("4242", Util.getErrorMessage(4242));
        }

        [Fact]
        public void ComputernameIsVdiprepAndSevenLettersOrDigits()
        {
            // 8 + 7 = 15 characters, the NetBIOS name limit. The 16-letter name above fails that
            // limit.
            Assert.Matches("^VDIPREP-[A-Z0-9]{7}$", VDIPrepare.computername());
        }

        private static void SetZoneIndex(string zone, int index)
        {
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + CurrentVersionKey + @"\Time Zones\" + zone, "Index", index, RegistryValueKind.DWord);
        }

        [Fact]
        public void GetTimezoneCodePadsTheIndexToThreeDigits()
        {
            // The method is private static, so the name string must match exactly.
            var getTimezoneCode = typeof(Sysprep).GetMethod("getTimezoneCode", BindingFlags.NonPublic | BindingFlags.Static);
            SetZoneIndex("Zone A", 4);
            SetZoneIndex("Zone B", 1000);

            // Padding never truncates: 4 gives "004" and 1000 stays "1000". An unknown zone gives
            // "".
            Assert.Equal("004", getTimezoneCode.Invoke(null, new object[] { "Zone A" }));
            Assert.Equal("1000", getTimezoneCode.Invoke(null, new object[] { "Zone B" }));
            Assert.Equal("", getTimezoneCode.Invoke(null, new object[] { "No Zone" }));
        }

        [Fact]
        public void TheAnswerFileGeneratorsFillTheirPlaceholders()
        {
            // The generators run in-process and read this process's environment. These settings
            // remain for later tests in the same process.
            Environment.SetEnvironmentVariable("windir", Path.Combine(root, "Windows"));
            Environment.SetEnvironmentVariable("SystemDrive", Path.Combine(root, "C"));
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(root, "Program Files"));
            Environment.SetEnvironmentVariable("PROCESSOR_ARCHITECTURE", "x86");
            Directory.CreateDirectory(Path.Combine(root, "Windows", "system32", "sysprep"));
            Directory.CreateDirectory(Path.Combine(root, "Program Files", "Quasavia", "Telvino", "Prepare", "sysprep"));
            File.WriteAllText(Path.Combine(root, "Program Files", "Quasavia", "Telvino", "Prepare", "sysprep", "sysprep.exe"), "");
            // The local zone's Id is used so that the registry index is found. Win7 writes the Id
            // itself, while XP writes the padded index.
            var zone = TimeZoneInfo.Local.Id;
            SetZoneIndex(zone, 35);

            var win7Failed = Sysprep.generateWin7AnswerFile(Template("Custom", "win7.xml", "$SystemArchitecture|$TimeZone|$LocalAdminEnable|$CopyProfile"), true, "");
            // On XP a false CopyProfile renders as "0", while Win7 writes "true" or "false".
            var xpResult = Sysprep.generateWinXPAnswerFile(Template("Custom", "xp.inf", "$TimeZone|$CopyProfile|$ProductKey"), false, "KEY-1");

            Assert.False(win7Failed);
            Assert.Equal("x86|" + zone + "||true", File.ReadAllText(Path.Combine(root, "Windows", "system32", "sysprep", "sysprep.xml")));
            Assert.Equal(0, xpResult);
            Assert.Equal("035|0|KEY-1", File.ReadAllText(Path.Combine(root, "C", "sysprep", "sysprep.inf")));
        }
    }
}
