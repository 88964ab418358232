/*
 * Submits SOA jobs of /bin/sh scripts through a ComSoaClientManager on this machine, then checks
 * the results from outside. Job states are read through a Scheduler and task logs from a folder of
 * the instance's own. The constructor gives each test instance a fresh folder, scheduler and
 * manager. Dispose closes the manager, disposes the scheduler and deletes the folder. Waits go
 * through waitFor, and isDropped treats a refused getJobIds as the manager having let go of the
 * job.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Hpc.Scheduler;
using Microsoft.Hpc.Scheduler.Properties;
using Xunit;

namespace Mathworks.HpcServerSoaClient.Tests
{
	/// <summary>
	/// Runs SOA jobs of /bin/sh commands through the manager, as a COM caller does, on the
	/// scheduler stand-in's head node on this machine.
	/// </summary>
	public class JobTests : IDisposable
	{
		private const string SERVICE_NAME = "MdcsService";
		private const string SHELL = "/bin/sh";

		private readonly string fFolder;
		private readonly Scheduler fScheduler;
		private readonly ComSoaClientManager fManager;

		public JobTests()
		{
			// The "N" form gives 32 hex digits without hyphens, so instances do not share a
			// folder.
			fFolder = Path.Combine(Path.GetTempPath(), "HpcServerSoaClient.Tests." + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(fFolder);
			fScheduler = new Scheduler();
			fManager = new ComSoaClientManager("localhost", fScheduler);
		}

		public void Dispose()
		{
			// The manager is closed while the scheduler it was given is still connected.
			fManager.close();
			fScheduler.Dispose();
			Directory.Delete(fFolder, true);
		}

		[Fact]
		public void singleTaskRunsItsCommandThenItsClientIsDropped()
		{
			string log = inFolder("Task1.log");
			// The matrix row sets GREETING and the service sets TASK_LOCATION, so the log should
			// read "hello from <folder>/Task1".
			string jobName = fManager.submitSingleTaskSoaJob(SHELL, "-c \"echo $GREETING from $TASK_LOCATION\"", 60, 1, null, null,
				new string[,] { { "GREETING", "hello" } }, 1, 1, 1, inFolder("Task1"), log, SERVICE_NAME, fFolder);
			int[] jobIds = fManager.getJobIds(jobName);

			// The two ids, service job and broker job, must differ.
			Assert.Equal(2, jobIds.Distinct().Count());
			waitForJobsFinished(jobIds);
			Assert.Equal("hello from " + inFolder("Task1"), File.ReadAllText(log).Trim());
			// Dropping is polled rather than checked once, as it is observed apart from the jobs
			// finishing.
			waitFor(() => isDropped(jobName));
		}

		[Fact]
		public void everyTaskOfAJobRunsWithItsOwnLocation()
		{
			string jobName = submitTasks(3, "echo $TASK_LOCATION");

			waitForJobsFinished(fManager.getJobIds(jobName));
			for(int task = 1; task <= 3; task++)
			{
				Assert.Equal(inFolder("Task" + task), File.ReadAllText(inFolder("Task" + task + ".log")).Trim());
			}
		}

		[Fact]
		public void taskArraysOfDifferentLengthsAreRefused()
		{
			// Two numbers, two locations and one log do not line up, so the submit is refused.
			Assert.Throws<ArgumentException>(() => fManager.submitMultipleTaskSoaJob(SHELL, "-c true", 60, 1, null, null,
				new string[0, 2], 1, 1, new int[] { 1, 2 }, new string[] { "Task1", "Task2" }, new string[] { "Task1.log" },
				SERVICE_NAME, fFolder));
		}

		[Fact]
		public void requestsBeyondTheLimitWaitTheirTurn()
		{
			// The variable is process-wide, so the finally block clears it for later tests. With a
			// limit of 1, all three logs must still appear, which shows that the extra requests
			// wait instead of being lost.
			Environment.SetEnvironmentVariable("HPCSERVERSOACLIENT_MAX_REQUESTS", "1");
			try
			{
				submitTasks(3, "echo ran");
				waitFor(() => Enumerable.Range(1, 3).All(task => File.Exists(inFolder("Task" + task + ".log"))));
			}
			finally
			{
				Environment.SetEnvironmentVariable("HPCSERVERSOACLIENT_MAX_REQUESTS", null);
			}
		}

		[Fact]
		public void submitFromAttributesRunsTheJobAndGivesItsIds()
		{
			string jobName = ComSoaClientManager.generateUniqueJobName(3);
			int[] jobIds = fManager.submitSoaJob(new SoaJobAttributes("localhost", null, null, 1, 2, SERVICE_NAME, jobName),
				new MatlabJobAttributes(3, SHELL, "-c \"echo $X\"", fFolder, new Dictionary<string, string> { { "X", "dict" } }),
				new TaskAttributes[] { new TaskAttributes(1, inFolder("Task1"), inFolder("Task1.log")) });

			Assert.Equal(2, jobIds.Distinct().Count());
			// Session adds both jobs under the service job name, so each id opens a job of that
			// name.
			Assert.All(jobIds, id => Assert.Equal(jobName, fScheduler.OpenJob(id).Name));
			waitForJobsFinished(jobIds);
			Assert.Equal("dict", File.ReadAllText(inFolder("Task1.log")).Trim());
		}

		[Fact]
		public void jobIdsOfAnUnknownJobAreRefused()
		{
			// A freshly generated name was never submitted.
			Assert.Throws<HpcServerClientException>(() => fManager.getJobIds(ComSoaClientManager.generateUniqueJobName(4)));
		}

		[Fact]
		public async Task submitWhoseSessionMakesNoJobsFails()
		{
			// The connection is to this machine, but no session reaches a head node of this name.
			ComSoaClientManager manager = new ComSoaClientManager("no-such-head-node", fScheduler);
			// The session for this head node name throws before adding any job. The submit must
			// end with an HpcServerClientException within 30 seconds rather than hang.
			Task<Exception> submit = Task.Run(() => Record.Exception(() => manager.submitSingleTaskSoaJob(SHELL, "-c true", 60, 8, null, null,
				new string[0, 2], 1, 1, 1, inFolder("Task1"), inFolder("Task1.log"), SERVICE_NAME, fFolder)));

			Assert.Same(submit, await Task.WhenAny(submit, Task.Delay(30000)));
			Assert.IsAssignableFrom<HpcServerClientException>(await submit);
			manager.close();
		}

		[Fact]
		public void closingARunningJobsClientEndsTheJob()
		{
			string log = inFolder("Task1.log");
			string jobName = fManager.submitSingleTaskSoaJob(SHELL, "-c \"sleep 3; echo late\"", 60, 5, null, null,
				new string[0, 2], 1, 1, 1, inFolder("Task1"), log, SERVICE_NAME, fFolder);
			int[] jobIds = fManager.getJobIds(jobName);
			// One second into "sleep 3", the service job must still be Running.
			Thread.Sleep(1000);
			Assert.Equal(JobState.Running, fScheduler.OpenJob(jobIds[0]).State);

			// Session.Dispose sets both jobs Finished and aborts the service host, whose Closed
			// event ends the task's process tree. Three seconds later, "late" must not be in the
			// log.
			fManager.closeSoaClient(jobName);

			Assert.True(isDropped(jobName));
			waitForJobsFinished(jobIds);
			Thread.Sleep(3000);
			// The ended command may leave no log at all.
			Assert.DoesNotContain("late", File.Exists(log) ? File.ReadAllText(log) : "");
		}

		[Fact]
		public void closingAJobWithRequestsOutstandingLeavesLaterJobsRunning()
		{
			// The test host keeps running after an exception on another thread, which would end a program.
			List<object> unhandled = new List<object>();
			UnhandledExceptionEventHandler record = (sender, args) => unhandled.Add(args.ExceptionObject);
			AppDomain.CurrentDomain.UnhandledException += record;
			// With 20 tasks of three seconds each, requests are still in flight at 1.5 seconds
			// when the client is closed.
			string jobName = submitTasks(20, "sleep 3");
			Thread.Sleep(1500);

			fManager.closeSoaClient(jobName);
			Thread.Sleep(1000);
			AppDomain.CurrentDomain.UnhandledException -= record;
			Assert.Empty(unhandled);

			// The same manager must still run a new job after the earlier one was closed
			// mid-flight.
			string laterJobName = fManager.submitSingleTaskSoaJob(SHELL, "-c \"echo later\"", 60, 7, null, null,
				new string[0, 2], 1, 1, 1, inFolder("Later"), inFolder("Later.log"), SERVICE_NAME, fFolder);
			waitForJobsFinished(fManager.getJobIds(laterJobName));
			Assert.Equal("later", File.ReadAllText(inFolder("Later.log")).Trim());
		}

		[Fact]
		public void jobPastItsTimeoutIsStoppedAndKeepsItsClient()
		{
			// The 2-second timeout ends the 20-second sleep. The ids stay available until
			// closeSoaClient drops the client.
			string jobName = fManager.submitSingleTaskSoaJob(SHELL, "-c \"sleep 20\"", 2, 6, null, null,
				new string[0, 2], 1, 1, 1, inFolder("Task1"), inFolder("Task1.log"), SERVICE_NAME, fFolder);
			int[] jobIds = fManager.getJobIds(jobName);

			waitForJobsFinished(jobIds);
			Assert.Equal(jobIds, fManager.getJobIds(jobName));
			fManager.closeSoaClient(jobName);
			Assert.True(isDropped(jobName));
		}

		private string submitTasks(int count, string script)
		{
			int[] tasks = Enumerable.Range(1, count).ToArray();
			// For example, submitTasks(3, "echo ran") gives tasks 1 to 3, locations folder/Task1
			// to Task3 and logs folder/Task1.log to Task3.log.
			return fManager.submitMultipleTaskSoaJob(SHELL, "-c \"" + script + "\"", 60, 2, null, null, new string[0, 2], 1, count,
				tasks, tasks.Select(task => inFolder("Task" + task)).ToArray(), tasks.Select(task => inFolder("Task" + task + ".log")).ToArray(),
				SERVICE_NAME, fFolder);
		}

		private string inFolder(string name)
		{
			return Path.Combine(fFolder, name);
		}

		private bool isDropped(string jobName)
		{
			try
			{
				fManager.getJobIds(jobName);
				return false;
			}
			catch(HpcServerClientException)
			{
				return true;
			}
		}

		private void waitForJobsFinished(int[] jobIds)
		{
			// Only Finished counts, so a Failed or Canceled job waits out the deadline.
			waitFor(() => jobIds.All(id => fScheduler.OpenJob(id).State == JobState.Finished));
		}

		private static void waitFor(Func<bool> condition)
		{
			DateTime deadline = DateTime.Now.AddSeconds(15);
			while(!condition())
			{
				// The condition is checked before the deadline, so one already true returns at
				// once. After 15 seconds the test fails with this message.
				Assert.True(DateTime.Now < deadline, "Timed out waiting.");
				Thread.Sleep(100);
			}
		}
	}
}
