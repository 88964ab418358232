// Stand-in for the task service that the cluster runs (service name MdcsService): it runs a task's
// command as a process on this machine and gives its exit code.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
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

			using(process)
			{
				// Reading blocks a thread, so the error stream gets a thread of its own rather than
				// one of the pool's, which the service needs.
				Task<string> error = Task.Factory.StartNew(() => process.StandardError.ReadToEnd(), TaskCreationOptions.LongRunning);
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				File.AppendAllText(request.taskLogLocation, output + error.Result);
				return new evaluateTaskResponse { evaluateTaskResult = process.ExitCode };
			}
		}
	}
}
