// Stand-in for the HPC Pack scheduler API (Microsoft.Hpc.Scheduler): a head node on this machine,
// in-process. Its jobs are in one process-wide table, which Session fills.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using Microsoft.Hpc.Scheduler.Properties;

namespace Microsoft.Hpc.Scheduler
{
	public class SchedulerException : Exception
	{
		public SchedulerException(string message)
			: base(message)
		{
		}
	}

	public interface IScheduler : IDisposable
	{
		void Connect(string cluster);
		Version GetServerVersion();
		IFilterCollection CreateFilterCollection();
		ISchedulerCollection GetJobList(IFilterCollection filter, ISortCollection sort);
		ISchedulerJob OpenJob(int jobId);
		void CancelJob(int jobId, string message);
	}

	public interface ISchedulerJob
	{
		int Id { get; }
		string Name { get; }
		JobState State { get; }
		void Refresh();
	}

	public interface ISchedulerCollection : IEnumerable
	{
	}

	public interface ISortCollection
	{
	}

	public interface IFilterCollection
	{
		void Add(FilterOperator filterOperator, PropId propId, object value);
		void Add(FilterProperty filterProperty);
	}

	public enum FilterOperator { Equal }

	public class FilterProperty
	{
		private readonly PropertyId fPropertyId;
		private readonly object fValue;

		public FilterProperty(FilterOperator filterOperator, PropertyId propertyId, object value)
		{
			fPropertyId = propertyId;
			fValue = value;
		}

		/// <summary>
		/// Equal is the only operator: the job's property must equal the value.
		/// </summary>
		internal bool matches(SchedulerJob job)
		{
			object jobValue = fPropertyId.propId == PropId.Job_Name ? (object)job.Name : job.Type;
			return jobValue.Equals(fValue);
		}
	}

	internal class FilterCollection : List<FilterProperty>, IFilterCollection
	{
		public void Add(FilterOperator filterOperator, PropId propId, object value)
		{
			Add(new FilterProperty(filterOperator, new PropertyId(propId), value));
		}
	}

	internal class JobCollection : List<ISchedulerJob>, ISchedulerCollection
	{
	}

	/// <summary>
	/// A copy of one job of the head node, as it was when opened or last refreshed.
	/// </summary>
	public class SchedulerJob : ISchedulerJob
	{
		/// <summary>
		/// The head node's jobs; a job's id is its place in the table plus one.
		/// </summary>
		private static readonly List<SchedulerJob> sJobTable = new List<SchedulerJob>();

		private SchedulerJob(int id, string name, JobType type, JobState state)
		{
			Id = id;
			Name = name;
			Type = type;
			State = state;
		}

		public int Id { get; private set; }
		public string Name { get; private set; }
		public JobState State { get; private set; }
		internal JobType Type { get; private set; }

		public void Refresh()
		{
			State = open(Id).State;
		}

		/// <summary>
		/// Adds a running job to the head node and gives its id.
		/// </summary>
		internal static int add(string name, JobType type)
		{
			lock(sJobTable)
			{
				sJobTable.Add(new SchedulerJob(sJobTable.Count + 1, name, type, JobState.Running));
				return sJobTable.Count;
			}
		}

		internal static void setState(int id, JobState state)
		{
			lock(sJobTable)
			{
				find(id).State = state;
			}
		}

		internal static SchedulerJob open(int id)
		{
			lock(sJobTable)
			{
				return find(id).copy();
			}
		}

		internal static List<SchedulerJob> list()
		{
			lock(sJobTable)
			{
				return sJobTable.ConvertAll(job => job.copy());
			}
		}

		private static SchedulerJob find(int id)
		{
			if(id < 1 || id > sJobTable.Count)
			{
				throw new SchedulerException(string.Format("Scheduler: there is no job with id {0}.", id));
			}
			return sJobTable[id - 1];
		}

		private SchedulerJob copy()
		{
			return new SchedulerJob(Id, Name, Type, State);
		}
	}

	public class Scheduler : IScheduler
	{
		private const int SERVER_MAJOR_VERSION = 2;

		/// <summary>
		/// The name this scheduler connected to; null while it is not connected.
		/// </summary>
		private string fHeadNode;

		/// <summary>
		/// Connects only to this machine, the one head node there is.
		/// </summary>
		public void Connect(string cluster)
		{
			if(!isThisMachine(cluster))
			{
				throw new SchedulerException(string.Format("Scheduler.Connect: no head node named {0} can be reached.", cluster));
			}
			fHeadNode = cluster;
		}

		public Version GetServerVersion()
		{
			throwIfNotConnected();
			return new Version(SERVER_MAJOR_VERSION, 0);
		}

		public IFilterCollection CreateFilterCollection()
		{
			return new FilterCollection();
		}

		/// <summary>
		/// Gives the jobs that match every filter, in the order they were added.
		/// </summary>
		public ISchedulerCollection GetJobList(IFilterCollection filter, ISortCollection sort)
		{
			throwIfNotConnected();
			JobCollection jobs = new JobCollection();
			foreach(SchedulerJob job in SchedulerJob.list())
			{
				if(((FilterCollection)filter).TrueForAll(property => property.matches(job)))
				{
					jobs.Add(job);
				}
			}
			return jobs;
		}

		public ISchedulerJob OpenJob(int jobId)
		{
			throwIfNotConnected();
			return SchedulerJob.open(jobId);
		}

		public void CancelJob(int jobId, string message)
		{
			throwIfNotConnected();
			SchedulerJob.setState(jobId, JobState.Canceled);
		}

		public void Dispose()
		{
			fHeadNode = null;
		}

		internal static bool isThisMachine(string name)
		{
			return string.Equals(name, "localhost", StringComparison.OrdinalIgnoreCase)
				|| string.Equals(name, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase);
		}

		private void throwIfNotConnected()
		{
			if(fHeadNode == null)
			{
				throw new SchedulerException("Scheduler: not connected to a head node.");
			}
		}
	}
}
