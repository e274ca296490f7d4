/*
 * Prepares a Windows image for sysprep: it picks an answer-file template for the detected OS
 * version, fills the template's placeholders from values read on this machine, writes the result
 * where sysprep reads it, then runs sysprep.exe and a shutdown. sysprep() is the entry point. It
 * maps getOSType's result to sysprepWinXP or sysprepWin7 and passes the folder holding the
 * template, checking the custom folder before the standard one. Those two methods write the
 * desktop prefix to the registry and build the answer file through generateWinXPAnswerFile or
 * generateWin7AnswerFile, which both draw on getPrepareValues; if that step fails, they end the
 * process with an exit code. The Win7 path first removes profile-list entries whose folders no
 * longer exist, and startSysprep lets a registry value suppress the run so that only the answer
 * file is produced.
 */
using System;
using System.IO;
using System.Text;
using System.Management;



/* Class to handle sysprep, this is called from VDIPrepare class*/
namespace Selvidex.Telvino.VDIPrepare
{
	/// <summary>
	/// All members are static and nothing is kept between calls, so each getter reads the
	/// environment, the registry or WMI again every time it is called.
	/// </summary>
	class Sysprep //this is the main entry for other classes to call sysprep (XP/Win7/Win8) and shut down the system
	{
		/// <summary>
		/// Templates are located by plain concatenation with a folder path, so these names must
		/// match the files on disk exactly.
		/// </summary>
		public const String SYSPREP_XP_TEMPLATE = "SysPrepWinXP.template.inf";
		/// <summary>
		/// Shared by the Win7 and Win8/8.1 branches of sysprep(), both of which fill it through
		/// generateWin7AnswerFile.
		/// </summary>
		public const String SYSPREP_7_TEMPLATE = "SysPrepWin7.template.xml";

		/***************************************************************************
		 * To get timezone on image 
		 * return: timezone name
		 * date: May 2014
		 **************************************************************************/
		private static String getTimezone()
		{
			Util.logMessageToFile("Getting time zone");
			// Fallback kept only when reading TimeZoneInfo.Local throws, so getPrepareValues still
			// receives a non-empty zone id in that case.
			String result = "Pacific Standard Time";
			try
			{
				TimeZoneInfo tz = TimeZoneInfo.Local;
				if(tz != null)
				{
                    // Id is the zone's key under Time Zones, for example "Eastern Standard Time",
                    // whatever the display language. The answer file and the registry lookup both
                    // use that form.
                    result = tz.Id;
                    Util.logMessageToFile("Current time zone is " + result);
				}
			}
			catch(Exception ex)
			{
                Util.logMessageToFile("Error: Unable to fetch time zone, using default time zone pacific standard time");
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
			}
			return result;
		}

        /***************************************************************************
        * Returns the xx index based on the input of timezone value
        * return: timezone index (005 eastern standard)
        * date: May 2014
        **************************************************************************/
        private static String getTimezoneCode(String timezone)
        {

            String regKey = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Time Zones\\" + timezone;
            String regValue = "Index";
            // Empty is returned when the lookup throws, the value is not an integer, or the value
            // is -1; generateWinXPAnswerFile then replaces $TimeZone with that empty text.
            String result = "";
            if(timezone != null)
            {
                try
                {
                    Util.logMessageToFile("Looking for " + regKey + regValue);
                    String code = Util.readRegistry(regKey, regValue);
                    Util.logMessageToFile("code" + code);
                    try
                    {
                        // Convert.ToInt32 returns 0 for a null string, so if readRegistry returns
                        // null the result is "000"; text that is not numeric throws instead and
                        // leaves result empty.
                        int index = Convert.ToInt32(code);
                        if (index == -1)
                        {
                            result = "";
                        }
                        else
                        {
                            // Pads to three digits; for example, Index 35 becomes "035" and Index
                            // 4 becomes "004".
                            result = string.Format("{0:000}", index);
                        }
                    }
                    catch(Exception ex)
                    {
                        Util.logMessageToFile(ex.Message);
                        Util.logMessageToFile(ex.StackTrace);
                    }
                }
                catch (Exception ex)
                {
                    Util.logMessageToFile(ex.Message);
                    Util.logMessageToFile(ex.StackTrace);
                }
            }
            return result;
        }

		/***************************************************************************
		 * Check the processor architecture 
		 * return: processor architecture
		 * date: June 2014
		 **************************************************************************/
		private static String getProcessorArchitecture()
		{
            // The value is passed on unchanged, for example "AMD64" or "x86", and
            // generateWin7AnswerFile writes it in place of $SystemArchitecture.
            return Util.getEnvironmentVariable("PROCESSOR_ARCHITECTURE");
		}

		/***************************************************************************
		 * Returns the local admin name.
		 * return: administrator
		 * date: June 2014
		 **************************************************************************/
		private static String getLocalAdmin()
		{
			// Returned unchanged when the machine name is empty, WMI fails, or no account's SID
			// ends in -500.
			String adminName = "Administrator";
			try
			{
				String machineName = Environment.MachineName;
                if (machineName != null && machineName.Length > 0)
				{
					 // The built-in administrator keeps relative id 500 even after a rename, so
					 // the query matches on SID rather than on name; requiring domain to equal the
					 // machine name limits the search to local accounts.
					 ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_UserAccount where SID like '%500' and domain='" + machineName + "'");
					 foreach (ManagementObject mObject in searcher.Get()) 
					 {
						try
						{
							String SID = mObject.GetPropertyValue("SID").ToString();
							// The WQL pattern '%500' also matches SIDs ending in, say, -1500, so
							// the dash is checked here; the first exact match ends the loop.
							if (SID != null && SID.Length > 0 && SID.EndsWith("-500", StringComparison.OrdinalIgnoreCase))
							{
								adminName = mObject.GetPropertyValue("Name").ToString();
                                Util.logMessageToFile("Local administrator is " + adminName);
								break;
							}
						}
						catch(Exception ex)
						{
							// A failure on one account, such as a null property making ToString
							// throw, is logged and the loop moves on to the next account.
							Util.logMessageToFile(ex.Message);
							Util.logMessageToFile("Error: Get local admin name " + ex.StackTrace);
						}
					 }
				}
			}
			catch(Exception ex)
			{
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
			}
			return adminName;
		}

		/***************************************************************************
		 * Returns local administrator status. is it enabled or disabled
		 * return: true/false
		 * date: June 2014
		 **************************************************************************/
		private static bool isLocalAdminEnabled()
		{
			// Stays false unless a -500 account reports Disabled as false, so any WMI failure
			// counts as disabled.
			bool localAdmin = false;
			try
			{
				String machineName = Environment.MachineName;
                if (machineName != null && machineName.Length > 0)
				{
					 ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * from Win32_UserAccount where SID like '%500' and domain='" + machineName + "'");
					 foreach (ManagementObject mObject in searcher.Get()) 
					 {
						try
						{
							String SID = mObject.GetPropertyValue("SID").ToString();
							if (SID != null && SID.Length > 0 && SID.EndsWith("-500", StringComparison.OrdinalIgnoreCase))
							{
								String disabled = mObject.GetPropertyValue("Disabled").ToString();
								// WMI's boolean renders as "True" or "False" through ToString,
								// which is why the comparison ignores case.
								if (String.Equals(disabled, "false", StringComparison.OrdinalIgnoreCase))
								{
									localAdmin = true;
								}
							}
						}
						catch(Exception ex)
						{
							Util.logMessageToFile(ex.Message);
							Util.logMessageToFile("Error: Get local admin name " + ex.StackTrace);
						}
					 }
				}
			}
			catch(Exception ex)
			{
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
			}
			if(localAdmin)
			{
                Util.logMessageToFile("Local administrator account is enabled. ");
			}
			else
			{
                Util.logMessageToFile("Local administrator account is disabled");  
			}
			return localAdmin;
		}

		/***************************************************************************
		 * Gets the time zone, processor architecture and other values
		 * return: PrepareValue class
		 * date: May 2014
		 **************************************************************************/
		public static PrepareValues getPrepareValues()
		{
			// Time zone and architecture are set only when non-empty; otherwise they are left as
			// PrepareValues holds them.
			PrepareValues result = new PrepareValues();
			//time zone 
			String timezone = getTimezone();
			Util.logMessageToFile("Fetched timezone: " + timezone);
			if(timezone != null && timezone.Length > 0)
			{
				result.setTimeZone(timezone);
			}
            
			//processor architecture
			String processor = getProcessorArchitecture();
			Util.logMessageToFile("Fetched processor architecture: " + processor);
			if(processor != null && processor.Length > 0)
			{
				result.setProcessorType(processor);
			}

			//local admin 
			bool adminEnabled = isLocalAdminEnabled();
			Util.logMessageToFile("Is local admin account enabled?: " + adminEnabled);
			// When the account is disabled, the local-admin value becomes "", and replacing
			// $LocalAdminEnable with it removes the placeholder without adding any command.
			if (adminEnabled)
			{
				StringBuilder localAdmin = new StringBuilder();
				String name = getLocalAdmin();
				// If the name comes back empty, setLocalAdmin is not called at all for an enabled
				// administrator.
				if (name != null && name.Length > 0)
				{
					// Builds an answer-file command that re-enables the built-in administrator
					// with net user /active:yes. The wcm: prefix must be declared in the template
					// around $LocalAdminEnable, and Order 2 must not clash with another
					// synchronous command in the same template section.
					localAdmin.Append("<RunSynchronousCommand wcm:action=\"add\">");
					localAdmin.Append("<Order>2</Order>");
					localAdmin.Append("<Path>net user " + name + " /active:yes</Path>");
					localAdmin.Append("</RunSynchronousCommand>");
					result.setLocalAdmin(localAdmin.ToString());
				}
			}
			else
			{
				result.setLocalAdmin("");
			}
			return result;
		}

		/***************************************************************************
		 * To get windows os type: return win8/win81/win7/winxp
		 * date: June 2014
		 **************************************************************************/
		public static String getOSType()
		{
			//get os type here
			String osVersion = Util.readRegistry(@"Software\Microsoft\Windows NT\CurrentVersion", "CurrentVersion");
			// Any other CurrentVersion value, such as "6.0" or "5.2", leaves this empty, and
			// sysprep() then matches no branch.
			String result = "";
			if (osVersion != null)
			{
				if (osVersion.Equals("6.1"))
				{
					result = "win7";
				}
				if (osVersion.Equals("6.2"))
				{
					result = "win8";
				}
				if (osVersion.Equals("6.3"))
				{
					result = "win81";
				}
                if (osVersion.Equals("5.1"))
                {
                    result = "winxp";
                }
            }
            return result;
        }

        /***************************************************************************
        * To generate winxp answer file (actually just copy entire sysprep folder to c:\sysprep)
        * return: 0 (success) or -1 (error)
        * date: may 2014
        **************************************************************************/
        public static int generateWinXPAnswerFile(String sysprepTemplate, bool copyProfile, String productKey)
        {
            // Stays "" if the template cannot be read; the folder copy below still runs, but the
            // result stays -1.
            String sysprepString = "";
            // Set to 0 only after the folder copy succeeds with non-empty answer text; every other
            // path, including a thrown exception, returns -1.
            int result = -1;
            try
            {
                Util.logMessageToFile("Generate xp answer file");
                //1. read the template file
                sysprepString = Util.readFile(sysprepTemplate);
                if (sysprepString != null && sysprepString.Length > 0)
                {
                    PrepareValues values = getPrepareValues();
                    if (values != null)
                    {
						//set timezone value
						if (values.getTimeZone() != null && values.getTimeZone().Length > 0)
						{
							String timezoneCode = getTimezoneCode(values.getTimeZone());
							// XP's sysprep.inf expects the numeric zone index rather than the zone
							// name, so the name is translated first; if the index cannot be read,
							// the replacement is empty.
							sysprepString = sysprepString.Replace("$TimeZone", timezoneCode); 
						}
						else
						{
							Util.logMessageToFile("Unable to get system time zone. Failed to generate answer file");
						}
                        // The XP template takes 1 or 0 here, while the Win7 XML takes true or
                        // false.
                        if (copyProfile)
                        {
                            sysprepString = sysprepString.Replace("$CopyProfile", "1");
                        }
                        else
                        {
                            sysprepString = sysprepString.Replace("$CopyProfile", "0");
                        }
                        //product key xp
                        if (productKey != null && productKey.Length > 0)
                        {
                            sysprepString = sysprepString.Replace("$ProductKey", productKey);
                        }
                        else
                        {
                            Util.logMessageToFile("Product key is null or empty. Prepare will fail without a valid product key");
                        }
                        

                    }
                    else
                    {
                        Util.logMessageToFile("Sysprep template is null or empty");

                    }   
                }
                // This default is kept only when reading SystemDrive throws.
                String drive = "c:";
                try
                {
                    drive = Util.getEnvironmentVariable("SystemDrive");
                }
                catch(Exception ex)
                {
                    Util.logMessageToFile(ex.StackTrace);
                }
                String prepareFolder = Util.getPrepareFolderPath();
                if (!String.IsNullOrEmpty(prepareFolder))
                {
                    // sysprep.exe must sit directly in the prepare folder, and the path must end
                    // with a separator for this concatenation to work. The whole folder is then
                    // copied to <SystemDrive>\sysprep, which is where sysprepWinXP runs it.
                    if (Util.isFileFound(prepareFolder + "sysprep.exe"))
                    {
                        bool copied = Util.copyFolder(Util.getPrepareFolderPath(), drive + "\\sysprep");
                        if (copied)
                        {
                            Util.logMessageToFile("Sysprep folder copied");
                            Util.logMessageToFile("Creating answer file");
                            // The answer file is placed next to the copied sysprep.exe; it is
                            // written even if the text is empty, but in that case the method still
                            // reports -1.
                            Util.writeToFile(drive + "\\sysprep\\", "sysprep.inf", sysprepString);

                            result = String.IsNullOrEmpty(sysprepString) ? -1 : 0;
                        }
                    }
                    else
                    {
                        Util.logMessageToFile("Sysprep folder or sysprep.exe not found on scripts standard folder");
                    }
                }
                else
                {
                    Util.logMessageToFile("Standand folder path is null or empty");
                }
            }
            catch (Exception ex)
            {
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
            }
            return result;
        }

		/***************************************************************************
		 * To generate win7 answer file
		 * return: true (missing other variables) or false (Produces valid answer file)
		 * date: May 2014
		 **************************************************************************/
		public static bool generateWin7AnswerFile(String sysprepTemplate, bool copyProfile, String productKey)
		{
			// Inverted sense: true means the template or a required value was missing, or the
			// generation threw.
			bool result = false;
			try
			{
				//1. read the template file
				String sysprepString = Util.readFile(sysprepTemplate);
				if (sysprepString != null && sysprepString.Length > 0)
				{
					 PrepareValues values = getPrepareValues();
					if (values != null)
					{
						//set processor architecture
						if (values.getProcessorType() != null && values.getProcessorType().Length > 0)
						{
							// String.Replace changes every occurrence of a placeholder. A missing
							// value leaves its placeholder in place and marks the result as
							// failed, but the later substitutions and the file write still run.
							sysprepString = sysprepString.Replace("$SystemArchitecture", values.getProcessorType()); 
						}
						else
						{
							result = true;
							Util.logMessageToFile("Unable to get system architecture. Failed to generate answer file");
						}

						//set timezone value
						if (values.getTimeZone() != null && values.getTimeZone().Length > 0)
						{
							// Unlike XP, the unattend XML takes the zone name itself, for example
							// "Eastern Standard Time", so no index lookup is needed.
							sysprepString = sysprepString.Replace("$TimeZone", values.getTimeZone()); 
						}
						else
						{
							result = true;
							Util.logMessageToFile("Unable to get system time zone. Failed to generate answer file");
						}

						if (values.getLocalAdmin() != null)
						{
							// An empty value, meaning the administrator is disabled, removes the
							// placeholder and adds no command.
							sysprepString = sysprepString.Replace("$LocalAdminEnable", values.getLocalAdmin());
						}
						else
						{
							result = true;
							Util.logMessageToFile("Unable to get system time zone. Failed to generate answer file");
						}

						if (copyProfile)
						{
							sysprepString = sysprepString.Replace("$CopyProfile", "true");
						}
						else
						{
							sysprepString = sysprepString.Replace("$CopyProfile", "false");
						}
					}	
					else
					{
						Util.logMessageToFile("Sysprep content is empty");	
					}
				}
				else
				{
					result = true;
					Util.logMessageToFile("Sysprep template is null or empty. Failed to generate answer file");
				}

				// The file goes next to sysprep.exe because sysprepWin7 passes
				// /unattend:sysprep.xml relative to that working directory.
				String path = Util.getEnvironmentVariable("windir");
                Util.writeToFile(path + @"\system32\sysprep\", "sysprep.xml", sysprepString);
				
			}
			catch(Exception ex)
			{
                Util.logMessageToFile(ex.Message);
                Util.logMessageToFile(ex.StackTrace);
                result = true;
			}
			return result;
		}

		/***************************************************************************
		 * To call sysprep to start prepare XP 
		 * date: May 2014
		 **************************************************************************/
		public static void sysprepWinXP(String sysprepTemplate, bool copyProfile, String productKey)
		{
			//if prefix given we need to write to the registry 
			String desktopPrefix = Util.getXPDesktopPrefix("viab");
			// Values longer than 8 characters are cut to 8. For example "telvino01" becomes
			// "telvino".
			if (String.IsNullOrEmpty(desktopPrefix))
			{
				desktopPrefix = "viab";
			}
			else if (desktopPrefix.Length > 8)
			{
				desktopPrefix = desktopPrefix.Substring(0, 8);
			}
            Util.logMessageToFile("Desktop prefix: " + desktopPrefix);

			// XP writes only RegisteredOrganization, while sysprepWin7 also writes RegisteredOwner
			// with the same prefix.
			Util.updateRegistryString(@"Software\Microsoft\Windows NT\CurrentVersion", "RegisteredOrganization", desktopPrefix);
            String drive = Util.getEnvironmentVariable("SystemDrive");
            // A null SystemDrive skips everything after the registry write: no answer file, no
            // sysprep run and no exit code.
            if(drive != null)
            {
                String path = drive + "\\sysprep\\sysprep.exe";
                String param = " -reseal -mini -quiet";
                String workdir = drive + "\\sysprep\\";

                // sysprepTemplate is a folder path, so it must end with a separator for this
                // concatenation to form the template's file name.
                int err = generateWinXPAnswerFile(sysprepTemplate + SYSPREP_XP_TEMPLATE, copyProfile, productKey);
                if (err != 0)
                {
					Console.WriteLine("Error on answer file generation. Look prepare logs for additional details");
                    // Environment.Exit ends the process immediately with 5008, so neither sysprep
                    // nor shutdown runs.
                    Environment.Exit(5008);
                    return;
                }

                if (startSysprep())
                {
                    // The status is recorded before sysprep.exe starts; sysprep's exit code is
                    // only logged and does not change the status.
                    VDIPrepare.updatePrepareStatus("prepared");	
                    CRunResult result = Util.Run(path, param, workdir);
                    Util.logMessageToFile("[WinXp]SysPrep.exe(" + param + ")=" + result.ExitCode + ", " + result.Output());
                    //ends point
                    //now let's shut down
                    result = Util.Run("shutdown", "-t 5 -s -d p:2:4", null);
                    Util.logMessageToFile("Shutdown.exe(-t 5 -s)=" + result.ExitCode + ", " + result.Output());
                }
                else
                {
                    Util.logMessageToFile("No sysprep is set to yes. Answer file will be generated but sysprep will not start");
                    //no need to sysprep
                }
            }
		}

		/***************************************************************************
		 * To call sysprep to start prepare win7 or win2008 image
		 * date: May 2014
		 **************************************************************************/
		public static void sysprepWin7(String sysprepTemplate, bool copyProfile, String productKey)
		{
			//if prefix given we need to write to the registry 
			String desktopPrefix = Util.getWin7DesktopPrefix("viab");
			if (String.IsNullOrEmpty(desktopPrefix))
			{
				desktopPrefix = "viab";
			}
			//prefix max length is 7
			else if (desktopPrefix.Length > 7)
			{
				// For example, "desktop-pool" becomes "desktop", while an empty prefix has already
				// become "viab" above.
				desktopPrefix = desktopPrefix.Substring(0, 7);
			}

            Util.logMessageToFile("Desktop prefix: " + desktopPrefix);
			

			//write the registry key
			Util.updateRegistryString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "RegisteredOrganization", desktopPrefix);
			Util.updateRegistryString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "RegisteredOwner", desktopPrefix);

			String winDir = Util.getEnvironmentVariable("windir");
			if(winDir != null)
			{
				String workdir = winDir + @"\System32\Sysprep\";
				String path = workdir + "sysprep.exe";
				// /generalize removes machine-specific data, /oobe makes the next boot start the
				// out-of-box experience, and /shutdown powers off afterwards.
				// /unattend:sysprep.xml is resolved against workdir, where generateWin7AnswerFile
				// writes that file.
				String param = " /generalize /oobe /shutdown /unattend:sysprep.xml";

                //delete non matching local (cached) profile
                int isMatch = Sysprep.isProfileMatch();
                // isProfileMatch returns 0 only for a non-empty profile list whose user entries
                // all point at existing folders. Any other result, including an empty or
                // unreadable list, triggers the delete and a second check; for an empty list that
                // check fails again and the process exits with 5007.
                if (isMatch != 0)
                {
                    Util.logMessageToFile("Non match cache profile found. Trying to delete ..");
                    Sysprep.deleteNonMatchProfiles();
                    int match = Sysprep.isProfileMatch();
                    if (match != 0)
                    {
               			Console.WriteLine("Cached profile mismatch found and unable to delete non matching profile");
                        Environment.Exit(5007);
                        return;
                    }
                    else
                    {
                        Util.logMessageToFile("Deleted mismatching cache profile");
                    }
                }

				//generate the answer file
				bool error = generateWin7AnswerFile(sysprepTemplate + SYSPREP_7_TEMPLATE, copyProfile, "");
				if (error)
				{
					Console.WriteLine("Error on answer file generation. Look prepare log for additional details");
					Environment.Exit(5008);
					return;
				}
				// When nosysprep is set, sysprep.xml stays written in the Sysprep folder, but
				// sysprep.exe is not started and no shutdown happens.
				if (startSysprep())
                {
                    VDIPrepare.updatePrepareStatus("prepared");	
					CRunResult result = Util.Run(path, param, workdir);
					Util.logMessageToFile("[Win7]SysPrep.exe(" + param + ")=" + result.ExitCode + ", " + result.Output());
					//ends point
					//now let's shut down
					result = Util.Run("shutdown", "-t 5 -s -d p:2:4", null);
					Util.logMessageToFile("Shutdown.exe(-t 5 -s)=" + result.ExitCode + ", " + result.Output());
                }
                else
                {
                    Util.logMessageToFile("No sysprep is set to yes. Answer file will be generated but sysprep will not start");
                }
			}
		}

		/***************************************************************************
		 * To handle sysprep
		 * date: August 2014
		 **************************************************************************/
		public static void sysprep(bool copyProfile, String productKey)
		{
			//after this point i need to know version
			String osType = getOSType();
			if (osType != null)
			{
				// The OS checks are separate ifs; getOSType returns one value, so at most one
				// branch runs, and "" matches none of them.
				if (string.Equals(osType, "winxp", StringComparison.OrdinalIgnoreCase))
				{
					String sysprepLocation = "";
					String path = Util.getCustomFolderPath();
					// The custom folder wins when both folders hold the template. The name is
					// appended directly, so the folder path must end with a separator.
					if (!String.IsNullOrEmpty(path) && Util.isFileFound(path + Sysprep.SYSPREP_XP_TEMPLATE))
					{
						Util.logMessageToFile("XP custom sysprep template found");
						sysprepLocation = path;
					}
					if (String.IsNullOrEmpty(sysprepLocation))
					{
						Util.logMessageToFile("XP custom sysprep template not found");
						String standardPath = Util.getStandardFolderPath();
						if (!String.IsNullOrEmpty(standardPath) && Util.isFileFound(standardPath + Sysprep.SYSPREP_XP_TEMPLATE))
						{
							sysprepLocation = standardPath;
							Util.logMessageToFile("XP standard sysprep template found");
						}
					}
					if (!String.IsNullOrEmpty(sysprepLocation))
					{
						try
						{
							Util.logMessageToFile("XP sysprep template found ");
							// Only the first four characters of the key are logged, followed by
							// XXXX; for example, "ABCD-EFGH-..." is logged as "ABCDXXXX", and a
							// key shorter than four characters is logged as just XXXX.
							String keyPrefix = (productKey != null && productKey.Length >= 4) ? productKey.Substring(0, 4) : "";
							Util.logMessageToFile("Sysprep using template " + sysprepLocation + " ," + copyProfile + "," + keyPrefix + "XXXX");
							Sysprep.sysprepWinXP(sysprepLocation, copyProfile, productKey);
						}
						catch(Exception ex)
						{
							// Only exceptions thrown by sysprepWinXP are caught here; its
							// Environment.Exit calls end the process without reaching this
							// handler.
							Util.logMessageToFile(ex.StackTrace);
						}
					}
					else
					{
						// ExitCode is set instead of exiting, so the method returns normally and
						// the process later ends with 5005.
						Environment.ExitCode = 5005;
						Console.WriteLine("XP sysprep answer file template not found in custom or standard location");
					}
				}

				if (string.Equals(osType, "win7", StringComparison.OrdinalIgnoreCase))
				{
					String sysprepLocation = "";
					String path = Util.getCustomFolderPath();
					if (!String.IsNullOrEmpty(path))
					{
						Util.logMessageToFile("Looking at " + path);
						if (Util.isFileFound(path + Sysprep.SYSPREP_7_TEMPLATE))
						{
							Util.logMessageToFile("Win 7 custom sysprep template found");
							sysprepLocation = path;
						}
					}	
					if (String.IsNullOrEmpty(sysprepLocation))
					{
						Util.logMessageToFile("Win 7 custom sysprep template not found");
						String standardPath = Util.getStandardFolderPath();
						Util.logMessageToFile("Looking at " + standardPath);
						// Path.Combine accepts a standard path without a trailing separator, but
						// sysprepWin7 later joins the folder and template name by plain
						// concatenation, so the path still needs the separator there.
						if (!String.IsNullOrEmpty(standardPath) && Util.isFileFound(Path.Combine(standardPath, Sysprep.SYSPREP_7_TEMPLATE)))
						{
							sysprepLocation = standardPath;
							Util.logMessageToFile("Win 7 standard sysprep template found");
						}
					}

					if (!String.IsNullOrEmpty(sysprepLocation))
					{
						try
						{
							Util.logMessageToFile("Win 7 sysprep template found ");
							Util.logMessageToFile("Sysprep using template " + sysprepLocation + " ," + copyProfile + ",win7 or 2008 R2");  
							Sysprep.sysprepWin7(sysprepLocation, copyProfile, productKey);
						}
						catch(Exception ex)
						{
							Util.logMessageToFile(ex.StackTrace);
						}
					}
					else
					{
						Environment.ExitCode = 5005;
						Console.WriteLine("Win 7 sysprep answer file template not found in custom or standard location");
					}
				}	

				// Windows 8 and 8.1 reuse the Win7 template and the sysprepWin7 flow.
				if (string.Equals(osType, "win8", StringComparison.OrdinalIgnoreCase) || string.Equals(osType, "win81", StringComparison.OrdinalIgnoreCase))
				{
					String sysprepLocation = "";
					String path = Util.getCustomFolderPath();
					if (!String.IsNullOrEmpty(path))
					{
						if (Util.isFileFound(path + Sysprep.SYSPREP_7_TEMPLATE))
						{
							Util.logMessageToFile("Win 7 custom sysprep template found");
							sysprepLocation = path;
						}
					}	
					if (String.IsNullOrEmpty(sysprepLocation))
					{
						Util.logMessageToFile("Win 7 custom sysprep template not found");
						String standardPath = Util.getStandardFolderPath();
						if (!String.IsNullOrEmpty(standardPath))
						{
							if (Util.isFileFound(standardPath + Sysprep.SYSPREP_7_TEMPLATE))
							{
								sysprepLocation = standardPath;
								Util.logMessageToFile("Win 7 standard sysprep template found");
							}
						}
					}

					if (!String.IsNullOrEmpty(sysprepLocation))
					{
						try
						{
							Util.logMessageToFile("Win 7 sysprep template found ");
							Util.logMessageToFile("Sysprep using template " + sysprepLocation + " ," + copyProfile + ",win8");  
							// false replaces copyProfile here whatever the caller passed, even
							// though the log line above shows the caller's value.
							Sysprep.sysprepWin7(sysprepLocation, false, productKey);
						}
						catch(Exception ex)
						{
							Util.logMessageToFile(ex.StackTrace);
						}
					}
					else
					{
						// Unlike the other branches, this one writes no console message with the
						// 5005 code.
						Environment.ExitCode = 5005;
					}
                    return;
				}	
			}
			else
			{
				Util.logMessageToFile("Unable to find os type");
			}
		}

        /***************************************************************************
         * To check whether to start sysprep (sysprep.exe is not started if the
         * nosysprep registry value is set to yes. default behavior is to call sysprep.exe)
         **************************************************************************/
        public static bool startSysprep()
        {
            // The default is to run sysprep. Only a readable nosysprep value equal to "yes", in
            // any case, turns it off, and a failed read keeps the default.
            bool start = true;
            try
            {
                String registryPath = @"Software\Quasavia\Telvino";
                String registryKey = @"nosysprep";
                String nosysprep = Util.readRegistry(registryPath, registryKey);
                if (!String.IsNullOrEmpty(nosysprep) && nosysprep.Equals("yes", StringComparison.OrdinalIgnoreCase))
                {
                    start = false;
                }
            }
            catch (Exception)
            {
                //no registry found. do nothing
            }
            return start;
        }

        //on win 7 machine this function is to check whether there exists a profile mismatch
        public static int isProfileMatch()
        {
            bool nonmatch = false;
            // -1 is kept when the profile list is missing or empty, or when a user entry's folder
            // is gone; 0 means the list was non-empty and no stale entry was found.
            int error = -1;
            String profile = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Profilelist";
            String key = "ProfileImagePath";
			String[] userProfiles = Util.readRegistrySubkeys(profile);
			if (userProfiles != null && userProfiles.Length > 0)
			{
				for (int i = 0; i < userProfiles.Length; i++)
				{
					// SIDs starting S-1-5-21 belong to user accounts, so built-in service profiles
					// such as S-1-5-18 are skipped.
					if (!String.IsNullOrEmpty(userProfiles[i]) && userProfiles[i].StartsWith("S-1-5-21"))
					{
                        StringBuilder registry = new StringBuilder();
                        registry.Append(profile);
                        registry.Append(@"\");
                        registry.Append(userProfiles[i]);
                        String profilePath = Util.readRegistry(registry.ToString(), key);
                        // An entry with no ProfileImagePath value is not counted as a mismatch;
                        // the first path that does not exist ends the scan.
                        if (!String.IsNullOrEmpty(profilePath) && (!Directory.Exists(profilePath)))
                        {
                            nonmatch = true;
                            break;
                        }
					}
				}
				if (!nonmatch)
				{
					error = 0;
				}
			}
            return error;		
        }
        //this function is to delete non match profiles
        public static void deleteNonMatchProfiles()
        {
            // Uses the same selection as isProfileMatch but removes every stale entry instead of
            // stopping at the first. A failed delete is logged and the loop continues; sysprepWin7
            // then calls isProfileMatch again to see whether any stale entry remains.
            String profile = "Software\\Microsoft\\Windows NT\\CurrentVersion\\Profilelist";
            String key = "ProfileImagePath";
			String[] userProfiles = Util.readRegistrySubkeys(profile);
			if (userProfiles != null && userProfiles.Length > 0)
			{
				for (int i = 0; i < userProfiles.Length; i++)
				{
					if (!String.IsNullOrEmpty(userProfiles[i]) && userProfiles[i].StartsWith("S-1-5-21"))
					{
                        StringBuilder registry = new StringBuilder();
                        registry.Append(profile);
                        registry.Append(@"\");
                        registry.Append(userProfiles[i]);
                        String profilePath = Util.readRegistry(registry.ToString(), key);
                        if (!String.IsNullOrEmpty(profilePath) && (!Directory.Exists(profilePath)))
                        {
                            //delete this
                            bool deleted = Util.deleteRegistrySubTree(registry.ToString());
                            if (!deleted)
                            {
                                Util.logMessageToFile("Unable to delete cache profile " + registry.ToString());
                            }
                        }
					}
				}

			}
        }


    }//EOC
}//EON
