using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Security;
using System.Text;
using System.Threading;

using Microsoft.Hpc.Scheduler;
using Microsoft.Hpc.Scheduler.Properties;
using Mathworks.Distcomp.DotnetUtilities;

namespace Mathworks.HpcServerSoaClient
{
    /// <summary>
    /// Supports only schedulers whose major version is 2; other versions fail in the constructor.
    /// </summary>
    class HpcServerV2Api : DisposableClass
    {
        private const int HPC_SERVER_2008_VERSION = 2;

        /// <summary>
        /// How long to wait between lookups, and in all, for jobs of a name to appear on the scheduler.
        /// </summary>
        private const int FIND_JOBS_RETRY_INTERVAL_IN_MILLISECONDS = 100;
        private const int FIND_JOBS_TIMEOUT_IN_MILLISECONDS = 10000;

        private IScheduler fScheduler;
        private bool fIsConnected;

        private int fHpcServerVersion;

        /// <summary>
        /// True only when this class created the scheduler, so an injected connection is never
        /// disposed here.
        /// </summary>
        private readonly bool fSchedulerNeedsDispose;


        public HpcServerV2Api(string schedName)
        {
            fScheduler = new Microsoft.Hpc.Scheduler.Scheduler();

            fSchedulerNeedsDispose = true;

            fIsConnected = false;

            try
            {
                fScheduler.Connect(schedName);

                fIsConnected = true;

                fHpcServerVersion = getServerVersionFromScheduler();
                if (fHpcServerVersion != HPC_SERVER_2008_VERSION)
                {
                    throw new HpcServerClientException(String.Format("HpcServerV2Api.HpcServerV2Api: HpcServerV2Api does not support HPC Server scheduler version {0}.", fHpcServerVersion));
                }
            }
            catch (Exception)
            {
                /* The caller gets no instance to dispose, so dispose the scheduler created above. */
                fScheduler.Dispose();
                throw;
            }
        }

        public HpcServerV2Api(string schedName, Microsoft.Hpc.Scheduler.Scheduler schedulerConnection)
        {
            fScheduler = schedulerConnection;

            fSchedulerNeedsDispose = false;

            try
            {
                /* Simple query to see if we are already connected
                 * to the scheduler. */
                fScheduler.GetServerVersion();
            }
            catch (SchedulerException)
            {
                /* If we could not access the version info on the scheduler
                 * then we are not already connected to it so connect. */
                fScheduler.Connect(schedName);
            }

            fIsConnected = true;

            fHpcServerVersion = getServerVersionFromScheduler();
            if (fHpcServerVersion != HPC_SERVER_2008_VERSION)
            {
                throw new HpcServerClientException(String.Format("HpcServerV2Api.HpcServerV2Api: HpcServerV2Api does not support HPC Server scheduler version {0}.", fHpcServerVersion));
            }
        }


        public int[] findSoaJobIdsFromJobName(String jobName)
        {
            throwIfDisposed();

            int[] jobIds = null;

            try
            {
                ISchedulerJob[] soaJobs = findSoaJobsFromJobName(jobName);

                /* Convert them from scheduler job objects to integers */
                jobIds = new int[soaJobs.Length];
                for (int i = 0; i < soaJobs.Length; i++)
                {
                    jobIds[i] = soaJobs[i].Id;
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("HpcServerV2Api.findSoaJobIdsFromJobName: Failed to find SOA job for name {0}.  Reason: {1}",
                                              jobName, e));
                throw;
            }

            return jobIds;
        }
        
        public void cancelSoaJobsByName(string serviceJobName, string reason)
        {
            throwIfDisposed();

            try
            {
                ISchedulerJob[] srvJobWrappers = findSoaJobsFromJobName(serviceJobName);

                cancelJobs(srvJobWrappers, reason);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("HpcServerV2Api.cancelSoaJobsByName: Error cancelling SOA jobs on scheduler.  Reason: {0}", e));
                throw;
            }
        }

        public void cancelJobsById(int[] jobIds, string reason)
        {
            throwIfDisposed();

            ISchedulerJob[] jobs = new ISchedulerJob[jobIds.Length];

            try
            {
                /* Convert the ID to a wrapper object. */
                for (int i = 0; i < jobIds.Length; i++)
                {
                    jobs[i] = fScheduler.OpenJob(jobIds[i]);
                }

                cancelJobs(jobs, reason);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("HpcServerV2Api.cancelJobsById: Error cancelling job(s) on scheduler.  Reason: {0}", e));
                throw;
            }
        }

        private int getServerVersionFromScheduler()
        {
            Version serverVersion = fScheduler.GetServerVersion();
            return serverVersion.Major;
        }

        private ISchedulerJob[] findSoaJobsFromJobName(String serviceJobName)
        {
            ISchedulerJob[] jobs = null;
            try
            {
                /** 
                 * Check that the job actually exists on the scheduler by finding it by name.
                 * 
                 * Because of the way the service jobs are constructed there should be
                 * two jobs with this name: one of type "Service" and one of type "Broker".
                 */
                ISchedulerJob[] serviceJobs = findJobsfromNameAndType(serviceJobName, JobType.Service, 1);
                ISchedulerJob[] brokerJobs = findJobsfromNameAndType(serviceJobName, JobType.Broker, 1);

                // Always returns exactly two jobs, the Service job first and then the Broker job.
                jobs = new ISchedulerJob[2] { serviceJobs[0], brokerJobs[0] };
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("HpcServerV2Api.findSoaJobsFromJobName: Error occurred when finding soa jobs with name {0}: {1}",
                                              serviceJobName, e));
                throw;
            }

            return jobs;
        }

        private ISchedulerJob[] findJobsfromNameAndType(string jobName, JobType jobType, int numberOfExpectedJobs)
        {
            int numberOfFoundJobs = 0;

            /* NOTE: This find method treats the jobName argument as a prefix and will
             * return all jobs which it is a valid prefix for. */
            ISchedulerJob[] jobs = null;
            try
            {
                // Repeats the query until enough jobs appear, as a session may not have added them
                // yet, and gives up once the timeout has passed.
                DateTime findJobsDeadline = DateTime.Now.AddMilliseconds(FIND_JOBS_TIMEOUT_IN_MILLISECONDS);
                while (numberOfFoundJobs < numberOfExpectedJobs)
                {
                    numberOfFoundJobs = 0;

                    IFilterCollection filters = fScheduler.CreateFilterCollection();
                    filters.Add(FilterOperator.Equal, PropId.Job_Name, jobName);
                    filters.Add(new FilterProperty(FilterOperator.Equal, JobPropertyIds.JobType, jobType));

                    ISortCollection sortColl = null;

                    /* Grab the job which matches both filters from the scheduler. */
                    ISchedulerCollection collection = fScheduler.GetJobList(filters, sortColl);

                    jobs = new ISchedulerJob[numberOfExpectedJobs];

                    /* Iterate through the filtered jobs and stop once the expected number of matches is found. */
                    foreach (ISchedulerJob job in collection)
                    {
                        // Rechecks the prefix in code so only names starting with jobName are
                        // counted toward the expected number.
                        if (job.Name.StartsWith(jobName))
                        {
                            jobs[numberOfFoundJobs] = job;
                            numberOfFoundJobs++;

                            if (numberOfFoundJobs == numberOfExpectedJobs)
                            {
                                break;
                            }
                        }
                    }

                    if (numberOfFoundJobs < numberOfExpectedJobs)
                    {
                        if (DateTime.Now > findJobsDeadline)
                        {
                            throw new HpcServerClientException(String.Format("HpcServerV2Api.findJobsfromNameAndType: Found {0} of {1} jobs with name {2} and type {3}.",
                                                                             numberOfFoundJobs, numberOfExpectedJobs, jobName, jobType));
                        }
                        Thread.Sleep(FIND_JOBS_RETRY_INTERVAL_IN_MILLISECONDS);
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("HpcServerV2Api.findJobsfromNameAndType: Error occurred when finding soa jobs with name {0} and type {1}: {2}",
                                              jobName, jobType, e));
                throw;
            }

            return jobs;
        }

        /**
         * Cancels all of the input jobs.
         * 
         * This method cancels jobs by their job ID.  It converts the inputs to the 
         * queued job ID to assure that if the user requests to cancel a service job 
         * and another job is already running on that service then we do not cancel 
         * all of the jobs which are currently running on that service.
         * 
         * This method throws an HpcServerClientException if any of the jobs failed to cancel.
         */
        private void cancelJobs(ISchedulerJob[] jobs, string reason)
        {
            /* Store any IDs that fail during the wrapper call.  
             * The existence of this structure indicates a failure in the wrapper call.
             */
            Collection<int> failedJobIds = new Collection<int>();

            /* Attempt to cancel all jobs, mark those that failed so we can
             * report it to the user.  Jobs that are already finishing, finished,
             * failed or being canceled are skipped.
             */
            foreach (ISchedulerJob job in jobs)
            {
                try
                {
                    job.Refresh();
                    // Refresh first so the state checked here is the current one on the scheduler.
                    switch (job.State)
                    {
                        case JobState.Canceled:
                        case JobState.Canceling:
                        case JobState.Failed:
                        case JobState.Finished:
                        case JobState.Finishing:
                            break;
                        default:
                            // Cancels by the job's own ID rather than by service, so other jobs
                            // using the same service keep running.
                            fScheduler.CancelJob(job.Id, reason);
                            break;
                    }
                }
                catch (SchedulerException e)
                {
                    Trace.WriteLine(String.Format("HpcServerV2Api.cancelJobs: Error cancelling job with ID {0}.  Reason: {1}", job.Id, e));

                    failedJobIds.Add(job.Id);
                }
            }

            /* If we failed to cancel any jobs throw an exception and include the jobs which we failed
             * to remove from the scheduler. */
            if (failedJobIds.Count > 0)
            {
                StringBuilder exceptionMessage = new StringBuilder("Failed to cancel the following jobs on the scheduler:");
                foreach (int failedJobId in failedJobIds)
                {
                    exceptionMessage.AppendFormat(" {0}", failedJobId);
                }

                throw new HpcServerClientException(exceptionMessage.ToString());
            }
        }

        #region DisposableClass Implementation
        protected override void disposeManagedResources()
        {
            /* Only disconnect from the scheduler if we did not inject the connection. */
            if( fSchedulerNeedsDispose && (fScheduler != null))
            {
                fScheduler.Dispose();
                fScheduler = null;
            }
        }

        protected override void disposeUnmanagedResources()
        {
            /* No unmanaged resources */
        }
        #endregion
    }
}
