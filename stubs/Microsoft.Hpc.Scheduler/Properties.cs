// Stand-in for the HPC Pack scheduler API (Microsoft.Hpc.Scheduler.Properties): the job properties
// and states that the library reads, for the head node that this stand-in plays on this machine.
namespace Microsoft.Hpc.Scheduler.Properties
{
	public enum JobState { Running, Canceling, Canceled, Finishing, Finished, Failed }

	public enum JobType { Service, Broker }

	public enum JobUnitType { Core }

	/// <summary>
	/// The job properties that a filter can compare.
	/// </summary>
	public enum PropId { Job_Name, Job_Type }

	public class PropertyId
	{
		private readonly PropId fPropId;

		public PropertyId(PropId propId)
		{
			fPropId = propId;
		}

		internal PropId propId { get { return fPropId; } }
	}

	public static class JobPropertyIds
	{
		public static readonly PropertyId JobType = new PropertyId(PropId.Job_Type);
	}
}
