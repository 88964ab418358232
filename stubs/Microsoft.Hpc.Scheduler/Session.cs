// Stand-in for the HPC Pack session API (Microsoft.Hpc.Scheduler.Session): a session adds its
// service and broker jobs to the head node on this machine, then hosts the service named by
// ServiceName over net.tcp on this machine, loaded from <ServiceName>.dll beside this assembly.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using Microsoft.Hpc.Scheduler.Properties;

namespace Microsoft.Hpc.Scheduler.Session
{
	public class BrokerSettings
	{
		public int ClientConnectionTimeout { get; set; }
	}

	/// <summary>
	/// Username and Password are kept and not checked: this head node has no sign-in.
	/// </summary>
	public class SessionStartInfo
	{
		public SessionStartInfo(string headnode, string serviceName)
		{
			Headnode = headnode;
			ServiceName = serviceName;
			BrokerSettings = new BrokerSettings();
		}

		public string Headnode { get; private set; }
		public string ServiceName { get; private set; }
		public BrokerSettings BrokerSettings { get; private set; }
		public JobUnitType ResourceUnitType { get; set; }
		public int MaximumUnits { get; set; }
		public int MinimumUnits { get; set; }
		public string JobTemplate { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
		public string ServiceJobName { get; set; }
	}

	public class Session : IDisposable
	{
		private static readonly Func<SessionStartInfo, Session> sCreateSession = startInfo => new Session(startInfo);

		private readonly int fServiceJobId;
		private readonly int fBrokerJobId;
		private readonly ServiceHost fServiceHost;

		private Session(SessionStartInfo startInfo)
		{
			if(!Scheduler.isThisMachine(startInfo.Headnode))
			{
				throw new SchedulerException(string.Format("Session: no head node named {0} can be reached.", startInfo.Headnode));
			}

			// The jobs come first: the client looks them up by name while the service starts.
			fServiceJobId = SchedulerJob.add(startInfo.ServiceJobName, JobType.Service);
			fBrokerJobId = SchedulerJob.add(startInfo.ServiceJobName, JobType.Broker);
			try
			{
				// CodeBase is where the assembly was loaded from, also when the host shadow-copies it.
				string folder = Path.GetDirectoryName(new Uri(typeof(Session).Assembly.CodeBase).LocalPath);
				Assembly serviceAssembly = Assembly.LoadFrom(Path.Combine(folder, startInfo.ServiceName + ".dll"));
				Type serviceType = serviceAssembly.GetTypes().First(type => type.IsClass && contractOf(type) != null);

				Uri address = new Uri(string.Format("net.tcp://{0}:{1}/{2}", startInfo.Headnode, freePort(), startInfo.ServiceName));
				fServiceHost = new ServiceHost(serviceType);
				fServiceHost.AddServiceEndpoint(contractOf(serviceType), new NetTcpBinding(SecurityMode.Transport, false), address);
				fServiceHost.Open();
				EndpointReference = new EndpointAddress(address);
			}
			catch(Exception)
			{
				SchedulerJob.setState(fServiceJobId, JobState.Failed);
				SchedulerJob.setState(fBrokerJobId, JobState.Failed);
				throw;
			}
		}

		public EndpointAddress EndpointReference { get; private set; }

		/// <summary>
		/// Calls are not marshalled to any synchronization context here, so there is nothing to set.
		/// </summary>
		public static void SetInterfaceMode(bool exitSynchronizationContext, IntPtr synchronizationContext)
		{
		}

		public static IAsyncResult BeginCreateSession(SessionStartInfo startInfo, AsyncCallback callback, object state)
		{
			return sCreateSession.BeginInvoke(startInfo, callback, state);
		}

		public static Session EndCreateSession(IAsyncResult result)
		{
			return sCreateSession.EndInvoke(result);
		}

		/// <summary>
		/// Stops the service and ends the session's jobs.
		/// </summary>
		public void Dispose()
		{
			SchedulerJob.setState(fServiceJobId, JobState.Finished);
			SchedulerJob.setState(fBrokerJobId, JobState.Finished);
			// Abort rather than Close: Close would wait for a task still running.
			fServiceHost.Abort();
		}

		private static Type contractOf(Type serviceType)
		{
			return serviceType.GetInterfaces().FirstOrDefault(contract => contract.IsDefined(typeof(ServiceContractAttribute), false));
		}

		private static int freePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Any, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}
	}
}
