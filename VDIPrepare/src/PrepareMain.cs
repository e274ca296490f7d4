/*
 * Runs one preparation action on a Windows desktop image, chosen from the command line, and
 * reports the outcome through the process exit code. Arguments are trimmed and parsed into the
 * shared Options. A single switch then dispatches to the VDIPrepare, Sysprep or IPUtils helpers,
 * and each helper's integer return code picks the exit code: 0 for success and values in the 5000s
 * for specific outcomes. Progress is written to a log file through Util, while failure messages go
 * to the console.
 */
using CommandLine;
using Selvidex.Telvino.VDIPrepare;
using System;


namespace Selvidex.Telvino.VDIPrepare
{
    class PrepareMain
    {
        /// <summary>
        /// Filled by the parser in Main and read by each handled action; being public static, it
        /// keeps the last parsed values for the life of the process.
        /// </summary>
        public static VDIPrepareOptions Options;


        /// <summary>
        /// Any exception thrown here is logged and ends the run with exit code 1.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                // Each non-null argument is trimmed in place so stray whitespace around values
                // does not reach the parser; a null array or null entries are left as they are.
                if (args != null)
                {
                    for( int i = 0, len =  args.Length; i < len; i++)
                    {
                        if( args[i] != null)
                        {
                            args[i] = args[i].Trim();
                        }
                    }
                }

                Options = new VDIPrepareOptions();
                // These settings send parser diagnostics to standard error and match option names
                // regardless of case, so an option given in upper case still binds to the same
                // property.
                var settings = new CommandLineParserSettings(Console.Error, false);
                settings.CaseSensitive = false;
                var parser = new CommandLineParser(settings);

                // On a parse failure the process ends at once with code 1 through
                // Environment.Exit, so no action runs.
                if (!parser.ParseArguments(args, Options))
                {
                    Util.logMessageToFile("Command line parser error. exiting... ");
                    Environment.Exit(1);
                }
                
                Util.logMessageToFile("Option: " + Options.Action);
                switch (Options.Action)
                {
                    case PrepareAction.VDIPrepare:
                        // Domain membership is read once before any change, and the branches below
                        // use this value rather than checking again after the unjoin.
                        bool inDomain = Util.IsInDomain();

                        Util.logMessageToFile("Setting direct RDP access");
                        // Direct RDP is set up first; its return code is only logged and never
                        // affects the exit code.
                        int directRDPResult = VDIPrepare.directRDP();
                        Util.logMessageToFile("Direct RDP return code " + directRDPResult);
                        int result;
                        //unjoin if injoined already
                        if (!string.IsNullOrEmpty(Options.AdminName))
                        {
                            // With an admin name, a joined image is unjoined with those
                            // credentials and then renamed, while an image outside a domain is
                            // only renamed.
                            if (inDomain)
                            {
                                result = VDIPrepare.unjoinDomain(Options.AdminName, Options.Password);
                                if (result == 0)
                                {
                                    string computerName = Options.ComputerName;
                                    // A name is replaced when it is empty or longer than 15
                                    // characters, so a 16-character name is logged and swapped for
                                    // one from VDIPrepare.computername(); the two branches below
                                    // apply the same rule.
                                    if (string.IsNullOrEmpty(computerName) || computerName.Length > 15)
                                    {
                                        Util.logMessageToFile("Received invalid computer name: " + computerName);
                                        computerName = VDIPrepare.computername();
                                        Util.logMessageToFile("Generated new computer name: " + computerName);
                                    }

                                    // The rename passes no credentials and true as its last
                                    // argument, where SetComputerName passes Options.forceReboot;
                                    // its result replaces the unjoin result that is checked below.
                                    result = VDIPrepare.renameComputer(null, null, computerName, true);
                                }
                            }
                            else
                            {
                                Util.logMessageToFile("Not in domain. Unjoin is not required. Proceed with join workgroup");
                                string computerName = Options.ComputerName;
                                if (string.IsNullOrEmpty(computerName) || computerName.Length > 15)
                                {
                                    Util.logMessageToFile("Received invalid computer name: " + computerName);
                                    computerName = VDIPrepare.computername();
                                    Util.logMessageToFile("Generated new computer name: " + computerName);
                                }

                                result = VDIPrepare.renameComputer(null, null, computerName, true);
                            }
                        }
                        else
                        {
                            // Without an admin name a domain-joined image cannot be unjoined, so
                            // this branch sets 5006 and breaks out of the switch, skipping the
                            // workgroup join and the result check.
                            if (inDomain)
                            {
                                Console.WriteLine("Grid is in workgroup mode but image is in domain. Remove the working image from domain to proceed");
                                Environment.ExitCode = 5006;
                                break;
                            }
                            else
                            {
                                string computerName = Options.ComputerName;
                                if (string.IsNullOrEmpty(computerName) || computerName.Length > 15)
                                {
                                    Util.logMessageToFile("Received invalid computer name: " + computerName);
                                    computerName = VDIPrepare.computername();
                                    Util.logMessageToFile("Generated new computer name: " + computerName);
                                }

                                result = VDIPrepare.renameComputer(null, null, computerName, true);
                            }
                        }
                        
                        // A rename result of 5009 is treated the same as 0, so the workgroup join
                        // still runs; if the unjoin failed, result still holds the unjoin code
                        // because the rename never ran.
                        if (result == 0 || result == 5009)
                        {
                            //Join workgroup
                            var joinWorkgroupResult = VDIPrepare.joinWorkgroup(string.IsNullOrEmpty(Options.WorkgroupName) ? "WORKGROUP" : Options.WorkgroupName);
                            // An empty workgroup option falls back to the name WORKGROUP, and only
                            // the join result decides between exit code 0 and 5003.
                            if (joinWorkgroupResult == 0)
                            {
                                Environment.ExitCode = 0;
                            }
                            else
                            {
                                Environment.ExitCode = 5003;
                                Console.WriteLine("Join workgroup failed with error code " + joinWorkgroupResult + " " + Util.getErrorMessage(joinWorkgroupResult));
                            }
                        }
                        else
                        {
                            // Reached when the unjoin or the rename returned anything other than 0
                            // or 5009.
                            Environment.ExitCode = 5002;
                            Console.WriteLine("Domain unjoin failed with error code " + result + " " + Util.getErrorMessage(result));
                        }
                        break;
                    case PrepareAction.SysPrep:
                        Util.logMessageToFile("Setting direct RDP access");
                        // Sysprep runs after the same direct RDP setup as the first action; this
                        // branch sets no exit code itself, so the run ends with 0 unless an
                        // exception is thrown.
                        int directRDPResult1 = VDIPrepare.directRDP();
                        Util.logMessageToFile("Direct RDP return code " + directRDPResult1);
                        Sysprep.sysprep(Options.CopyProfile,Options.ProductKey);
                        break;
                    case PrepareAction.JoinDomain:
                        var joinDomainResult = VDIPrepare.joinDomain(Options.DomainName, Options.AdminName, Options.Password, Options.OrgUnit);
                        // Return code 1355 gets exactly one retry after a ten-second pause; any
                        // other failure, or 1355 again on the retry, falls through to the exit
                        // code check.
                        if (joinDomainResult == 1355)
                        {
                            Util.logMessageToFile("Join domain return code " + joinDomainResult);
                            try
                            {
                                System.Threading.Thread.Sleep(10000);
                            }
                            catch (Exception e)
                            {
                                Util.logMessageToFile(e.Message);
                                Util.logMessageToFile(e.StackTrace);
                            }
                            Util.logMessageToFile("Trying again ... ");
                            joinDomainResult = VDIPrepare.joinDomain(Options.DomainName, Options.AdminName, Options.Password, Options.OrgUnit);
                        }
                        Util.logMessageToFile("Join domain return code " + joinDomainResult);
                        if (joinDomainResult == 0)
                        {
                            // After a successful join, the fast refresh option decides which
                            // password change helper runs; a failure in either helper is only
                            // logged and the exit code stays 0.
                            if (Options.EnableFastRefresh)
                            {
                                int passwordChangeResult = VDIPrepare.disablePasswordChange();
                                if (passwordChangeResult == 0)
                                {
                                    Util.logMessageToFile("Enabled fast refresh");
                                }
                                else
                                {
                                    Util.logMessageToFile("Unable to enable fast refresh");
                                }
                            }
                            else
                            {
                                int passwordChangeResult = VDIPrepare.enablePasswordChange();
                                if (passwordChangeResult == 0)
                                {
                                    Util.logMessageToFile("Not a fast refresh desktop. Password change allowed");
                                }
                                else
                                {
                                    Util.logMessageToFile("Unable to set enable password change registry");
                                }
                            }
                            // The prepare status is recorded as joineddomain only after a
                            // successful join.
                            VDIPrepare.updatePrepareStatus("joineddomain");
                            Environment.ExitCode = 0;
                        }
                        else
                        {
                            Environment.ExitCode = 5001;
                            Console.WriteLine("Domain join failed with error code " + joinDomainResult + " reason(if available) " + Util.getErrorMessage(joinDomainResult));

                        }
                        break;
                    case PrepareAction.JoinWorkgroup:
                        // This action calls the unjoin with the given credentials without checking
                        // domain membership first, and joins a workgroup only if the unjoin
                        // returns 0.
                        var unjoinResult = VDIPrepare.unjoinDomain(Options.AdminName, Options.Password);

                        Util.logMessageToFile("Unjoin domain return code " + unjoinResult);
                        if (unjoinResult == 0)
                        {
                            
                            var workgroupResult = VDIPrepare.joinWorkgroup(string.IsNullOrEmpty(Options.WorkgroupName) ? "WORKGROUP" : Options.WorkgroupName);
                            if (workgroupResult == 0)
                            {
                                Environment.ExitCode = 0;
                            }
                            else
                            {
                                Environment.ExitCode = 5003;
                                Console.WriteLine("Join workgroup failed with error code " + workgroupResult + " " + Util.getErrorMessage(workgroupResult));
                            }
                        }
                        else
                        {
                            Environment.ExitCode = 5002;
                            Console.WriteLine("Domain unjoin failed with error code " + unjoinResult + " " + Util.getErrorMessage(unjoinResult));
                        }
                        break;
                    case PrepareAction.SetComputerName:
                        // Group policy is refreshed before the rename, and policies are updated
                        // only when gpupdate starts.
                        if (VDIPrepare.startGpupdate())
                        {
                            VDIPrepare.updatePolicies();
                        }
                        
                        Util.logMessageToFile("SetComputerName forceReboot " + Options.forceReboot);
                        // Unlike the first action, this rename passes the admin credentials and
                        // the forceReboot option.
                        int renameResult = VDIPrepare.renameComputer(Options.AdminName, Options.Password, Options.ComputerName, Options.forceReboot);
                        // Both 0 and 5009 count as success and are passed through as the exit
                        // code; any other result gives 5004.
                        if (renameResult == 0 || renameResult == 5009)
                        {
                            if (Options.Rearm)
                            {
                                // When no rearms remain, activation is tried and the count is read
                                // again; rearm then runs whatever the count is, and only warnings
                                // are logged if it is still 0 or less.
                                int leftResetCount = Util.rearmCount();
                                Util.logMessageToFile("Remaining rearm count: " + leftResetCount);
                                if (leftResetCount <= 0)
                                {
                                    VDIPrepare.activate();
                                    leftResetCount = Util.rearmCount();
                                    Util.logMessageToFile("Remaining rearm count after activation: " + leftResetCount);
                                    if (leftResetCount <= 0)
                                    {
                                        Util.logMessageToFile("Warning: Rearm is likely to fail if rearm count is less than 1 resulting duplicate CMID ");
                                        Util.logMessageToFile("Fix: KMS server should be in a state to activate KMS client");
                                        Util.logMessageToFile("Fix: slmgr /ato should activate KMS client or remaining rearm count before activation should be greater than 0");
                                    }
                                }
                                VDIPrepare.rearm();
                                if (renameResult == 0)
                                {
                                    Environment.ExitCode = 0;
                                }
                                if (renameResult == 5009)
                                {
                                    Environment.ExitCode = 5009;
                                }
                            }
                            else
                            {
                                // Without rearm, the rename result is passed through unchanged as
                                // the exit code.
                                if (renameResult == 0 || renameResult == 5009)
                                {
                                    if (renameResult == 0)
                                    {
                                        Environment.ExitCode = 0;
                                    }
                                    if (renameResult == 5009)
                                    {
                                        Environment.ExitCode = 5009;
                                    }

                                }

                            }
                        }
                        else
                        {
                            Environment.ExitCode = 5004;
                            Console.WriteLine("Rename computer failed with error code " + renameResult);

                        }
                        
                        break;
                    case PrepareAction.SetStaticIP:
                        // The static IP action does not set an exit code, so it exits with 0
                        // unless an exception is caught.
                        Quasavia.Telvino.TelvinoAgent.Common.IPUtils.SetNetworkAdapter(Options.ipconfig);
                        break;
                    default:
                        // An action value that is not handled is thrown here and logged by the
                        // catch below, which fails the run.
                        throw new ArgumentOutOfRangeException();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing or from any action end up here and set exit code 1,
                // replacing any code an action had already set.
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
                Environment.ExitCode = 1;
            }
        }
    }
}
