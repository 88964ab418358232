/*
 * Tests for ComSoaClientManager cover connecting to a scheduler, retrying after a failed connect,
 * refusing calls once closed, and static trace logging to a file. Each connection test builds its
 * own manager and closes it at the end. The logging test starts and stops a process-wide listener
 * around one trace line.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share the process's trace listeners, environment and job table.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mathworks.HpcServerSoaClient.Tests
{
	public class ManagerTests
	{
		[Fact]
		public void connectsOnceOnly()
		{
			ComSoaClientManager manager = new ComSoaClientManager();
			manager.connectToScheduler("localhost");

			Assert.Equal("localhost", manager.schedulerHostname);
			// A second connect throws even with the same hostname.
			Assert.Throws<HpcServerClientException>(() => manager.connectToScheduler("localhost"));
			manager.close();
		}

		[Fact]
		public void failedConnectCanBeRetried()
		{
			ComSoaClientManager manager = new ComSoaClientManager();

			// The failure type is a subclass of HpcServerClientException, and its message names
			// the host.
			HpcServerClientException failure = Assert.Throws<CreateSoaClientException>(() => manager.connectToScheduler("no-such-head-node"));
			Assert.Contains("no-such-head-node", failure.Message);
			// A failed connect leaves the manager unconnected, which is why the retry below is
			// allowed.
			Assert.Null(manager.schedulerHostname);

			manager.connectToScheduler("localhost");
			Assert.Equal("localhost", manager.schedulerHostname);
			manager.close();
		}

		[Fact]
		public void closedManagerRefusesEveryCall()
		{
			ComSoaClientManager manager = new ComSoaClientManager();
			manager.connectToScheduler("localhost");
			manager.close();
			// A repeated close must not throw.
			manager.close();

			Assert.Throws<ObjectDisposedException>(() => manager.connectToScheduler("localhost"));
			Assert.Throws<ObjectDisposedException>(() => manager.getJobIds("MATLAB job 1"));
			Assert.Throws<ObjectDisposedException>(() => manager.closeSoaClient("MATLAB job 1"));
			Assert.Throws<ObjectDisposedException>(() => manager.submitSingleTaskSoaJob("/bin/true", "", 10, 1, null, null,
				new string[0, 2], 1, 1, 1, "Task1", "Task1.log", "MdcsService", "Job1"));
		}

		[Fact]
		public void logsTraceLinesWithTimestampUntilStopped()
		{
			string logFile = Path.GetTempFileName();
			ComSoaClientManager.startLoggingClientMessages(logFile);
			Trace.WriteLine("logged line", "[Job7]");
			ComSoaClientManager.stopLoggingClientMessages();
			// This line must not reach the file, so Assert.Single fails if the listener outlives
			// the stop.
			Trace.WriteLine("line after stop");

			string[] lines = File.ReadAllLines(logFile);
			Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[Job7\]: logged line$", Assert.Single(lines));
			File.Delete(logFile);
		}
	}
}
