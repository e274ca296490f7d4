// Stand-in for the VDI manager, the server that commands the agents, which is not rebuilt here.
//   listen: takes the agents' reports at the listener address the agent builds from the manager's
//           IP (127.0.0.1), writing out each updateState, and serves /downloads/<file> from its
//           own folder (DpAgent.exe, the installer stand-in) on http://127.0.0.1/.
//   send agent|worker URL INSTANCEID OPERATION [ARGS...]: calls one operation of an agent's or a
//           worker's service with a fresh valid sd for that instance id and prints the answer.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using CoreCom.HyperVUtil;
using Quasavia.Telvino.AgentLib;
using Quasavia.Telvino.AgentListenerClient.ServiceReference;
using Quasavia.Telvino.ServiceContract;

namespace Quasavia.Telvino.Manager
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class AgentListener : AgentListenerImplServicePortType
    {
        public bool ping()
        {
            return true;
        }

        public void updateState(string sd, string xml)
        {
            var message = Helper.FromXml<AgentInfo>(xml).Message;
            lock (this)
            {
                Console.WriteLine("updateState {0},{1},{2}", message.action, message.status, message.value);
                Console.WriteLine(xml);
            }
        }
    }

    public static class Program
    {
        private const string ListenerAddress = "http://127.0.0.1:8020/axis2/services/AgentListenerImplService.AgentListenerImplServiceHttpSoap11Endpoint";
        private const string DownloadsPrefix = "http://127.0.0.1:80/downloads/";

        public static int Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "listen")
            {
                Listen();
                return 0;
            }
            if (args.Length >= 5 && args[0] == "send")
            {
                return Send(args[1] == "worker" ? typeof(IInstallService) : typeof(IAgentService), args[2], args[3], args[4], args.Skip(5).ToArray());
            }
            Console.Error.WriteLine("Usage: TelvinoManager.exe listen | send agent|worker URL INSTANCEID OPERATION [ARGS...]");
            return 2;
        }

        private static void Listen()
        {
            var host = new ServiceHost(new AgentListener());
            host.AddServiceEndpoint(typeof(AgentListenerImplServicePortType), new BasicHttpBinding(), ListenerAddress);
            host.Open();

            var downloads = new HttpListener();
            downloads.Prefixes.Add(DownloadsPrefix);
            downloads.Start();
            Console.WriteLine("Listening at " + ListenerAddress + " and " + DownloadsPrefix);
            while (true)
            {
                var context = downloads.GetContext();
                var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Path.GetFileName(context.Request.Url.AbsolutePath));
                if (File.Exists(file))
                {
                    var content = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        private static int Send(Type contract, string url, string instanceId, string operation, string[] args)
        {
            var factoryType = typeof(ChannelFactory<>).MakeGenericType(contract);
            var factory = (ChannelFactory)Activator.CreateInstance(factoryType, new BasicHttpBinding(), new EndpointAddress(url));
            var channel = factoryType.GetMethod("CreateChannel", Type.EmptyTypes).Invoke(factory, null);
            var method = contract.GetMethod(operation);
            var next = 0;
            var values = method.GetParameters()
                .Select(p => p.Name == "sd" ? NewSd(operation, instanceId) : ToValue(args[next++], p.ParameterType)).ToArray();
            try
            {
                var answer = method.Invoke(channel, values);
                var stream = answer as Stream;
                Console.WriteLine(stream != null ? new StreamReader(stream).ReadToEnd() : answer);
                return 0;
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("Fault: " + ex.InnerException.Message);
                return 1;
            }
        }

        /// <summary>
        /// 5 characters, then the instance id, encrypted with the operation's pass phrase.
        /// </summary>
        private static string NewSd(string operation, string instanceId)
        {
            return Crypto.Encrypt(Guid.NewGuid().ToString("N").Substring(0, 5) + instanceId, Auth.GetPassPhrase(operation, instanceId));
        }

        private static object ToValue(string text, Type type)
        {
            if (type == typeof(byte[])) return Encoding.UTF8.GetBytes(text);
            if (type == typeof(string)) return text;
            return Convert.ChangeType(text, type);
        }
    }
}
