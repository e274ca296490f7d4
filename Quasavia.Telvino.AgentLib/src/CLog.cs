using System.Collections.Generic;

namespace Quasavia.Telvino.AgentLib
{
    /// <summary>
    /// Keeps the secrets registered with ToScrub and masks them in text that goes to a log or back
    /// to the manager.
    /// </summary>
    public class CLog
    {
        private const string Mask = "*******";
        private static readonly HashSet<string> Secrets = new HashSet<string>();

        public static void ToScrub(string secret)
        {
            if (secret.NotEmpty())
            {
                lock (Secrets)
                {
                    Secrets.Add(secret);
                }
            }
        }

        public static string Scrub(string text)
        {
            if (!text.NotEmpty())
            {
                return text;
            }
            lock (Secrets)
            {
                foreach (var secret in Secrets)
                {
                    text = text.Replace(secret, Mask);
                }
            }
            return text;
        }
    }
}
