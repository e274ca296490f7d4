using System;
using System.IO;
using CoreCom.HyperVUtil;
using Quasavia.Telvino.AgentLib;
using Quasavia.Telvino.AgentLib.WebHelper;
using Quasavia.Telvino.ServiceContract;
using Quasavia.Telvino.TelvinoAgent.Common;
using Xunit;

namespace Telvino.Tests
{
    public class AgentLibTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets this instance id afresh.
        /// </summary>
        private readonly string instanceId = TestSupport.UseHypervisorTools();

        [Fact]
        public void AValidSdPassesOnce()
        {
            var sd = TestSupport.NewSd("GetState", instanceId);
            CommandResult first, second;

            // An sd passes only once: checking the same string a second time fails with Failed.
            Assert.True(Auth.IsValidFromVdiManager(sd, "GetState", out first));
            Assert.False(Auth.IsValidFromVdiManager(sd, "GetState", out second));
            Assert.Equal(CommandResult.Running, first);
            Assert.Equal(CommandResult.Failed, second);
        }

        [Fact]
        public void SdsOfAnotherInstanceOrActionOrOfTheWrongLengthFail()
        {
            // An sd for another instance, one made with another operation's pass phrase, 29 or 201
            // characters, or text under a foreign phrase must all be refused.
            var rejected = new[]
            {
                TestSupport.NewSd("GetState", Guid.NewGuid().ToString()),
                TestSupport.NewSd("PutFile", instanceId),
                new string('A', 29),
                new string('A', 201),
                Crypto.Encrypt("nothing of this instance", "another phrase")
            };

            foreach (var sd in rejected)
            {
                CommandResult result;
                Assert.False(Auth.IsValidFromVdiManager(sd, "GetState", out result), sd);
                Assert.Equal(CommandResult.Failed, result);
            }
        }

        [Fact]
        public void MissingHypervisorToolsAnswerUninstalledHypervisor()
        {
            // An empty folder as ProgramFiles leaves no hypervisor tools to find; ClearKnownValues
            // makes the next check look again.
            Environment.SetEnvironmentVariable("ProgramFiles", TestSupport.NewTempDir());
            HypervisorTools.ClearKnownValues();
            CommandResult result;

            Assert.False(Auth.IsValidFromVdiManager(TestSupport.NewSd("GetState", instanceId), "GetState", out result));
            Assert.Equal(CommandResult.UninstalledHypervisor, result);
            Assert.Equal(CommandResult.MissingHypervisorTools, result);
        }

        [Fact]
        public void TheManagerAddressThatSetDataStoresIsReadAtTheNextStart()
        {
            TestSupport.SetAgentValue("serverip", "10.20.30.40");
            // Setting Manager.IP must overwrite the serverip written just before, which
            // RegistrySettings.ServerIp then returns.
            Manager.IP = "10.1.2.3";
            HypervisorTools.ClearKnownValues();

            Assert.Equal("10.1.2.3", RegistrySettings.ServerIp);
            // Null makes Manager.IP derive the address again for later tests.
            Manager.IP = null;
        }

        [Fact]
        public void ManagerIpPrefersTheFourthTokenOfVmEvent()
        {
            TestSupport.SetAgentValue("serverip", "10.20.30.40");
            TestSupport.SetAgentValue("jieyunvmevent", "vm/event/start/10.9.8.7");
            Manager.IP = null;

            Assert.Equal("10.9.8.7", Manager.IP);
            Assert.Equal("http://10.9.8.7:8020/axis2/services/AgentListenerImplService.AgentListenerImplServiceHttpSoap11Endpoint", Manager.EndpointUri);
            TestSupport.SetAgentValue("jieyunvmevent", "");
            Manager.IP = null;
        }

        [Fact]
        public void AStoredCommandIsReportedAfterTheReboot()
        {
            RegistrySettings.AgentLastAction = "VdiPrep";
            var stored = Agent.ContinueLastAfterReboot();
            RegistrySettings.AgentLastAction = "";
            // With no stored action the agent reports GetState with the value AgentStart, the
            // report the agent fixture waits for.
            var none = Agent.ContinueLastAfterReboot();

            Assert.Equal("VdiPrep", stored.action);
            Assert.Equal("GetState", none.action);
            Assert.Equal("AgentStart", none.value);
        }

        [Fact]
        public void TheFreshAndTheUpdatedStateAreAgentInfoXmlThatReadsBack()
        {
            var fresh = AgentHelper.GetFreshVdiAgentState("Test", false);
            var updated = AgentHelper.GetUpdatedVdiAgentState(fresh, "Update");
            var freshXml = fresh.ToXml();
            var updatedXml = updated.ToXml();

            Assert.StartsWith("<AgentInfo>", freshXml);
            Assert.StartsWith("<AgentInfo>", updatedXml);
            var readBack = Helper.FromXml<AgentInfo>(updatedXml);
            Assert.Equal("GetAgentState", readBack.Message.action);
            Assert.Equal("Update", readBack.Message.value);
            Assert.Equal("2.4.0", readBack.State.version);
            // IsDifferent is false although the message value changed from "Test" to "Update", so
            // it compares the state, not the message.
            Assert.False(fresh.IsDifferent(readBack));
        }

        [Fact]
        public void WtsHelperAnswersFromTheSessionsFile()
        {
            var sessions = Path.Combine(TestSupport.NewTempDir(), "sessions.txt");
            // Each line is "session id,user,client address,state".
            File.WriteAllLines(sessions, new[] { "0,,,Disconnected", "2,alice,10.1.1.5,Active", "3,bob,,Active" });
            Environment.SetEnvironmentVariable("TERMINAL_SESSIONS_FILE", sessions);
            try
            {
                Assert.Equal("10.1.1.5", WTSHelper.GetClientAddress());
                Assert.True(WTSHelper.IsRdpConnected());

                File.WriteAllLines(sessions, new[] { "2,alice,10.1.1.5,Disconnected" });
                Assert.False(WTSHelper.IsRdpConnected());
            }
            finally
            {
                // Environment variables are process-wide, so this one is cleared even when an
                // assertion fails.
                Environment.SetEnvironmentVariable("TERMINAL_SESSIONS_FILE", null);
            }
        }

        [Fact]
        public void ThePowerShellHelpersAnswerTheScriptsOutputAndOnlyAnObjectWithACode()
        {
            var inspector = new ServiceParameterInspector();
            var withCode = new CmdParas { { "InputObject", "{\"code\":7,\"message\":\"hi\"}" } };

            Assert.Equal("hello", inspector.RunScript("'hello'").Trim());
            Assert.Equal("@{code=7; message=hi}", inspector.executeCommand("ConvertFrom-Json", withCode).ToString());
            // Output that is not an object with a code gives null.
            Assert.Null(inspector.executeCommand("Write-Output", new CmdParas { { "InputObject", "no code" } }));
            Assert.IsType<Guid>(inspector.BeforeCall("Ping", new object[0]));
        }

        [Fact]
        public void BlenderCutsTokens()
        {
            Assert.Equal("b", "a/b/c".Token(2, "/"));
            // An empty token between two separators gives an empty string, as does a position past
            // the last token.
            Assert.Equal(string.Empty, "a//c".Token(2, "/"));
            Assert.Equal("c", "a//c".TokenAfter(2, "/"));
            Assert.Equal("a", "a/b/c".Token(1, "/"));
            Assert.Equal(string.Empty, "a/b/c".Token(4, "/"));
            Assert.Equal(3, "a/b/c".TokenCount("/"));
            Assert.Equal("c", "a/b/c".TokenLast("/"));
            Assert.Equal("b/c", "a/b/c".TokenAfterFirst("/"));
            Assert.Equal("a/b", "a/b/c".TokenBeforeLast("/"));
            Assert.Equal("x", "pre{x}post".TokenBetween());
            // "b" splits "A-B-C" at the "B", so separators match without regard to case: "A-" and
            // "-C".
            Assert.Equal("-C", "A-B-C".Token(2, "b"));
            Assert.Equal(new[] { "a", "b" }, "a  b".Tokens());
            Assert.Equal(@"\\server\share", @"\\server\share\dir\file".ToUNC());
            // The text is split into lines, then each line into words: the first row of "1 2\r\n3"
            // is "1","2".
            Assert.Equal(new[] { "1", "2" }, "1 2\r\n3".SliceAndDice()[0]);
        }

        [Fact]
        public void GetUpdateIntervalClampsTheRegistryValue()
        {
            // Values are kept within 10000 to 9900000: 500 gives 10000, 99999999 gives 9900000;
            // empty or non-numeric text gives the default passed in.
            TestSupport.SetAgentValue("UpdateInterval", "500");
            Assert.Equal(10000, RegistrySettings.GetUpdateInterval(60000));
            TestSupport.SetAgentValue("UpdateInterval", "99999999");
            Assert.Equal(9900000, RegistrySettings.GetUpdateInterval(60000));
            TestSupport.SetAgentValue("UpdateInterval", "120000");
            Assert.Equal(120000, RegistrySettings.GetUpdateInterval(60000));
            TestSupport.SetAgentValue("UpdateInterval", "");
            Assert.Equal(60000, RegistrySettings.GetUpdateInterval(60000));
            TestSupport.SetAgentValue("UpdateInterval", "soon");
            Assert.Equal(60000, RegistrySettings.GetUpdateInterval(60000));
        }

        [Fact]
        public void DisablePasswordChangeIsStoredAsADword()
        {
            RegistrySettings.DisablePasswordChange = 1;

            using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\NetLogon\Parameters"))
            {
                Assert.Equal(Microsoft.Win32.RegistryValueKind.DWord, key.GetValueKind("DisablePasswordChange"));
            }
            Assert.Equal(1, RegistrySettings.DisablePasswordChange);
        }

        [Fact]
        public void WithoutAManagerAddressReportsAndPingsGiveUp()
        {
            TestSupport.SetAgentValue("serverip", "");
            TestSupport.SetAgentValue("jieyunvmevent", "");
            Manager.IP = null;
            var report = new AgentInfo { Message = new Message { action = "GetState", status = "Success" } };

            // Both calls run on tasks so that one that never gives up fails the test after 30
            // seconds instead of hanging it.
            var updated = System.Threading.Tasks.Task.Run(() => Manager.updateState(report, 1));
            var pinged = System.Threading.Tasks.Task.Run(() => Manager.ping(1));

            Assert.True(updated.Wait(30000) && pinged.Wait(30000), "a report or a ping did not give up");
            Assert.False(updated.Result);
            Assert.False(pinged.Result);
        }

        [Fact]
        public void RestarterTaskSucceedsWhenTheNamedProcessEnds()
        {
            // A copy of sleep under a unique name lets RestarterTask find only this process by
            // name.
            var name = "tsleep" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var sleeper = Path.Combine(TestSupport.NewTempDir(), name);
            File.Copy("/bin/sleep", sleeper);
            TestSupport.Run("chmod", "+x " + sleeper);
            using (var process = TestSupport.Start(sleeper, "60"))
            {
                var task = new RestarterTask { ProcessName = name };
                task.Go(null);

                Assert.True(process.WaitForExit(10000));
                Assert.Equal(WorkTaskStatus.Success, task.GoResult);
            }
        }

        [Fact]
        public void CLogMasksEveryRegisteredSecret()
        {
            CLog.ToScrub("s3cret!");
            CLog.ToScrub("hunter2");
            var result = new AgentRunResult { stdOut = "user s3cret! and hunter2", stdErr = "bad s3cret!" };

            result.Scrub();

            // Both secrets are seven characters long, so these asserts cannot tell a fixed mask
            // from one of the secret's length.
            Assert.Equal("user ******* and *******", result.stdOut);
            Assert.Equal("bad *******", result.stdErr);
            Assert.Equal("nothing", CLog.Scrub("nothing"));
        }

        [Fact]
        public void AgentRunResultOutputPutsTheErrorFirst()
        {
            Assert.Equal("out", new AgentRunResult { stdOut = "out" }.Output());
            Assert.Equal("err", new AgentRunResult { stdErr = "err" }.Output());
            // With both streams set, the error comes first, then a newline, then the output.
            Assert.Equal("err" + Environment.NewLine + "out", new AgentRunResult { stdOut = "out", stdErr = "err" }.Output());
            Assert.False(new AgentRunResult().HasOutput());
        }

        [Fact]
        public void DomainerTaskBuildsVdiPrepareOptionsAndRunsOnlyWhenComplete()
        {
            var join = new DomainerTask { Mode = DomainerMode.JoinDomain, Name = "corp\"x", AdminName = "admin", Password = "pw", EnableFastRefresh = true };
            var rename = new DomainerTask { Mode = DomainerMode.SetComputerName, Name = "desk01", Rearm = true, ForceReboot = true };

            // A quote in a name is doubled ("corp\"x" becomes "corp""x"), and an empty org unit
            // leaves "" followed by two spaces.
            Assert.Equal("--action JoinDomain --domain \"corp\"\"x\" --admin \"admin\" --password \"pw\" --orgunit \"\"  --FastRefresh", join.Options);
            // A missing admin and password are written as the word null.
            Assert.Equal("--action SetComputerName --computername \"desk01\" --admin null --password null --rearm --forcereboot", rename.Options);
            Assert.Equal("--action JoinWorkgroup --workgroupname \"WG\"", new DomainerTask { Mode = DomainerMode.JoinWorkgroup, Name = "WG" }.Options);
            Assert.True(join.WillRun());
            Assert.True(rename.WillRun());
            // JoinDomain without a password, or JoinWorkgroup without a name, does not run.
            Assert.False(new DomainerTask { Mode = DomainerMode.JoinDomain, Name = "corp", AdminName = "admin" }.WillRun());
            Assert.False(new DomainerTask { Mode = DomainerMode.JoinWorkgroup }.WillRun());
        }

        [Fact]
        public void IpConfigIsCheckedAgainstTheLastOneAndAnEmptyOneIsRefused()
        {
            const string config = "{\"ip\":\"10.0.0.5\",\"subnetmask\":\"255.255.255.0\",\"mode\":\"STATIC\"}";

            Assert.False(IPUtils.SetNetworkAdapter(""));
            // checkIPConfig compares with the config last applied by SetNetworkAdapter; null
            // always matches, "{}" does not.
            Assert.False(IPUtils.checkIPConfig(config));
            IPUtils.SetNetworkAdapter(config);
            Assert.True(IPUtils.checkIPConfig(config));
            Assert.True(IPUtils.checkIPConfig(null));
            Assert.False(IPUtils.checkIPConfig("{}"));
        }

        [Fact]
        public void RunKillsACommandAtItsTimeoutAndAnswersNullWhenItCannotStart()
        {
            var timedOut = Helper.Run("sleep", "20", null, null, null, null, 500, "cmd-1", null, false);
            var finished = Helper.Run("sh", "-c \"cat; exit 4\"", null, null, "from stdin", new CLog(), 10000, "cmd-2", null, false);

            // A command killed at its timeout, here 500 ms against a 20 s sleep, ends with
            // int.MinValue and an Error.
            Assert.Equal(int.MinValue, timedOut.exitCode);
            Assert.NotNull(timedOut.Error);
            Assert.Equal(4, finished.exitCode);
            Assert.Equal("from stdin", finished.stdOut);
            Assert.Equal("cmd-2", finished.commandId);
            // A program that cannot start gives null rather than a result.
            Assert.Null(Helper.Run(Path.Combine(TestSupport.NewTempDir(), "missing"), null));
        }
    }
}
