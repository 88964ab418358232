/*
 * Collects the settings one SOA session needs: scheduler host, credentials, service name, service
 * job name, optional minimum and maximum resource units, and an optional job template.
 * getSessionStartInfo turns them into a SessionStartInfo, which SoaClient passes to
 * Session.BeginCreateSession. The constructors reject empty host, service and job names. The unit
 * bounds stay at a -1 sentinel until setMinAndMaxResourceUnits stores a validated pair.
 */
using System;
using Microsoft.Hpc.Scheduler.Properties;
using Microsoft.Hpc.Scheduler.Session;

namespace Mathworks.HpcServerSoaClient
{
	/// <summary>
	/// This class holds the information about the communication with the Scheduler,
	/// the service that it needs to use to start tasks and other parameters from the
	/// SOA job that are not specific to a single task.
	/// </summary>
	public class SoaJobAttributes
	{
		private const int DEFAULT_CLIENT_CONNECTION_TIMEOUT = 10000;
		/// <summary>
		/// This sentinel marks an unset unit bound. The setter rejects values of zero or less, so a
		/// stored bound can never equal it.
		/// </summary>
		private const int NUM_UNITS_UNSET = -1;
		private const JobUnitType DEFAULT_RESOURCE_UNIT_TYPE = JobUnitType.Core;

		private string fSchedulerHostname;
		private string fUsername;
		private string fPassword;

		private string fServiceName;
		private string fServiceJobName;

		private int fMinResourceUnits;
		private int fMaxResourceUnits;
		private JobUnitType fResourceUnitType;

		private string fJobTemplate;

		public string schedulerHostname { get { return this.fSchedulerHostname; } }
		public string username { get { return this.fUsername; } }
		public string password { get { return this.fPassword; } }

		public string serviceName { get { return this.fServiceName; } }
		public string serviceJobName { get { return this.fServiceJobName; } }

		public int minimumNumberOfResourceUnits { get { return this.fMinResourceUnits; } }
		/// <summary>
		/// SoaClient.getMaxBrokerRequests doubles this value. While it is unset, that gives -2, so
		/// the default of 100 broker requests wins.
		/// </summary>
		public int maxmimumNumberOfResourceUnits { get { return this.fMaxResourceUnits; } }
		public JobUnitType resourceUnitType { get { return this.fResourceUnitType; } }

		public string jobTemplate
		{
			get { return this.fJobTemplate; }
		}

		/// <summary>
		/// The chained constructor validates the names before the unit range is checked. A bad
		/// range therefore throws only after the names have passed.
		/// </summary>
		public SoaJobAttributes(string hostname, string user, string pass, int minResourceUnits,
										int maxResourceUnits, string svcName, string jobName)
										: this(hostname, user, pass, svcName, jobName)
		{
			this.setMinAndMaxResourceUnits(minResourceUnits, maxResourceUnits);
		}

		public SoaJobAttributes(string hostname, string user, string pass,
										string svcName, string jobName,	string jobTemplateName)
										: this(hostname, user, pass, svcName, jobName)
		{
			if(!string.IsNullOrEmpty(jobTemplateName) && jobTemplateName.Length <= 0)
			{
				throw new ArgumentException("SoaJobAttributes.SoaJobAttributes: Job template name must be longer than 0 characters.");
			}
			// A null or empty template is stored as given, and getSessionStartInfo skips it.
			this.fJobTemplate = jobTemplateName;
		}

		public SoaJobAttributes(string hostname, string user, string pass, 
										string svcName, string jobName)
		{
			// A null hostname, svcName or jobName throws NullReferenceException here, not
			// ArgumentException. User and password are not checked at all.
			if(hostname.Length <= 0)
			{
				throw new ArgumentException("SoaJobAttributes.SoaJobAttributes: Scheduler hostname must be longer than 0 characters.");
			}
			if(svcName.Length <= 0)
			{
				throw new ArgumentException("SoaJobAttributes.SoaJobAttributes: Service name must be longer than 0 characters.");
			}
			if(jobName.Length <= 0)
			{
				throw new ArgumentException("SoaJobAttributes.SoaJobAttributes: Service job name must be longer than 0 characters.");
			}

			this.fSchedulerHostname = hostname;
			this.fUsername = user;
			this.fPassword = pass;

			this.fServiceName = svcName;
			this.fServiceJobName = jobName;

			this.fMinResourceUnits = NUM_UNITS_UNSET;
			this.fMaxResourceUnits = NUM_UNITS_UNSET;
			this.fResourceUnitType = DEFAULT_RESOURCE_UNIT_TYPE;
		}

		public void setMinAndMaxResourceUnits(int minResourceUnits, int maxResourceUnits, 
															JobUnitType resourceUnitType)
		{
			// The unit type is assigned only after the range passes, so a rejected call leaves
			// every field unchanged.
			this.setMinAndMaxResourceUnits(minResourceUnits, maxResourceUnits);
			this.fResourceUnitType = resourceUnitType;
		}

		public void setMinAndMaxResourceUnits(int minResourceUnits, int maxResourceUnits)
		{
			if(minResourceUnits <= 0)
			{
				throw new ArgumentOutOfRangeException("minResourceUnits");
			}

			if(maxResourceUnits <= 0)
			{
				throw new ArgumentOutOfRangeException("maxResourceUnits");
			}

			// Equal bounds are accepted: (4, 4) passes, while (5, 4) throws.
			if(maxResourceUnits < minResourceUnits)
			{
				throw new ArgumentException("SoaJobAttributes.setMinAndMaxResourceUnits: Maximum number of workers must be greater than minimum number of workers.");
			}

			this.fMinResourceUnits = minResourceUnits;
			this.fMaxResourceUnits = maxResourceUnits;
		}

		public SessionStartInfo getSessionStartInfo()
		{
			SessionStartInfo sessionInfo = new SessionStartInfo(this.fSchedulerHostname, this.fServiceName);

			sessionInfo.ResourceUnitType = this.fResourceUnitType;

			// Each bound is copied only once it has been set. Otherwise SessionStartInfo keeps its
			// own value for that property.
			if(this.fMaxResourceUnits != NUM_UNITS_UNSET)
			{
				sessionInfo.MaximumUnits = this.fMaxResourceUnits;
			}

			if(this.fMinResourceUnits != NUM_UNITS_UNSET)
			{
				sessionInfo.MinimumUnits = this.fMinResourceUnits;
			}

			if(!string.IsNullOrEmpty(this.fJobTemplate))
			{
				sessionInfo.JobTemplate = this.fJobTemplate;
			}
			
			sessionInfo.Username       = this.fUsername;
			sessionInfo.Password       = this.fPassword;

			sessionInfo.ServiceJobName = this.fServiceJobName;
			// Every start info built here gets the same client connection timeout, whatever the
			// other attributes are.
			sessionInfo.BrokerSettings.ClientConnectionTimeout = DEFAULT_CLIENT_CONNECTION_TIMEOUT;
			
			return sessionInfo;
		}
	}
}
