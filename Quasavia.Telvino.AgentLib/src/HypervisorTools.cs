/*
 * Detects which hypervisor guest tooling is present and reads named values that the hypervisor
 * exposes to this machine, keeping them in a shared static cache. Get drives everything. While
 * Hypervisor is Unknown it calls GetHypervisorToolsCommand, which records the hypervisor kind and,
 * for command-line tools, the executable and an argument template. Get then formats that template
 * with a store prefix and the lowercased key, runs the tool and keeps the last output line.
 * Hyper-V values come through RegistrySettings and newer Xen values through XenStoreItem.
 * ClearKnownValues resets the cache and the detection together.
 */
using Quasavia.Telvino.ServiceContract;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

using Quasavia.Telvino.XenStoreAPI;

namespace Quasavia.Telvino.AgentLib
{
      public static class HypervisorTools
      {
            /// <summary>
            /// Guards KnownValues and the detection fields. Get holds it across detection and the
            /// tool call, so concurrent lookups run one at a time.
            /// </summary>
            private static readonly object SyncRoot = new Object();

            /// <summary>
            /// Maps a lowercased key to a nonempty value. An empty result is never stored and
            /// removes any older entry.
            /// </summary>
            private static readonly StringDictionary KnownValues = new StringDictionary();
            /// <summary>
            /// Unknown means detection has not run yet. Missing makes every Get throw until
            /// ClearKnownValues resets it.
            /// </summary>
            public static HyperviserType Hypervisor;
            static Log logger = Log.GetLogger("AgentLib.HypervisorTools");

            /// <summary>
            /// Holds the executable path, or the marker "xen6wmi" for the WMI-based Xen store. It
            /// is left empty for Hyper-V and PVE, which run no command.
            /// </summary>
            public static string Command;
            /// <summary>
            /// Format template in which {0} is the store prefix and {1} is the key.
            /// </summary>
            public static string BaseParameters;
            /// <summary>
            /// Passed to XenStoreItem.Read on every Xen6 lookup.
            /// </summary>
            public static string ComponentName;
            /// <summary>
            /// Set once the first lookup has logged its command line, so that line appears only
            /// once. ClearKnownValues does not reset it.
            /// </summary>
            public static bool HasReportedTools;

      /// <summary>
      /// Probes in a fixed order and stops at the first hit. The order is: Hyper-V registry signs
      /// together with a running integration component; then VMware or Xen install directories from
      /// the registry; then VMware, legacy Xen and qemu-ga under Program Files. Hyper-V signs
      /// without a running component are only remembered, and they win last, after a wait. When
      /// nothing is found it throws MissingHypervisorToolsException. It takes no lock itself; Get
      /// calls it while holding SyncRoot.
      /// </summary>
      public static void GetHypervisorToolsCommand()
      {
         

            // Clearing first empties Command, so each later IsNullOrEmpty(Command) stage runs
            // until one stage sets it. It also drops every cached value.
            ClearKnownValues();

                
          // Set when Hyper-V registry keys exist but neither integration component runs yet. It is
          // checked only after every other probe has failed.
          bool waitForPVContinueToComplete = false;

            // First check for the HyperV Metadata
            if (RegistrySettings.MicrosoftVirtualMachineAuto_Get("FullyQualifiedDomainName").NotEmpty() 
                || RegistrySettings.MicrosoftVirtualMachineAuto_Get("OSName").NotEmpty()
                  || RegistrySettings.DoesLocalMachineKeyExist("SOFTWARE\\Microsoft\\Virtual Machine\\Auto")
                  || RegistrySettings.DoesLocalMachineKeyExist("SOFTWARE\\Microsoft\\Virtual Machine\\Guest")
                  || RegistrySettings.DoesLocalMachineKeyExist("SOFTWARE\\Microsoft\\Virtual Machine\\External"))
            {


                  // vmicsvc is checked as a process and vmickvpexchange as a service; either one
                  // running counts as Hyper-V.
                  if(Helper.IsProcessRunning("vmicsvc") || Helper.IsServiceRunning("vmickvpexchange"))            
                {
                    Hypervisor = HyperviserType.HyperV;
                    return;
                } 
                else
                {
                    waitForPVContinueToComplete = true;
                }                
            }

            // Have I suppled a specific cmd
            if (string.IsNullOrEmpty(Command))
            {
                  // Check for the environment variable from a previous run
                  string val = RegistrySettings.VMwareToolsInstallPath;
                  // A nonempty VMware path skips the Xen registry branch, even when neither VMware
                  // executable exists there. Detection then goes on to the Program Files probes.
                  if (val.NotEmpty())
                  {
                        // vmtoolsd.exe is preferred; VMWareService.exe is used only when
                        // vmtoolsd.exe is absent.
                        if (File.Exists(Path.Combine(val, "vmtoolsd.exe")))
                        {
                              Hypervisor = HyperviserType.VMWare;
                              Command = Path.Combine(val, "vmtoolsd.exe");
                              BaseParameters = "--cmd \"info-get {0}{1}\"";
                        }
                              else if (File.Exists(Path.Combine(val, "VMWareService.exe")))
                        {
                              Hypervisor = HyperviserType.VMWare;
                              Command = Path.Combine(val, "VMWareService.exe");
                              BaseParameters = "--cmd \"info-get {0}{1}\"";
                        }
                  }
                  else
                  {
                        val = RegistrySettings.XenToolsInstallDir;
                        // The Halsign directory is tried only when the Xen tools directory is
                        // empty.
                        if (!val.NotEmpty())
                        {
                              val = RegistrySettings.HalsignToolsInstallDir;
                        }
                        if (val.NotEmpty())
                        {

                              string cli = Path.Combine(val, "xenstore_client.exe");
                              if (File.Exists(cli))
                              {
                                    Hypervisor = HyperviserType.XenLegacy;
                                    Command = cli;
                                    BaseParameters = "read {0}{1}";
                              }
                              else if (Quasavia.Telvino.XenStoreAPI.WmiBase.Check())
                              {
                                    Hypervisor = HyperviserType.Xen6;
                                    Command = "xen6wmi";
                                    BaseParameters = "n/a";
                              }
                        }
                  }
            }

            // Maybe the tools are not installed yet
            if (string.IsNullOrEmpty(Command))
            {
                  // Check for the VMWare install path
                  string vmw = Helper.ProgramFilePath(@"VMware\VMware Tools\vmtoolsd.exe");
                  if (vmw.NotEmpty())
                  {
                        Hypervisor = HyperviserType.VMWare;
                        Command = vmw;
                        BaseParameters = " --cmd \"info-get {0}{1}\"";
                  }
                  else
                  {
                        vmw = Helper.ProgramFilePath(@"VMware\VMware Tools\VMWareService.exe");
                        if (vmw.NotEmpty())
                        {
                              Hypervisor = HyperviserType.VMWare;
                              Command = vmw;
                              BaseParameters = "--cmd \"info-get {0}{1}\"";
                        }
                  }
            }

            // Now the Old Style Xen
            if (string.IsNullOrEmpty(Command))
            {
                  // Check for the Xen install path
                  string xen = Helper.ProgramFilePath(@"Citrix\XenTools\xenstore_client.exe");

                  if (xen.NotEmpty())
                  {
                        Hypervisor = HyperviserType.XenLegacy;
                        Command = xen;
                        BaseParameters = "read {0}{1}";
                  }
            }

            if (string.IsNullOrEmpty(Command))
            {
                  // Check for the Qemu-ga
                  string pve = Helper.ProgramFilePath(@"Qemu-ga\qemu-ga.exe");
                  // PVE returns with Command still empty. Get has no case for PVE, so its lookups
                  // end at the agent registry fallback.
                  if(pve.NotEmpty() )
                  {
                        Hypervisor = HyperviserType.PVE;
                        return;

                  }

            }

            // A nonempty Command here means a VMware or Xen tool was found.
            if (!string.IsNullOrEmpty(Command))
            {
                  return;
            }

            

            if (waitForPVContinueToComplete)
            {
               int cnt = 0;

               // Waits for a Hyper-V integration component to appear. cnt reaches 11 at most, so
               // the loop's first arguments run 1300, 2600, … 14300 ms, 85,800 ms in total, before
               // giving up.
               Helper.TakeABreak(1300,700);
               while(!Helper.IsProcessRunning("vmicsvc")
                    && !Helper.IsServiceRunning("vmickvpexchange")
                    && cnt < 11)
               {
                  Helper.TakeABreak(1300*(++cnt),700);
               }
               Helper.TakeABreak(700,500);

               // Hyper-V is chosen after the wait whether or not a component ever started.
               Hypervisor = HyperviserType.HyperV;
               return;
            }

            // If we fell through then we have no tools installed!
            Hypervisor = HyperviserType.Missing;
            System.Diagnostics.Trace.TraceWarning("Unable to find any hypervisor tool");
            // Hypervisor stays Missing, so later Get calls skip detection and throw from the
            // Missing case.
            throw new MissingHypervisorToolsException();

      }

      /// <summary>
      /// Resets the cache and the detection state under SyncRoot, so the next Get runs detection
      /// again.
      /// </summary>
      public static void ClearKnownValues()
      {
          lock (SyncRoot)
          {
              KnownValues.Clear();
              Command = string.Empty;
              BaseParameters = string.Empty;
              Hypervisor = HyperviserType.Unknown;
          }
      }


      /// <summary>
      /// Looks in the cache first, then asks the hypervisor, then, if
      /// getFromAgentKeyIfNotInHypervisorTool is true, reads the agent's own registry key. An empty
      /// key returns empty without running detection. Only MissingHypervisorToolsException escapes;
      /// any other exception is logged, and whatever ret holds at that point is returned.
      /// </summary>
      public static string Get(string key, bool getFromAgentKeyIfNotInHypervisorTool = true)
      {
          string ret = string.Empty;

          if (key.NotEmpty())
          {
              // Lowercasing makes "InstanceId" and "instanceid" share one cache entry and one
              // hypervisor path.
              key = key.ToLower();

              lock (SyncRoot)
              {
                  try
                  {

                      if (KnownValues.ContainsKey(key))
                      {
                          return KnownValues[key];
                      }

                      // Detection runs at most once per reset, because it either leaves Hypervisor
                      // at a value other than Unknown or throws.
                      if (Hypervisor == HyperviserType.Unknown)
                      {
                          GetHypervisorToolsCommand();
                          if (Command.NotEmpty())
                          {
                              logger.Info("hv cm = " + Command.AsString());
                          }
                          if (BaseParameters.NotEmpty())
                          {
                              logger.Info("hv bp = " + BaseParameters.AsString());
                          }

                      }
                      
                      switch (Hypervisor)
                      {
                          case HyperviserType.XenLegacy:
                              
                              // With the legacy Xen template this gives "read vm-data/<key>", for
                              // example "read vm-data/instanceid".
                              string xencmdLine = string.Format(BaseParameters, "vm-data/", key);
                              
                              if(!HasReportedTools)
                              {
                                  logger.Info("hv xenlegacy = " + xencmdLine.AsString());
                                  HasReportedTools = true;
                              }
                              
                              // Only exit code 0 is accepted, and the value is the last piece of
                              // stdOut split on newlines. A failed run leaves ret empty for the
                              // registry fallback.
                              AgentRunResult xenRes = Helper.Run(Command, xencmdLine);
                              
                              if (xenRes != null)
                              {
                                  if (xenRes.exitCode == 0)
                                  {
                                      ret = Blender.TokenLast(xenRes.stdOut, Environment.NewLine);
                                  }
                              }
                              break;
                          case HyperviserType.VMWare:
                              
                              // Gives --cmd "info-get guestinfo.telvino.<key>" for the VMware
                              // tool.
                              string vmwCmdLine = string.Format(BaseParameters, "guestinfo.telvino.", key);
                              
                              if(!HasReportedTools)
                              {
                                  logger.Info("hv vmware = " + vmwCmdLine.AsString());
                                  HasReportedTools = true;

                              }
                             

                              AgentRunResult vmwareRes = Helper.Run(Command, vmwCmdLine);
                              if (vmwareRes != null && vmwareRes.exitCode == 0)
                              {
                                  ret = Blender.TokenLast(vmwareRes.stdOut, Environment.NewLine);
                              }
                              break;
                          case HyperviserType.HyperV:
                              if(!HasReportedTools)
                              {
                                  logger.Info("hv hyperv");
                                   HasReportedTools = true;
                              }
                               // Hyper-V values are read through RegistrySettings, with no
                               // external command.
                               ret = RegistrySettings.MicrosoftVirtualMachineExternal_Get(key);
                             
                              break;
                          case HyperviserType.Xen6:
                              // Xen6 uses the same "vm-data/" prefix as legacy Xen but reads
                              // through XenStoreItem.
                              string name = "vm-data/" + key;
                              if(!HasReportedTools)
                              {
                                  logger.Info("hv xen6 = " + name.AsString());

                                  HasReportedTools = true;                              
                                  
                              }
                              ret = XenStoreItem.Read(ComponentName, name);
                              break;
                          case HyperviserType.Missing:
                              throw new MissingHypervisorToolsException();
                      }

                      // A hypervisor-supplied instanceid overwrites the agent registry copy only
                      // when a different, nonempty copy already exists. An empty copy stays empty.
                      if(Hypervisor != HyperviserType.Missing && key == "instanceid" && ret.NotEmpty())
                      {
                          string existing = RegistrySettings.TelvinoAgent_Get(key);
                          
                          if(existing.NotEmpty())
                          {
                              if(existing != ret)
                              {
                                  RegistrySettings.TelvinoAgent_Set(key, ret);
                              }
                          }
                      }


                      // The fallback value is cached like a hypervisor value, so later calls
                      // return it without asking the hypervisor again.
                      if (string.IsNullOrEmpty(ret))
                      {
                          if (getFromAgentKeyIfNotInHypervisorTool)
                          {
                              ret = RegistrySettings.TelvinoAgent_Get(key);
                          }
                      }

                      // Keeps the cache equal to the latest answer: a nonempty value is stored or
                      // replaced, and an empty answer evicts the key.
                      if (ret.NotEmpty())
                      {
                          if (!KnownValues.ContainsKey(key))
                          {
                              KnownValues.Add(key, ret);
                          }
                          else
                          {
                              KnownValues[key] = ret;
                          }
                      }
                      else if (KnownValues.ContainsKey(key))
                      {
                          KnownValues.Remove(key);
                      }

                      if (ret.NotEmpty())
                      {
                          logger.Info("hv key= " + key.AsString() + ", ret= " + ret.AsString());
                      }
                      else
                      {
                          logger.Info("hv key= " + key.AsString() + ", ret= empty ");
                      }

                  }
                  catch (MissingHypervisorToolsException)
                  {
                      // Rethrown so that callers can tell missing tooling apart from a failed
                      // read, which the next handler only logs.
                      throw;
                  }
                  catch (Exception ex)
                  {

                      Helper.LogError("HypervistorTools.Get", ex);
                  }
              }
          }
          return ret;
      }
      
    }
}
