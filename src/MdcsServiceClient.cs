using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;

namespace Mathworks.MdcsServiceProxy
{
	/// <summary>
	/// The contract of the task service that the cluster runs: evaluateTask runs one task and gives
	/// its exit code.
	/// </summary>
	[ServiceContract]
	public interface IMdcsService
	{
		[OperationContract]
		evaluateTaskResponse evaluateTask(evaluateTaskRequest request);
	}

	[MessageContract(WrapperName = "evaluateTask")]
	public class evaluateTaskRequest
	{
		[MessageBodyMember(Order = 0)] public int jobNumber;
		[MessageBodyMember(Order = 1)] public int taskNumber;
		[MessageBodyMember(Order = 2)] public string command;
		[MessageBodyMember(Order = 3)] public string arguments;
		[MessageBodyMember(Order = 4)] public string jobLocation;
		[MessageBodyMember(Order = 5)] public string taskLocation;
		[MessageBodyMember(Order = 6)] public string taskLogLocation;
		[MessageBodyMember(Order = 7)] public Dictionary<string, string> environmentVariables;

		public evaluateTaskRequest()
		{
		}

		public evaluateTaskRequest(int jobNumber, int taskNumber, string command, string arguments,
			string jobLocation, string taskLocation, string taskLogLocation, Dictionary<string, string> environmentVariables)
		{
			this.jobNumber = jobNumber;
			this.taskNumber = taskNumber;
			this.command = command;
			this.arguments = arguments;
			this.jobLocation = jobLocation;
			this.taskLocation = taskLocation;
			this.taskLogLocation = taskLogLocation;
			this.environmentVariables = environmentVariables;
		}
	}

	[MessageContract(WrapperName = "evaluateTaskResponse")]
	public class evaluateTaskResponse
	{
		/// <summary>
		/// The task's exit code, or -1 where it could not start.
		/// </summary>
		[MessageBodyMember(Order = 0)] public int evaluateTaskResult;
	}

	/// <summary>
	/// The client of the task service. Two requests in flight on one net.tcp channel hang under
	/// Mono, so each begun request makes its call once the one begun before it has ended.
	/// </summary>
	public class MdcsServiceClient : ClientBase<IMdcsService>
	{
		private readonly object fLastRequestLock;
		/// <summary>
		/// The request begun last; the next one follows it.
		/// </summary>
		private Task fLastRequest;

		public MdcsServiceClient(Binding binding, EndpointAddress remoteAddress)
			: base(binding, remoteAddress)
		{
			fLastRequestLock = new object();
			fLastRequest = Task.FromResult(0);
		}

		public IAsyncResult BeginevaluateTask(evaluateTaskRequest request, AsyncCallback callback, object asyncState)
		{
			Task<evaluateTaskResponse> evaluation;
			lock(fLastRequestLock)
			{
				// The call blocks its thread, so it gets a thread of its own rather than one of the pool's,
				// which the channel needs to receive.
				evaluation = fLastRequest.ContinueWith(previous => Channel.evaluateTask(request),
					CancellationToken.None, TaskContinuationOptions.LongRunning, TaskScheduler.Default);
				fLastRequest = evaluation;
			}
			return new EvaluationAsyncResult(evaluation, callback, asyncState);
		}

		public evaluateTaskResponse EndevaluateTask(IAsyncResult result)
		{
			return ((EvaluationAsyncResult)result).evaluation.GetAwaiter().GetResult();
		}

		/// <summary>
		/// One request's IAsyncResult. Its wait handle is its own, so that the caller may close it at
		/// any time, also while the request is still running.
		/// </summary>
		private class EvaluationAsyncResult : IAsyncResult
		{
			private readonly ManualResetEvent fFinished;

			public EvaluationAsyncResult(Task<evaluateTaskResponse> evaluation, AsyncCallback callback, object asyncState)
			{
				this.evaluation = evaluation;
				AsyncState = asyncState;
				fFinished = new ManualResetEvent(false);
				evaluation.ContinueWith(finished =>
				{
					try
					{
						fFinished.Set();
					}
					catch(ObjectDisposedException)
					{
						// The caller has closed the handle and waits no more.
					}
					if(callback != null)
					{
						callback(this);
					}
				});
			}

			public Task<evaluateTaskResponse> evaluation { get; private set; }
			public object AsyncState { get; private set; }
			public WaitHandle AsyncWaitHandle { get { return fFinished; } }
			public bool CompletedSynchronously { get { return false; } }
			public bool IsCompleted { get { return evaluation.IsCompleted; } }
		}
	}
}
