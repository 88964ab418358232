/*
 * Makes a run folder, logs client messages into it and connects a ComSoaClientManager to the
 * scheduler host. It then submits two SOA jobs that run the same shell command, one with a single
 * task and one with three, and asks the manager for each job's ids. A separate Scheduler on the
 * same host reads the job states: each id is polled until it leaves Running, and then every task
 * log is printed. The manager is closed and logging stopped only after both jobs have been
 * printed.
 */
using System;
using System.IO;
using System.Threading;
using Microsoft.Hpc.Scheduler;
using Microsoft.Hpc.Scheduler.Properties;

namespace Mathworks.HpcServerSoaClient.Example
{
	/// <summary>
	/// The library's start: submits a single-task and a three-task SOA job as a COM caller would,
	/// prints their scheduler job ids once they have finished, then each task's log.
	/// Usage: HpcServerSoaClientExample.exe [folder] [scheduler hostname]
	/// </summary>
	static class Program
	{
		private const string SERVICE_NAME = "MdcsService";
		private const string TASK_COMMAND = "/bin/sh";
		/// <summary>
		/// The escaped double quotes hand sh -c the whole echo as one script, and the shell expands
		/// both variables from the environment that the task service sets for each task.
		/// </summary>
		private const string TASK_ARGUMENTS = "-c \"echo Task at $TASK_LOCATION of $JOB_LOCATION ran.\"";
		private const int JOB_TIMEOUT_IN_SECONDS = 60;

		static void Main(string[] args)
		{
			// With no first argument, the folder gets a random name under the temp directory, so
			// each run writes apart from earlier ones. GetFullPath makes a relative argument
			// absolute before it goes into the paths passed on.
			string folder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
			string schedulerHostname = args.Length > 1 ? args[1] : "localhost";
			Directory.CreateDirectory(folder);

			ComSoaClientManager manager = new ComSoaClientManager();
			// Logging is static. It starts before any manager call and stops only after close, so
			// it spans every call below.
			ComSoaClientManager.startLoggingClientMessages(Path.Combine(folder, "client.log"));
			manager.connectToScheduler(schedulerHostname);

			string singleJobLocation = Path.Combine(folder, "Job1");
			string[] singleTaskLogs = { Path.Combine(folder, "Job1.Task1.log") };
			// The empty matrix has zero rows of name and value, so no extra environment variables
			// are passed. The task folder lies inside the job folder, while the log sits at the
			// top of the run folder.
			string singleJobName = manager.submitSingleTaskSoaJob(TASK_COMMAND, TASK_ARGUMENTS, JOB_TIMEOUT_IN_SECONDS, 1,
				null, null, new string[0, 2], 1, 1, 1, Path.Combine(singleJobLocation, "Task1"), singleTaskLogs[0],
				SERVICE_NAME, singleJobLocation);
			int[] singleJobIds = manager.getJobIds(singleJobName);

			string multipleJobLocation = Path.Combine(folder, "Job2");
			int[] taskNumbers = { 1, 2, 3 };
			// With numbers 1 to 3, this gives folder/Job2/Task1 to Task3 and folder/Job2.Task1.log
			// to Job2.Task3.log. The three arrays line up by index.
			string[] taskLocations = Array.ConvertAll(taskNumbers, number => Path.Combine(multipleJobLocation, "Task" + number));
			string[] multipleTaskLogs = Array.ConvertAll(taskNumbers, number => Path.Combine(folder, "Job2.Task" + number + ".log"));
			string multipleJobName = manager.submitMultipleTaskSoaJob(TASK_COMMAND, TASK_ARGUMENTS, JOB_TIMEOUT_IN_SECONDS, 2,
				null, null, new string[0, 2], 1, 3, taskNumbers, taskLocations, multipleTaskLogs,
				SERVICE_NAME, multipleJobLocation);
			int[] multipleJobIds = manager.getJobIds(multipleJobName);

			// This object only reads job states. It is disposed before the manager is closed.
			Scheduler scheduler = new Scheduler();
			scheduler.Connect(schedulerHostname);
			printJob(scheduler, singleJobName, singleJobIds, singleTaskLogs);
			printJob(scheduler, multipleJobName, multipleJobIds, multipleTaskLogs);
			scheduler.Dispose();

			manager.close();
			ComSoaClientManager.stopLoggingClientMessages();
		}

		/// <summary>
		/// Waits until the scheduler shows the job's service and broker jobs ended, then prints
		/// them and the task logs.
		/// </summary>
		private static void printJob(Scheduler scheduler, string serviceJobName, int[] jobIds, string[] taskLogs)
		{
			// The ids are printed before waiting, so they appear while the jobs may still run.
			Console.WriteLine("{0}: service job {1}, broker job {2}", serviceJobName, jobIds[0], jobIds[1]);
			foreach(int jobId in jobIds)
			{
				// Each OpenJob call gives a new snapshot, so the job is reopened on every poll.
				// The loop ends at any state but Running, such as Finished, Failed or Canceled.
				while(scheduler.OpenJob(jobId).State == JobState.Running)
				{
					Thread.Sleep(100);
				}
				Console.WriteLine("  job {0}: {1}", jobId, scheduler.OpenJob(jobId).State);
			}
			foreach(string taskLog in taskLogs)
			{
				// Trim drops echo's trailing newline, so each log prints on its own line.
				Console.WriteLine("  {0}: {1}", Path.GetFileName(taskLog), File.ReadAllText(taskLog).Trim());
			}
		}
	}
}
