using System;

namespace Mathworks.HpcServerSoaClient
{
	/// <summary>
	/// This class holds information about a task that is specific to
	/// a task in a SOA job.
	/// </summary>
	public class TaskAttributes
	{
		private int fMatlabTaskId;
		private string fTaskLocation;
		private string fLogLocation;

		public int taskNumber { get { return this.fMatlabTaskId;	} set { this.fMatlabTaskId = value;	} }
		public string taskLocation { get { return this.fTaskLocation; } set { this.fTaskLocation = value; } }
		public string taskLogLocation { get { return this.fLogLocation; } set { this.fLogLocation = value; } }

		/// <summary>
		/// Constructor that takes values for all parameters.
		/// </summary>
		/// <param name="taskNumber">The number of the task.</param>
		/// <param name="taskLoc">The task location.</param>
		/// <param name="logLocation">The task log location.</param>
		public TaskAttributes(int taskNumber, string taskLoc, string logLocation)
		{
			// A null location throws NullReferenceException here; an empty one throws
			// ArgumentException.
			if(taskLoc.Length <= 0)
			{
				throw new ArgumentException("TaskAttributes.TaskAttributes: Task location must be longer than 0 characters.");
			}

			if(logLocation.Length <= 0)
			{
				throw new ArgumentException("TaskAttributes.TaskAttributes: Log location must be longer than 0 characters.");
			}

			this.fMatlabTaskId = taskNumber;
			this.fTaskLocation = taskLoc;
			this.fLogLocation = logLocation;
		}
	}
}
