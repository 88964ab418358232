// Stand-in for the task service that the cluster runs (service name MdcsService): it runs a task's
// command as a process on this machine and gives its exit code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Mathworks.MdcsServiceProxy;

namespace MdcsService
{
	public class TaskService : IMdcsService
	{
		private const int COULD_NOT_START = -1;

		/// <summary>
		/// Runs the command with the request's environment variables, JOB_LOCATION and
		/// TASK_LOCATION set, and appends its output and error to the task log.
		/// </summary>
		public evaluateTaskResponse evaluateTask(evaluateTaskRequest request)
		{
			ProcessStartInfo startInfo = new ProcessStartInfo(request.command, request.arguments);
			startInfo.UseShellExecute = false;
			startInfo.RedirectStandardOutput = true;
			startInfo.RedirectStandardError = true;
			if(request.environmentVariables != null)
			{
				foreach(KeyValuePair<string, string> variable in request.environmentVariables)
				{
					startInfo.EnvironmentVariables[variable.Key] = variable.Value;
				}
			}
			startInfo.EnvironmentVariables["JOB_LOCATION"] = request.jobLocation;
			startInfo.EnvironmentVariables["TASK_LOCATION"] = request.taskLocation;

			Process process;
			try
			{
				process = Process.Start(startInfo);
			}
			catch(Exception exc)
			{
				Trace.WriteLine(string.Format("TaskService.evaluateTask: Could not start {0}: {1}", request.command, exc));
				return new evaluateTaskResponse { evaluateTaskResult = COULD_NOT_START };
			}

			// The session stops the service when it ends; the command, and what it started, end with it.
			int processId = process.Id;
			EventHandler endCommand = (sender, args) => endProcessTree(processId);
			ServiceHostBase host = OperationContext.Current.Host;
			host.Closed += endCommand;
			using(process)
			{
				try
				{
					// Reading blocks a thread, so the error stream gets one of its own. It is a foreground
					// thread, as the service's is, so that it is not ended before the service's when the
					// program ends.
					string error = null;
					Thread errorReader = new Thread(() => error = process.StandardError.ReadToEnd());
					errorReader.Start();
					string output = process.StandardOutput.ReadToEnd();
					errorReader.Join();
					process.WaitForExit();
					File.AppendAllText(request.taskLogLocation, output + error);
					return new evaluateTaskResponse { evaluateTaskResult = process.ExitCode };
				}
				finally
				{
					host.Closed -= endCommand;
				}
			}
		}

		/// <summary>
		/// Ends a process and every process below it, each before its children, so that none starts
		/// another once it has been seen.
		/// </summary>
		private static void endProcessTree(int processId)
		{
			List<int> tree = new List<int> { processId };
			for(int i = 0; i < tree.Count; i++)
			{
				try
				{
					string children = File.ReadAllText(string.Format("/proc/{0}/task/{0}/children", tree[i]));
					tree.AddRange(children.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
				}
				catch(IOException)
				{
					// The process has already ended.
				}
			}
			foreach(int id in tree)
			{
				try
				{
					Process.GetProcessById(id).Kill();
				}
				catch(Exception)
				{
					// The process has already ended.
				}
			}
		}
	}
}
