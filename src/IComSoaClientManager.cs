/*
 * Declares the COM-visible contract for a scheduler client. Callers connect to a scheduler host,
 * submit a SOA job made of one or many tasks, look up the job ids under a service job name, and
 * close one client or everything.
 */
using System;
using System.Runtime.InteropServices;

namespace Mathworks.HpcServerSoaClient
{
	/// <summary>
	/// The fixed GUID gives COM callers a stable identity for this interface, so changing it breaks
	/// clients registered against it.
	/// </summary>
	[Guid("54921EB9-067E-480b-8701-AED954D57B9D")]
	[ComVisible(true)]
	public interface IComSoaClientManager
	{
		void connectToScheduler(string schedulerHostname);

		string submitMultipleTaskSoaJob(
												string matlabCommand,
												string matlabArgs,
												int jobTimeout,
												int jobNumber,
												string username, string password,
												string[,] environmentVariables,
												int minWorkers, int maxWorkers,
												int[] taskNumbers,
												string[] taskLocations,
												string[] taskLogLocations,
												string serviceName,
												string jobLocation);

		string submitSingleTaskSoaJob(
												string matlabCommand,
												string matlabArgs,
												int jobTimeout,
												int jobNumber,
												string username, string password,
												string[,] environmentVariables,
												int minWorkers, int maxWorkers,
												int taskNumber,
												string taskLocation,
												string taskLogLocation,
												string serviceName,
												string jobLocation);

		int[] getJobIds(string serviceJobName);

		void closeSoaClient(string serviceJobName);

		void close();
	}
}
