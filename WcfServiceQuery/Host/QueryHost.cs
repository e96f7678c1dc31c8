using System;
using System.IO;
using System.ServiceModel;
using System.Threading;

namespace WcfServiceQuery
{
    /// <summary>
    /// Hosts the Query service (on Windows IIS or a service loads it):
    /// QueryHost [http://127.0.0.1:8732/Query], kept open until stopped.
    /// </summary>
    public static class QueryHost
    {
        public static void Main(string[] args)
        {
            using (ServiceHost host = Open(args.Length > 0 ? args[0] : "http://127.0.0.1:8732/Query"))
            {
                Console.WriteLine("Query serving IQuery on " + host.BaseAddresses[0] + "; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static ServiceHost Open(string address)
        {
            // Query logs to C:\OSC; under Mono with MONO_IOMAP=all that is ./C:/OSC of the working folder.
            Directory.CreateDirectory(Path.Combine("C:" + Path.DirectorySeparatorChar, "OSC"));
            ServiceHost host = new ServiceHost(typeof(Query), new Uri(address));
            // One instance keeps the last error for GetLastErrorMessage between calls.
            host.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.Single;
            host.AddServiceEndpoint(typeof(IQuery), new BasicHttpBinding(), "");
            host.Open();
            return host;
        }
    }
}
