/*
 * Validates encrypted tokens sent to the agent and derives per-action passwords, both keyed on a
 * pass phrase built from the action name and the instance ID. CheckSD bounds the token length,
 * decrypts it, rejects a ciphertext it has already accepted, and then requires the cleartext
 * (after its first five characters) to start with the instance ID. The first decryption failure in
 * the process triggers a pause, a reset of HypervisorTools' known values and one retry. The replay
 * set and the retry flag are static and shared by all callers under SyncRoot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Net;
using Quasavia.Telvino.ServiceContract;
using CoreCom.HyperVUtil;
using System.Globalization;

namespace Quasavia.Telvino.AgentLib
{
    public class Auth
    {
        private static readonly object SyncRoot = new object();
        private static SortedSet<string> knownSDs = new SortedSet<string>();
        private static Dictionary<string, IPAddress[]> knownDnsEntries = new Dictionary<string, IPAddress[]>();
        /// <summary>
        /// Set by the first failed decryption; from then on, decryption failures are logged rather
        /// than retried, for the life of the process.
        /// </summary>
        private static bool _sdDoubleCheck;

        static Log logger = Log.GetLogger("AgentLib.Auth");

        /// <summary>
        /// Checks the token as user "telvino". lastResult is Running on success and Failed on
        /// rejection. It is UninstalledHypervisor when hypervisor tools are missing. When the
        /// AgentDebug registry setting is "true" (any case), every token is accepted without being
        /// decrypted.
        /// </summary>
        public static bool IsValidFromVdiManager(string sd, string action, out CommandResult lastResult)
        {
            var rc = false;
            if (string.Equals("true", RegistrySettings.AgentDebug, StringComparison.CurrentCultureIgnoreCase))
            {
                lastResult = CommandResult.Running;
                return true;
            }

            try
            {
                lastResult = CommandResult.Unknown;

                // If the check throws MissingHypervisorToolsException, the catch below sets
                // UninstalledHypervisor and rc stays false.
                rc = CheckSD(sd, "telvino", action);
                if (rc)
                    lastResult = CommandResult.Running;
                else if (lastResult != CommandResult.UninstalledHypervisor) // If we already know a value then don't call it a failure
                    lastResult = CommandResult.Failed;
            }
            catch (MissingHypervisorToolsException)
            {
                lastResult = CommandResult.UninstalledHypervisor;
            }
            return rc;
        }

        /// <summary>
        /// Accepts targets of 30 to 200 characters inclusive. clientIP appears only in log
        /// messages. instanceId falls back to RegistrySettings.InstanceID when it is null or empty.
        /// </summary>
        public static bool CheckSD(string target, string username, string action, string clientIP = null, string instanceId = null)
        {
            bool success = false;

            if (string.IsNullOrEmpty(target))
            {
                logger.Info("CheckSD failed: target missing, actual client ip = " + GetClientIP().AsString());
                return false;
            }

            if (target.Length < 30)
            {
                logger.Info("CheckSD failed: Target too short. target = " + target + ", actual client ip = " + GetClientIP().AsString());
                return false;
            }
            if (target.Length > 200)
            {
                logger.Info("CheckSD failed: Target too long. target length = " + target.Length + ", actual client ip = " + GetClientIP().AsString());
                return false;
            }

            // The pass phrase always uses RegistrySettings.InstanceID, not the instanceId
            // argument, and an empty cleartext counts as a decryption failure.
            string targetClear = Crypto.Decrypt(target, GetPassPhrase(action));

            if (targetClear.NotEmpty())
            {
                logger.Info("CheckSD({0}) decrypted", action.AsString());
                lock (SyncRoot)
                {
                    // Only ciphertexts that decrypt are recorded, so the same token presented
                    // twice fails the second time.
                    if (knownSDs.Contains(target))
                    {
                        logger.Info("CheckSD failed: Target seen before. target = " + target + ", actual client ip = " + GetClientIP().AsString());
                        return false;
                    }
                    // When the set reaches 1001 entries it is emptied before adding, so it never
                    // grows past that, and tokens recorded before the clear are no longer
                    // recognised.
                    if (knownSDs.Count > 1000)
                    {
                        knownSDs.Clear();
                    }
                    knownSDs.Add(target);
                }

                // Drops the first five characters; a cleartext shorter than five characters makes
                // Substring throw ArgumentOutOfRangeException.
                targetClear = targetClear.Substring(5);

                if (instanceId.AsString().Length == 0)
                    instanceId = RegistrySettings.InstanceID;

                success = targetClear.StartsWith(instanceId);

                if (!success)
                {
                    logger.Info("CheckSD failed: Wrong instance id. targetClear = " + targetClear.AsString() + "  username = " + username.AsString() +
                        ", action " + action.AsString() + ", instance " + RegistrySettings.InstanceID.AsString() + 
                        ", supplied clientip = " + clientIP.AsString() + ", actual client ip = " + GetClientIP().AsString());
                    logger.Info("target = " + target);
                    return success;
                }
            }
            else 
            {
                bool doubleCheck;
                lock (SyncRoot)
                {
                    // Test-and-set inside the lock, so exactly one failing call in the process
                    // ever gets doubleCheck true, even under concurrent failures.
                    doubleCheck = !_sdDoubleCheck;
                    _sdDoubleCheck = true;
                }
                if (doubleCheck)
                {
                    // The flag is already set when the recursive call runs, so a second decryption
                    // failure logs instead of recursing again.
                    Helper.TakeABreath(10);
                    HypervisorTools.ClearKnownValues(); // We might not know our InstanceID or clientip yet Might as well play safe.
                    // It is probable the client machine got the instance ID when the VM Powered on but that this agent didn't get the instance ID because
                    // it starts up fast.
                    success = CheckSD(target, username, action, clientIP, instanceId); 
                }
                else
                {
                    logger.Info("CheckSD failed: Failed decryption for username = " + username.AsString() + 
                        ", action " + action.AsString() + ", instance " + RegistrySettings.InstanceID.AsString() + 
                        ", supplied clientip = " + clientIP.AsString() + ", actual client ip = " + GetClientIP().AsString());
                    logger.Info("target = " + target);
                }
            }

            return success;
        }

        /// <summary>
        /// Reads the caller's address from the current WCF message. Outside a service operation
        /// OperationContext.Current is null, and the resulting exception is logged, so an empty
        /// string is returned.
        /// </summary>
        internal static string GetClientIP()
        {
            string clientIP = string.Empty;
            try
            {
                // Need to reference System.ServiceModel.dll
                OperationContext context = OperationContext.Current;
                System.ServiceModel.Channels.MessageProperties prop = context.IncomingMessageProperties;
                System.ServiceModel.Channels.RemoteEndpointMessageProperty endpoint = prop[System.ServiceModel.Channels.RemoteEndpointMessageProperty.Name] as System.ServiceModel.Channels.RemoteEndpointMessageProperty;
                if (endpoint != null)
                    clientIP = endpoint.Address;
            }
            catch (Exception ex)
            {
                Helper.LogError("GetClientIP", ex);
            }
            return clientIP;
        }

        /// <summary>
        /// Gives the same result for the same username, action, length and instance ID. It hashes
        /// repeatedly until the string is long enough, encrypts it, truncates it to length, and
        /// then forces the first four characters into an upper-case letter, a lower-case letter, a
        /// digit and a special character. For example, a first character with code 70 gives 70 % 26
        /// = 18, which is 'S'.
        /// </summary>
        public static string GetPassword(string username, string action, int length)
        {
            if (length < 7)
                throw new Exception("Minimum length 7");
            if (length > 127)
                throw new Exception("Maximum length 127");

            if (string.IsNullOrEmpty(username))
                throw new Exception("No username provided");

            // The length is part of the seed, so different lengths start from different hashes.
            var pass = Helper.GetHash(length.ToString(CultureInfo.InvariantCulture) + username);

            // Each round appends the hash of everything built so far.
            while (pass.Length < length)
                pass += Helper.GetHash(pass);

            pass = Crypto.Encrypt(pass, GetPassPhrase(action));
            // If the encrypted text is shorter than length it is kept as is, so the result can be
            // shorter than requested.
            if (pass.Length > length)
                pass = pass.Substring(0, length);

            var possiblePass = Convert.ToChar('A' + pass[0] % 26).ToString(CultureInfo.InvariantCulture);
            possiblePass += Convert.ToChar('a' + pass[1] % 26).ToString(CultureInfo.InvariantCulture);
            possiblePass += Convert.ToChar('0' + pass[2] % 10).ToString(CultureInfo.InvariantCulture);

            var specialChars = "!#$()*+-_.;=@~";

            possiblePass += specialChars[pass[3] % specialChars.Length].ToString(CultureInfo.InvariantCulture);
            possiblePass += pass.Substring(4, pass.Length - 4);
            // The password is registered for scrubbing before it is returned, so CLog.Scrub can
            // mask it in run output.
            CLog.ToScrub(possiblePass);
            return possiblePass;
        }

        // Shared secret is file hash passPhrase with instance ID
        internal static string GetPassPhrase(string action, string instanceId)
        {
            // Lower-casing makes "JoinDomain" and "joindomain" yield the same pass phrase.
            action = action.ToLower();
            return Crypto.Encrypt(Helper.GetHash(action), Helper.GetHash(instanceId));
        }
        // Shared secret is file hash passPhrase with instance ID
        internal static string GetPassPhrase(string action)
        {
            // Same derivation as the overload above but keyed on the registry instance ID; CheckSD
            // and GetPassword both use this overload.
            action = action.ToLower();
            return Crypto.Encrypt(Helper.GetHash(action), Helper.GetHash(RegistrySettings.InstanceID));
        }

        public static bool DecryptParameter(string value, string action, out string decryptedValue)
        {
            decryptedValue = value;
            return true;
        }

        internal static string GetSD(string username, string action)
        {
            return "sdsdsd";
        }
    }
}
