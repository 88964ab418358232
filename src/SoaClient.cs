using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Mathworks.Distcomp.DotnetUtilities;
using Mathworks.MdcsServiceProxy;
using Microsoft.Hpc.Scheduler.Session;

namespace Mathworks.HpcServerSoaClient
{
	/// <summary>
	/// Class that holds functionality related to submitting a Service-Oriented
	/// Architecture Job to Mircosoft's HPC Server.
	/// </summary>
	internal class SoaClient : DisposableClass
	{
		/// <summary>
		/// Three separate locks so that running, event subscription and cancelling never block one
		/// another.
		/// </summary>
		private readonly object fRunTheJobFunctionLock;
		private readonly object fJobFinishedEventAccessLock;
		private readonly object fCancelThreadFunctionLock;

		private readonly SoaJobAttributes fSoaJobAttributes;
		private readonly MatlabJobAttributes fMatlabJobAttributes;
		private readonly TaskAttributes[] fTaskInformation;
		private readonly string fTracePrefix;
		private readonly HpcServerV2Api fHpcServerWrapper;

		private MdcsServiceClient fServiceProxyClient;
		private Session fSchedulerSession;

		/// <summary>
		/// Set once by cancelAndJoinSoaClientThread and polled by throwIfNeedToStop at least once
		/// per wait timeout on the SOA thread.
		/// </summary>
		private bool fIsCancelRequested;
		private Thread fSoaClientThread;
		private EventHandler<JobFinishedEventArgs> fJobFinishedEvent;
		private bool fAlreadyRunAJob;
		/// <summary>
		/// Request results and the wait-handle array are kept index-aligned: slot i of one always
		/// belongs to slot i of the other.
		/// </summary>
		private Collection<IAsyncResult> fTasksAsyncResultList;
		private int[] fJobIds;

		/// <summary>
		/// Longest single wait between cancel checks, so a cancel is seen within about one second.
		/// </summary>
		private const int ASYNCHRONOUS_FUNCTION_CALL_TIMEOUT_IN_MILLISECONDS = 1000;
		/// <summary>
		/// Cancel waits at most this long for the SOA thread before giving up and carrying on.
		/// </summary>
		private const int THREAD_JOIN_TIMEOUT_IN_MILLISECONDS = 10000;

		private const bool DEFAULT_EXIT_SYNCHRONIZATION_CONTEXT = false;
		private const int DEFAULT_MAX_SIMULTANEOUS_BROKER_REQUESTS = 100;
		private const string MAX_SIMULTANEOUS_BROKER_REQUESTS_ENVIRONMENT_VARIABLE = "HPCSERVERSOACLIENT_MAX_REQUESTS";

		private const string SOA_THREAD_NAME = "SoaClientThread";
		/// <summary>
		/// WaitHandle.WaitAny and WaitAll accept at most 64 handles, so larger sets are waited on
		/// in blocks of this size.
		/// </summary>
		private const int WAIT_HANDLE_BLOCK_SIZE = 64;

		public event EventHandler<JobFinishedEventArgs> jobFinished
		{
			add 
			{ 
				lock(fJobFinishedEventAccessLock) 
				{
					fJobFinishedEvent += value;
				}
			}
			remove 
			{
				// This check is made outside the lock.
				if(this.fJobFinishedEvent == null) 
				{
					return;
				}

				lock(fJobFinishedEventAccessLock) 
				{
					fJobFinishedEvent -= value;
				}
			}
		}

		public int[] jobIds
		{
			get
			{
				return this.fJobIds;
			}
		}

		/// <summary>
		/// This class contacts Microsoft HPC Server to submit a SOA job to the existing
		/// cluster.
		/// </summary>
		/// <param name="soaJobInformation">Information about the communication with the cluster, where 
		/// the job is being deployed, and also some job-specific information like the name of the
		/// service that HPC is going to use to run the job.</param>
		/// <param name="matlabJobInformation">Information about the MATLAB job.</param>
		/// <param name="taskAttributes">Information that is specific to each task.</param>
		/// <param name="hpcServer">The wrapper used to look up the job ids.</param>
		/// <param name="tracePrefix">The prefix used for trace output.</param>
		public SoaClient(SoaJobAttributes soaJobInformation, MatlabJobAttributes matlabJobInformation, TaskAttributes[] taskAttributes, HpcServerV2Api hpcServer, string tracePrefix)
		{
			this.fRunTheJobFunctionLock = new object();
			this.fJobFinishedEventAccessLock = new object();
			this.fCancelThreadFunctionLock = new object();

			this.fSoaJobAttributes = soaJobInformation;
			this.fMatlabJobAttributes = matlabJobInformation;
			this.fTaskInformation = taskAttributes;
			this.fTracePrefix = tracePrefix;
			this.fHpcServerWrapper = hpcServer;

			this.fServiceProxyClient = null;
			this.fSchedulerSession = null;

			this.fIsCancelRequested = false;
			this.fSoaClientThread = null;
			this.fJobFinishedEvent = null;
			this.fAlreadyRunAJob = false;

			this.fTasksAsyncResultList = null;
			this.fJobIds = null;

			// Asks the session library not to marshal calls back to the creating thread's
			// synchronization context.
			bool exitSynchronizationContext                  = DEFAULT_EXIT_SYNCHRONIZATION_CONTEXT;
			IntPtr synchronizationContextOnInitiatingThread = new IntPtr(0);

			Session.SetInterfaceMode(exitSynchronizationContext, synchronizationContextOnInitiatingThread);
		}

		/// <summary>
		/// Runs all tasks in a SOA job.  The implementation using custom WCF bindings, SOA
		/// will call the user job until all tasks are run or the client is cancaled.
		/// </summary>
		public void runTheJob()
		{
			this.throwIfDisposed();
			
			lock(this.fRunTheJobFunctionLock)
			{
				this.fAlreadyRunAJob = true;
			}
			Trace.WriteLine("SoaClient.runTheJob: Creating client thread.", fTracePrefix);

			try
			{
				// All session work runs on this thread so that runTheJob returns at once;
				// completion is reported through jobFinished.
				this.fSoaClientThread = new Thread(this.createSessionAndEvaluateTasks);
				this.fSoaClientThread.Name = SOA_THREAD_NAME;

				// Do not join on the background thread, if MATLAB takes down, we do not want to hang
				this.fSoaClientThread.IsBackground = true;
				this.fSoaClientThread.Start();

				// Runs after the thread has started. If it throws, the thread is cancelled and
				// joined before the exception is rethrown.
				this.fJobIds = this.fHpcServerWrapper.findSoaJobIdsFromJobName(fSoaJobAttributes.serviceJobName);
			}
			catch(Exception exc)
			{
				Trace.WriteLine(string.Format("SoaClient.runTheJob: Exception caught: {0}", exc), this.fTracePrefix);
				this.cancelAndJoinSoaClientThread();
				throw;
			}
		}

		/// <summary>
		/// When the job has finished, this function calls the appropriate delegate as specified
		/// by the user.
		/// </summary>
		/// <param name="serviceJobName">The name of the service job that has finished.</param>
		private void onJobFinished(object serviceJobName)
		{
			// Takes a snapshot of the handler list under the lock so that subscribers changing
			// during the call cannot affect it.
			EventHandler<JobFinishedEventArgs> tempJobFinishedEvent = null;
			lock(this.fJobFinishedEventAccessLock)
			{
				tempJobFinishedEvent = this.fJobFinishedEvent;
			}

			if(tempJobFinishedEvent == null)
			{
				return;
			}

			// Handler exceptions are only traced; an exception escaping a thread-pool item would
			// end the process.
			try
			{
				string svcJobName = serviceJobName as string;
				tempJobFinishedEvent(this, new JobFinishedEventArgs(svcJobName));
			}
			catch(Exception exc)
			{
				Trace.WriteLine(string.Format("SoaClient.onJobFinished: Failed to call event handler.  Reason: {0}", exc), this.fTracePrefix);
			}
		}

		private void createSessionAndEvaluateTasks()
		{
			try
			{
				Trace.WriteLine("SoaClient.createSessionAndEvaluateTasks: client thread started.", this.fTracePrefix);
				this.createSessionAndProxyClientInterruptible();

				this.evaluateAllTasksInterruptible();

				Trace.WriteLine("SoaClient.createSessionAndEvaluateTasks: all tasks have finished.", this.fTracePrefix);
				// Queued to the thread pool so that user handlers do not run on the SOA thread or
				// delay its cleanup in the finally block.
				ThreadPool.QueueUserWorkItem(this.onJobFinished, this.fSoaJobAttributes.serviceJobName);
			}
			catch(Exception exc)
			{
				// A cancel or timeout ends up here as a JobCancelException or JobTimeoutException,
				// so jobFinished is not raised in that case.
				Trace.WriteLine(string.Format("SoaClient.createSessionAndEvaluateTasks: Exception caught: {0}\n\tStack trace:\r\n\t{1}", exc, exc.StackTrace), this.fTracePrefix);
			}
			finally
			{
				Trace.WriteLine("SoaClient.createSessionAndEvaluateTasks: cleaning up the service client.", this.fTracePrefix);
				this.closeServiceProxyClient();

				Trace.WriteLine("SoaClient.createSessionAndEvaluateTasks: cleaning up the service session.", this.fTracePrefix);
				this.closeSession();
			}
		}

		private void createSessionAndProxyClientInterruptible()
		{
			try
			{
				Trace.WriteLine("SoaClient.createSessionAndProxyClientInterruptible: Creating session.", this.fTracePrefix);

				// Creation is asynchronous so that a cancel can still be noticed while the session
				// is being started.
				IAsyncResult asyncResult = Session.BeginCreateSession(this.fSoaJobAttributes.getSessionStartInfo(), null, null);
				using(asyncResult.AsyncWaitHandle)
				{
					Trace.WriteLine("SoaClient.createSessionAndProxyClientInterruptible: Waiting for session to finish creating.", this.fTracePrefix);
					bool done = false;
					while(!done)
					{
						// A one-second poll; throwIfNeedToStop runs after every wakeup, and once
						// creation has finished only after the session is stored, so that it is closed.
						done = asyncResult.AsyncWaitHandle.WaitOne(ASYNCHRONOUS_FUNCTION_CALL_TIMEOUT_IN_MILLISECONDS, false);
						if(!done)
						{
							this.throwIfNeedToStop();
						}
					}

					this.fSchedulerSession = Session.EndCreateSession(asyncResult);
					this.throwIfNeedToStop();
					Trace.WriteLine("SoaClient.createSessionAndProxyClientInterruptible: Session created.", this.fTracePrefix);
				}

				Trace.WriteLine("SoaClient.createSessionAndProxyClientInterruptible: Creating client.", this.fTracePrefix);
				// The client constructor doesn't take very long
				NetTcpBinding standardBinding = new NetTcpBinding(SecurityMode.Transport, false);
				this.fServiceProxyClient = new MdcsServiceClient(standardBinding, this.fSchedulerSession.EndpointReference);
				// The operation timeout comes from the job timeout in seconds; int.MaxValue means
				// no limit.
				this.setChannelTimeout(this.fServiceProxyClient, this.fMatlabJobAttributes.timeout);
			}
			catch(Exception exc)
			{
				// Partly created resources are released here before rethrowing, so the caller
				// never sees a half-built client.
				this.closeServiceProxyClient();
				this.closeSession();

				Trace.WriteLine(string.Format("SoaClient.createSessionAndProxyClientInterruptible: Exception occurred: {0}", exc),
					this.fTracePrefix);

				throw;
			}
		}

		/// <summary>
		/// Submits all tasks to the newly-created session.  The tasks are submitted in a waterfall
		/// manner, but limiting the number of tasks that are submitted to HPC Server at one time.
		/// These tasks get put in HPC at a pre-defined broker node, until the scheduler has been
		/// able to start all of them.  In order to prevent a broker-node flood, we limit the number
		/// of tasks submitted to 2*maxResourceUnits.
		/// </summary>
		private void evaluateAllTasksInterruptible()
		{
			try
			{
				int numTasks = this.fTaskInformation.Length;

				Trace.WriteLine(string.Format("SoaClient.evaluateAllTasksInterruptible: Evaluating {0} tasks.", numTasks), 
					this.fTracePrefix);

				// Deadline when this job is expected to finish.
				DateTime jobFinishTime = DateTime.Now.AddSeconds(this.fMatlabJobAttributes.timeout);

				// Get the max simultaneous broker requests that we are allowed to have
				int maxBrokerRequests = this.getMaxBrokerRequests();
				
				// Submit fewer tasks if there are fewer tasks to submit
				maxBrokerRequests = Math.Min(maxBrokerRequests, numTasks);

				// Tasks are taken in array order. The limit is never above the task count, so the
				// handle array is never longer than needed.
				Queue<TaskAttributes> taskQueue       = new Queue<TaskAttributes>(this.fTaskInformation);
				this.fTasksAsyncResultList            = new Collection<IAsyncResult>();
				WaitHandle[] taskWaitHandlesArray     = new WaitHandle[maxBrokerRequests];

				int index = 0;
				while(taskQueue.Count > 0)
				{
					// Max broker requests are pending with HPCS.  We will always have at most 
					// maxResourceUnits tasks running on the cluster and at most 
					// maxBrokerRequests-maxResourceUnits tasks in the "queued" state.  It may
					// initially look like maxBrokerRequests requests are pending, but while we wait, some may
					// finish and move onto a compute node.  These compute nodes will not wait
					// for data to be sent back, so this is not a leak.
					if(this.fTasksAsyncResultList.Count >= maxBrokerRequests)
					{
						// We wait for a task to finish.
						int idxOfTaskFinished = this.waitForAnyToFinishInBlocksInterruptible(
							taskWaitHandlesArray, jobFinishTime);

						// ...then we get the result from the finished task.
						this.endEvaluateTask(this.fTasksAsyncResultList, taskWaitHandlesArray, idxOfTaskFinished);
						// The finished slot is reused: the next request is inserted at the index
						// that was just freed, which keeps the list and the array aligned.
						index = idxOfTaskFinished;
					}

					try
					{
						// We add another task to the running tasks...
						this.beginEvaluateTaskFromQueue(taskQueue, this.fTasksAsyncResultList, taskWaitHandlesArray, index);
					}
					catch(Exception)
					{
						// Since we failed to add this task, continue to start other tasks
						// and just ignore this one
						continue;
					}
					// Only advanced after a request has been started, so until the limit is
					// reached the slots fill in order 0, 1, 2 and so on.
					index++;
				}

				// Note: updates taskWaitHandlesArray, which is getting used in the waits below 
				if(this.fTasksAsyncResultList.Count != maxBrokerRequests)
				{
					// If fewer requests than the limit are outstanding, the fixed-size array has
					// unused entries, so it is rebuilt from the live requests.
					taskWaitHandlesArray = this.getWaitHandlesFromAsyncResultList(fTasksAsyncResultList);
				}

				// finish up all of the remaining tasks
				// We allow iterating over just the waithandles b/c all tasks have been begun.
				// Thus, once a task finishes, we will not start another while we are still
				// waiting for the remaining tasks to finish
				this.waitForAllToFinishInBlocksInterruptible(taskWaitHandlesArray, jobFinishTime);
				this.endEvaluateAllTasks(this.fTasksAsyncResultList, taskWaitHandlesArray);

				// Cleared only after every result has been ended, so dispose closes only handles
				// that are still outstanding.
				this.fTasksAsyncResultList = null;
			}
			catch(CommunicationException exc)
			{
				Trace.WriteLine(string.Format("SoaClient.evaluateAllTasksInterruptible: Connection Broken: {0}", exc), 
					this.fTracePrefix);

				throw;
			}
			catch(ThreadAbortException)
			{
				Trace.WriteLine("SoaClient.evaluateAllTasksInterruptible: Thread was aborted.",
					 this.fTracePrefix);

				throw;
			}
			catch(Exception exc)
			{
				Trace.WriteLine(string.Format("SoaClient.evaluateAllTasksInterruptible: Exception caught: {0}", exc),
					this.fTracePrefix);

				throw;
			}
		}

		/// <summary>
		/// Splits the handles into blocks of at most blockSize in order. For example, 150 handles
		/// give blocks of 64, 64 and 22.
		/// </summary>
		private WaitHandle[][] createJaggedWaitHandleArray(WaitHandle[] waitHandles1D, int blockSize,
																			out int numBlocks)
		{
			WaitHandle[][] waitHandles2D = null;

			int remainder            = 0;
			int quotient             = Math.DivRem(waitHandles1D.Length, blockSize, out remainder);
			bool hasRemainder        = false;

			numBlocks                = quotient;
			if(remainder != 0)
			{
				numBlocks++;
				hasRemainder = true;
			}

			waitHandles2D            = new WaitHandle[numBlocks][];

			int currentBlockSize     = 0;
			for(int i=0; i < numBlocks; i++)
			{
				currentBlockSize     = blockSize;
				if(hasRemainder && i == numBlocks-1)
				{
					currentBlockSize = remainder;
				}

				waitHandles2D[i]        = new WaitHandle[currentBlockSize];
				for(int j=0; j < currentBlockSize; j++)
				{
					waitHandles2D[i][j] = waitHandles1D[i*blockSize + j];
				}
			}

			return waitHandles2D;
		}

		/// <summary>
		/// Returns the index of a finished handle within the flat array, as block*blockSize plus
		/// the offset in the block. Throws on cancel or once the deadline has passed.
		/// </summary>
		private int waitForAnyToFinishInBlocksInterruptible(WaitHandle[] waitHandles1D, 
																				DateTime jobFinishTimeout)
		{
			int numBlocks                        = 0;
			int blockSize                        = WAIT_HANDLE_BLOCK_SIZE;
			WaitHandle[][] waitHandles2D         = this.createJaggedWaitHandleArray(waitHandles1D, blockSize, out numBlocks);

			int[] timeoutValues                  = this.getTimeoutValues(numBlocks);

			int currValueIdx                     = 0;
			int currTimeout                      = 0;
			while(true)
			{
				// The per-block wait grows through the timeout table and then stays at its last
				// value.
				if(currValueIdx < timeoutValues.Length)
				{
					currTimeout                  = timeoutValues[currValueIdx];
					currValueIdx++;
				}

				for(int i=0; i<numBlocks; i++)
				{
					int result = WaitHandle.WaitAny(waitHandles2D[i], currTimeout, false);
					if(result != WaitHandle.WaitTimeout)
					{
						return (i*blockSize + result);
					}

					// We have timed out.  Check to see if the timing out was because
					// of an error or because we've been canceled.
					this.throwIfNeedToStop(jobFinishTimeout);
				}

				// all handles have timed out, increase the wait time
			}
		}

		/// <summary>
		/// Returns once every block has fully signalled. A block that is finished is not waited on
		/// again; cancel and the deadline are checked after each block.
		/// </summary>
		private void waitForAllToFinishInBlocksInterruptible(WaitHandle[] waitHandles1D, 
																			DateTime jobFinishTimeout)
		{
			int numBlocks         = 0;
			int blockSize         = WAIT_HANDLE_BLOCK_SIZE;
			WaitHandle[][] waitHandles2D = this.createJaggedWaitHandleArray(waitHandles1D, blockSize, out numBlocks);

			int currTimeout                        = SoaClient.ASYNCHRONOUS_FUNCTION_CALL_TIMEOUT_IN_MILLISECONDS;
			Collection<int> waitHandleBlocksDone = new Collection<int>();
			while(waitHandleBlocksDone.Count != numBlocks)
			{
				for(int i=0; i < numBlocks; i++)
				{
					// Stop waiting if the job is canceled or if we timeout.
					if(!waitHandleBlocksDone.Contains(i) && WaitHandle.WaitAll(waitHandles2D[i], currTimeout, false))
					{
						waitHandleBlocksDone.Add(i);
					}

					// We have timed out.  Check to see if the timing out was because
					// of an error or because we've been canceled.
					this.throwIfNeedToStop(jobFinishTimeout);
				}
			}
		}

		/// <summary>
		/// Builds a rising list of wait times ending at 1000/numBlocks ms, so that one full pass
		/// over all blocks takes about one second at most.
		/// </summary>
		private int[] getTimeoutValues(int numBlocks)
		{
			int totalTimeoutInMs   = SoaClient.ASYNCHRONOUS_FUNCTION_CALL_TIMEOUT_IN_MILLISECONDS;
			int quotient           = totalTimeoutInMs/numBlocks;

			int baseValue          = 1;
			int[] expValues        = new int[]{1, 2, 4, 8, 16, 32, 64, 128};

			int sum                = 0;
			foreach(int val in expValues)
			{
				sum += val;
			}

			// Uses integer division. For example, with numBlocks=1: quotient=1000, sum=255 and
			// constant=999/255=3, which gives 1, 4, 10, 22, 46, 94, 190, 382 and 1000.
			double constant        = (quotient - baseValue)/sum;
			int[] timeoutValues    = new int[expValues.Length+2];
			timeoutValues[0]       = baseValue;

			for(int i=0; i < expValues.Length; i++)
			{
				timeoutValues[i+1] = (int)(expValues[i] * constant + timeoutValues[i]);
			}

			timeoutValues[timeoutValues.Length-1] = quotient;

			return timeoutValues;
		}

		private WaitHandle[] getWaitHandlesFromAsyncResultList(Collection<IAsyncResult> taskAsyncResultList)
		{
			WaitHandle[] taskWaitHandles = null;
			// An empty list yields null, not an empty array.
			if(taskAsyncResultList.Count == 0)
			{
				return taskWaitHandles;
			}

			try
			{
				taskWaitHandles = new WaitHandle[taskAsyncResultList.Count];
				int index = 0;
				foreach(IAsyncResult asyncResult in taskAsyncResultList)
				{
					taskWaitHandles[index] = asyncResult.AsyncWaitHandle;
					index++;
				}
			}
			catch(Exception exc)
			{
				Trace.WriteLine(string.Format("SoaClient.getWaitHandlesFromAsyncResultList: Failed to get WaitHandles from IAsyncResults: {0}", exc));
				throw;
			}

			return taskWaitHandles;
		}

		/// <summary>
		/// A positive value in the environment variable overrides the limit. Otherwise the limit is
		/// max(100, 2*max units); for example, 80 units give 160.
		/// </summary>
		private int getMaxBrokerRequests()
		{
			int numJobRequestsPerUnit = 2;
			int minNumBrokerRequests = numJobRequestsPerUnit * fSoaJobAttributes.maxmimumNumberOfResourceUnits;

			int maxBrokerRequests     = 0;
			try
			{
				if(!int.TryParse(Environment.GetEnvironmentVariable(
										MAX_SIMULTANEOUS_BROKER_REQUESTS_ENVIRONMENT_VARIABLE), 
										out maxBrokerRequests) || maxBrokerRequests <= 0)
				{
					maxBrokerRequests = Math.Max(DEFAULT_MAX_SIMULTANEOUS_BROKER_REQUESTS, minNumBrokerRequests);
				}

				// A value below 2*max units is only traced and is still used.
				if(maxBrokerRequests < minNumBrokerRequests)
				{
					Trace.WriteLine(string.Format("SoaClient.getMaxBrokerRequests: " + 
						"Maximum number of broker requests specified in the environment variable is less than {0}*maxResourceUnits.", numJobRequestsPerUnit),
						this.fTracePrefix);
				}
			}
			catch(Exception exc)
			{
				Trace.WriteLine(string.Format("SoaClient.getMaxBrokerRequests: Failed to set the maximum number of requests from environment variable.  Reason: {0}", exc), this.fTracePrefix);
				maxBrokerRequests = Math.Max(DEFAULT_MAX_SIMULTANEOUS_BROKER_REQUESTS, minNumBrokerRequests);
			}

			Trace.WriteLine(string.Format("SoaClient.getMaxBrokerRequests: Using {0} max requests.", maxBrokerRequests), this.fTracePrefix);

			return maxBrokerRequests;
		}

		private void beginEvaluateTaskFromQueue(Queue<TaskAttributes> taskQueue, 
															Collection<IAsyncResult> taskAsyncResultList,
															WaitHandle[] waitHandlesArray, int index)
		{
			try
			{
				TaskAttributes taskInfo = taskQueue.Dequeue();

				IAsyncResult asyncResult = null;
				try
				{
					evaluateTaskRequest request = new evaluateTaskRequest(
						this.fMatlabJobAttributes.matlabJobId, taskInfo.taskNumber, this.fMatlabJobAttributes.matlabCommand, 
						this.fMatlabJobAttributes.matlabArguments, this.fMatlabJobAttributes.jobLocation, 
						taskInfo.taskLocation, taskInfo.taskLogLocation, fMatlabJobAttributes.environmentVariables);

					asyncResult = this.fServiceProxyClient.BeginevaluateTask(request, null, null);

					// Insert, not assignment, because the finished entry was removed earlier with
					// RemoveAt, so the list stays aligned with the array index.
					taskAsyncResultList.Insert(index, asyncResult);
					waitHandlesArray[index] = asyncResult.AsyncWaitHandle;
				}
				catch(Exception exc)
				{
					// Undoes a partial start so that a failed task leaves no entry behind in the
					// list or the array.
					if(asyncResult != null)
					{
						taskAsyncResultList.Remove(asyncResult);
						asyncResult.AsyncWaitHandle.Close();
						waitHandlesArray[index] = null;
					}

					throw new HpcServerClientException(string.Format("Failed to begin task evaluation for task {0}: {1}", taskInfo.taskNumber, exc));
				}
			}
			catch(Exception exc)
			{
				Trace.WriteLine(string.Format("SoaClient.beginEvaluateTaskFromQueue: Failed to dequeue and begin task evaluation: {0}", exc));
				throw;
			}
		}

		private void endEvaluateTask(Collection<IAsyncResult> taskAsyncResults, WaitHandle[] waitHandlesArray,
												int index)
		{
			try
			{
				// Removed before EndevaluateTask, so the slot is freed even if ending the task
				// throws.
				IAsyncResult taskAsyncResult = taskAsyncResults[index];
				taskAsyncResults.RemoveAt(index);

				WaitHandle taskResult = waitHandlesArray[index];

				try
				{
					// A result of -1 is only traced; it does not fail the job.
					if(this.fServiceProxyClient.EndevaluateTask(taskAsyncResult).evaluateTaskResult == -1)
					{
						Trace.WriteLine("SoaClient.endEvaluateTask: Task result was -1.", this.fTracePrefix);
					}
				}
				finally
				{
					// Closed in finally so the handle is released whatever EndevaluateTask does.
					taskResult.Close();
					waitHandlesArray[index] = null;
				}
			}
			catch(Exception exc)
			{
				Trace.WriteLine(string.Format("SoaClient.endEvaluateTask: Failed to end task evaluation: {0}", exc));
				throw;
			}
		}

		private void endEvaluateAllTasks(Collection<IAsyncResult> taskAsyncResults,
												WaitHandle[] waitHandlesArray)
		{
			// Some number of tasks might have errored out with an unknown
			// error.  In order to make sure we call EndevaluateTask on all tasks,
			// we place the index of all old tasks in oldTasksCollection
			Collection<int> oldTaskIndicesCollection = new Collection<int>();

			try
			{
				// Every task is ended even if earlier ones fail. Failures are gathered and
				// reported together in one exception after the loop.
				for(int i=0; i < taskAsyncResults.Count; i++)
				{
					IAsyncResult taskAsyncResult = taskAsyncResults[i];
					WaitHandle taskResult        = waitHandlesArray[i];

					try
					{
						try
						{
							if(this.fServiceProxyClient.EndevaluateTask(taskAsyncResult).evaluateTaskResult == -1)
							{
								Trace.WriteLine("SoaClient.endEvaluateTask: Task result was -1.", this.fTracePrefix);
							}
						}
						catch(Exception exc)
						{
							Trace.WriteLine(string.Format("SoaClient.endEvaluateTask: Error ending task evaluation for task at index {0}.  Reason: {1}", i, exc));
							oldTaskIndicesCollection.Add(i);
						}
					}
					finally
					{
						taskResult.Close();
						waitHandlesArray[i] = null;
					}
				}

				taskAsyncResults.Clear();
			}
			catch(Exception exc)
			{
				Trace.WriteLine(string.Format("SoaClient.endEvaluateTask: Failed to end task evaluation: {0}", exc));
				throw;
			}

			if(oldTaskIndicesCollection.Count > 0)
			{
				StringBuilder oldTaskIndicesBuilder = new StringBuilder("Failed to end the tasks at the following indices:");
				foreach(int invalidTaskIdx in oldTaskIndicesCollection)
				{
					oldTaskIndicesBuilder.AppendFormat(" {0}", invalidTaskIdx);
				}

				// Throw in case any of the tasks have error-ed out
				throw new HpcServerClientException(oldTaskIndicesBuilder.ToString());
			}
		}

		/// <summary>
		/// Throws a JobTimeoutException if the job is finished or a JobCancelException if the
		/// job has been canceled.
		/// </summary>
		/// <param name="jobFinishTime">The deadline by which the job must finish.</param>
		private void throwIfNeedToStop(DateTime jobFinishTime)
		{
			this.throwIfNeedToStop();

			// The deadline check comes after the cancel check, so a cancel takes priority over a
			// timeout.
			if(DateTime.Now.CompareTo(jobFinishTime) >= 0)
			{
				throw new JobTimeoutException("Tasks did not complete within the specified timeout.");
			}
		}

		private void throwIfNeedToStop()
		{
			if(this.fIsCancelRequested)
			{
				throw new JobCancelException("Cancel was requested.");
			}
		}

		private void setChannelTimeout(MdcsServiceClient proxyClient, int timeoutInSeconds)
		{
			TimeSpan channelTimeout;
			if(timeoutInSeconds == int.MaxValue)
			{
				channelTimeout = TimeSpan.MaxValue;
			}
			else
			{
				channelTimeout = TimeSpan.FromSeconds(timeoutInSeconds);
			}
			proxyClient.InnerChannel.OperationTimeout = channelTimeout;
		}

		private void closeServiceProxyClient()
		{
			if(this.fServiceProxyClient == null)
			{
				return;
			}

			try
			{
				Trace.WriteLine("SoaClient.closeServiceProxyClient: Closing the service client", this.fTracePrefix);
				// A communication failure while closing is traced and swallowed, because the
				// channel may already have timed out during a long task.
				this.fServiceProxyClient.Close();
			}
			catch(CommunicationException exc)
			{
				// The communication channel timed out between the last call to the service and
				// when the user explicitly closed the service client (we may timeout waiting for
				// a user function to finish)
				Trace.WriteLine(string.Format("SoaClient.closeServiceProxyClient: Communication Timed Out when closing the client: {0}", exc), this.fTracePrefix);
				Trace.WriteLine(exc.StackTrace);
			}
			finally
			{
				this.fServiceProxyClient = null;
			}
		}

		private void closeSession()
		{
			if(this.fSchedulerSession == null)
			{
				return;
			}

			try
			{
				this.fSchedulerSession.Dispose();
			}
			catch(Exception exc)
			{
				Trace.WriteLine(string.Format("SoaClient.closeSession: Exception caught: {0}", exc));
			}
			finally
			{
				this.fSchedulerSession = null;
			}
		}

		private void cancelAndJoinSoaClientThread()
		{
			lock(this.fCancelThreadFunctionLock)
			{
				// Only the first call does anything; later calls, including those from dispose,
				// return at once.
				if(this.fIsCancelRequested)
				{
					return;
				}

				this.fIsCancelRequested = true;
				try
				{
					// OK for the cancel thread to sleep here, the thread we are wating on is our own SOA thread.
					if(this.fSoaClientThread != null && this.fSoaClientThread.IsAlive && 
						!this.fSoaClientThread.Join(THREAD_JOIN_TIMEOUT_IN_MILLISECONDS))
					{
						Trace.WriteLine("SoaClient.disposeManagedResources: SOA thread failed to finish within the specified timeout.", this.fTracePrefix);
					}

				}
				catch(Exception exc)
				{
					Trace.WriteLine(string.Format("SoaClient.disposeManagedResources: Failed to wait for SOA thread to finish.  Reason: {0}", exc), this.fTracePrefix);
				}
				finally
				{
					this.fSoaClientThread = null;
				}
			}
		}

		protected override void disposeManagedResources()
		{
			Trace.WriteLine("SoaClient.disposeManagedResources: About to set cancel flag to true.", this.fTracePrefix);
			// Cancel and join come first so that the client and session are not closed while the
			// SOA thread is still using them.
			this.cancelAndJoinSoaClientThread();

			this.closeServiceProxyClient();
			this.closeSession();

			if(this.fTasksAsyncResultList != null)
			{
				foreach(IAsyncResult tasksAsyncResult in this.fTasksAsyncResultList)
				{
					tasksAsyncResult.AsyncWaitHandle.Close();
				}

				fTasksAsyncResultList.Clear();
				fTasksAsyncResultList = null;
			}

			lock(this.fJobFinishedEventAccessLock)
			{
				this.fJobFinishedEvent = null;
			}
		}

		protected override void disposeUnmanagedResources() {}
	}
}
