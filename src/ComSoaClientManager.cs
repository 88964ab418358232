/*
 * Lets a COM client connect to one HPC scheduler, submit MATLAB service jobs and look up or close
 * them by name. A connection comes from connectToScheduler or the injection constructor, and that
 * wrapper is handed to every SoaClient that submitSoaJob creates. Each SoaClient is stored under a
 * generated unique service job name in a dictionary guarded by one lock. A client is unsubscribed,
 * disposed and removed when its jobFinished event fires, when closeSoaClient is called, when
 * submission fails, or when the manager is disposed. The trace file listener is static, so one log
 * file is shared by all manager instances in the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

using Mathworks.Distcomp.DotnetUtilities;

namespace Mathworks.HpcServerSoaClient
{
    /// <summary>
    /// ClassInterfaceType.None exposes no generated class interface, so COM callers reach this
    /// object only through IComSoaClientManager.
    /// </summary>
    [ComVisible(true), ProgId("Mathworks.HpcServerSoaClient.ComSoaClientManager"), Guid("2FD8D44B-6526-4cf6-807A-50384A7A3818"), ClassInterface(ClassInterfaceType.None)]
    public class ComSoaClientManager : DisposableClass, IComSoaClientManager
    {
        /// <summary>
        /// Shared by every manager instance in the process; starting logging again stops the
        /// earlier listener first.
        /// </summary>
        private static TimestampedTextWriterTraceListener sFileTraceWriter;
        
        /// <summary>
        /// Guards every read and write of fSoaClientDictionary; entries are removed both by caller
        /// threads and from the jobFinished handler.
        /// </summary>
        private readonly object fSoaClientDictionaryAccessLock;
        
        /// <summary>
        /// Stays null until a connection succeeds; a non-null value makes connectToScheduler refuse
        /// a second connection.
        /// </summary>
        private string fSchedulerHostname;
        /// <summary>
        /// Keyed by the unique service job name that submitSoaJob registers; set to null once the
        /// manager is disposed.
        /// </summary>
        private Dictionary<string, SoaClient> fSoaClientDictionary;
        /// <summary>
        /// One scheduler connection shared by every SoaClient this manager creates; it is released
        /// only through cleanHpcServerWrapper.
        /// </summary>
        private HpcServerV2Api fHpcServerWrapper;
        
        public String schedulerHostname
        {
            get { return fSchedulerHostname;  }
        }        
        
        /// <summary>
        /// Parameterless constructor for COM creation; it leaves the manager unconnected, and a job
        /// submitted before connectToScheduler passes a null wrapper to SoaClient.
        /// </summary>
        public ComSoaClientManager()
        {
            fSoaClientDictionaryAccessLock = new object();

            fSchedulerHostname = null;

            // Capacity 1 is only a starting size; the dictionary grows as more jobs are
            // registered.
            int initDictSize = 1;
            fSoaClientDictionary = new Dictionary<string, SoaClient>(initDictSize);

            fHpcServerWrapper = null;
            
            // AutoFlush is a process-wide Trace setting, so every trace write reaches the log file
            // immediately instead of waiting for a flush.
            Trace.AutoFlush = true;
        }

        /**
         * Fixture injection constructor
         */
        public ComSoaClientManager(string schedulerHostname, Microsoft.Hpc.Scheduler.Scheduler schedulerConnection)
            : this()
        {
            if (String.IsNullOrEmpty(schedulerHostname))
            {
                throw new System.ArgumentException("ComSoaClientManager.ComSoaClientManager: Scheduler hostname must be longer than 0 characters.");
            }

            if (schedulerConnection == null)
            {
                throw new System.ArgumentException("ComSoaClientManager.ComSoaClientManager: Scheduler connection must not be null.");
            }           

            // The HpcServerV2Api built from an injected connection reuses it and does not dispose
            // it, so the caller keeps ownership of schedulerConnection.
            fSchedulerHostname = schedulerHostname;

            fHpcServerWrapper = new HpcServerV2Api(schedulerHostname, schedulerConnection);
        }

        public void connectToScheduler(string schedulerHostname)
        {
            throwIfDisposed();

            // Either field being set counts as connected; a failed attempt below resets both, so
            // the call can be retried.
            if (fHpcServerWrapper != null || fSchedulerHostname != null)
            {
                throw new HpcServerClientException("ComSoaClientManager.connectToScheduler: Already connected to a scheduler");
            }

            try
            {
                // The hostname is stored before the wrapper is built so the trace message in the
                // catch block can name it.
                fSchedulerHostname = schedulerHostname;

                fHpcServerWrapper = new HpcServerV2Api(fSchedulerHostname);
            }
            catch (Exception e)
            {
                string exceptionMessage = String.Format("ComSoaClientManager.connectToScheduler: Failed to connect to scheduler on {0}.",
                    fSchedulerHostname);

                Trace.WriteLine(String.Format("{0}. Reason: {1}",
                    exceptionMessage, e));

                // Clearing both fields restores the unconnected state; without this the next
                // connectToScheduler would be rejected as already connected.
                fSchedulerHostname = null;

                // If the HpcServerV2Api constructor threw, the wrapper is still null and this call
                // does nothing.
                cleanHpcServerWrapper();

                throw HpcServerClientException.createFromException(
                    String.Format("ComSoaClientManager.connectToScheduler: Failed to connect to scheduler on {0}.",
                        schedulerHostname), e);
            }
        }
     
        /// <summary>
        /// Builds the job and task descriptions, submits them, and returns the generated name,
        /// which is the key later passed to getJobIds and closeSoaClient.
        /// </summary>
        public string submitMultipleTaskSoaJob(string matlabCommand,
            string matlabArgs,
            int jobTimeout,
            int jobNumber,
            string username,
            string password,
            string[,] environmentVariables,
            int minWorkers, int maxWorkers,
            int[] taskNumbers,
            string[] taskLocations,
            string[] taskLogLocations,
            string serviceName,
            string jobLocation)
        {
            throwIfDisposed();

            // Only the task number and log location arrays are compared; each task takes the
            // element at the same index from all three arrays.
            if (taskNumbers.Length != taskLogLocations.Length)
            {
                throw new System.ArgumentException("ComSoaClientManager.submitMultipleTaskSoaJob: Task number array and task log location array must be the same length.");
            }

            // For job 7 this gives "MATLAB job 7 " followed by 32 hexadecimal digits, so two
            // submissions of the same job number still get different keys.
            string serviceJobName = generateUniqueJobName(jobNumber);

            SoaJobAttributes soaInfo     = new SoaJobAttributes(fSchedulerHostname, username, password,
                                               minWorkers, maxWorkers, serviceName, serviceJobName);
            
            // This constructor throws ArgumentException for an empty command or job location, or
            // when environmentVariables does not have exactly two columns.
            MatlabJobAttributes matlabInfo = new MatlabJobAttributes(jobNumber, matlabCommand, matlabArgs,
                                                  jobLocation, environmentVariables, jobTimeout);

            TaskAttributes[] taskInformation = new TaskAttributes[taskNumbers.Length];
            /* Store required task information locations for CCS tasks */
            for (int i = 0; i < taskNumbers.Length; i++)
            {
                taskInformation[i] = new TaskAttributes(taskNumbers[i], taskLocations[i], taskLogLocations[i]);
            }

            // The job IDs returned here are dropped; callers get them later from getJobIds using
            // the returned name.
            submitSoaJob(soaInfo, matlabInfo, taskInformation);

            return serviceJobName;
        }
        
        /** 
         * Overload of method to handle single task job submissions.
         * 
         * This is just a convenience for making the code more readable by
         * avoiding the need to wrap single inputs in single element arrays. 
         */
        public string submitSingleTaskSoaJob(string matlabCommand,
            string matlabArgs,
            int jobTimeout,
            int jobNumber,
            string username,
            string password,
            string[,] environmentVariables,
            int minWorkers, int maxWorkers,
            int taskNumber,
            string taskLocation,
            string taskLogLocation,
            String serviceName,
            string jobLocation)
        {
            // Each scalar becomes a one-element array, so task 3 at one location runs through the
            // multi-task path as {3}.
            int[] taskNumbers = new int[] { taskNumber };
            string[] taskLocations = new string[] { taskLocation };
            string[] taskLogLocations = new string[] { taskLogLocation };

            return submitMultipleTaskSoaJob(matlabCommand, matlabArgs,
                jobTimeout, jobNumber, username, password, environmentVariables,
                minWorkers, maxWorkers, taskNumbers, taskLocations, taskLogLocations, serviceName, jobLocation);
        }

        /// <summary>
        /// Looks up the client registered under the name and returns its jobIds; once the job has
        /// finished and its client has been removed, the lookup fails and throws.
        /// </summary>
        public int[] getJobIds(string serviceJobName)
        {
            throwIfDisposed();

            int[] jobIds = null;

            try
            {
                SoaClient soaClient = null;
                bool success = false;
                // The lock covers only the lookup; the job IDs are read afterwards without holding
                // it.
                lock (fSoaClientDictionaryAccessLock)
                {
                    success = fSoaClientDictionary.TryGetValue(serviceJobName, out soaClient);
                }
                
                if (false == success)
                {
                    throw new HpcServerClientException(String.Format("Failed to get the SoaClient for {0}", serviceJobName));
                }

                /* Jobs are locked into the scheduler during construction so it is safe to 
                 * read the value of SoaClient.jobIds unlocked. */
                jobIds = soaClient.jobIds;
            }
            catch (HpcServerClientException)
            {
                // Exceptions that are already HpcServerClientException are rethrown unchanged so
                // they are not wrapped twice; anything else is wrapped below.
                throw;
            }
            catch (Exception e)
            {
                throw HpcServerClientException.createFromException(String.Format("ComSoaClientManager.getJobIds: Failed to get job IDs for job {0}.", serviceJobName), e);
            }

            return jobIds;
        }

        /// <summary>
        /// An unknown or already removed name is a no-op here, because disposeAndRemoveSoaClient
        /// does nothing when the name is not in the dictionary.
        /// </summary>
        public void closeSoaClient(string serviceJobName)
        {
            throwIfDisposed();

            try
            {
                Trace.WriteLine(String.Format("ComSoaClientManager.closeSoaClient: Request to close job {0}", serviceJobName));

                disposeAndRemoveSoaClient(serviceJobName);
            }
            catch (HpcServerClientException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw HpcServerClientException.createFromException("Failed to cancel job.", e);
            }
        }

        /// <summary>
        /// Gives COM callers an explicit release: Dispose disposes every stored SoaClient and then
        /// the scheduler wrapper.
        /// </summary>
        public void close()
        {
            Dispose();
        }
        
        public static void startLoggingClientMessages(string filename)
        {
            // An empty filename leaves logging unchanged.
            if (filename.Length > 0)
            {
                if (sFileTraceWriter != null)
                {
                    // An existing listener is removed and closed first, so this class never has
                    // two of its file listeners attached at once.
                    stopLoggingClientMessages();
                }
                // The listener is added to the global Trace.Listeners collection, so trace output
                // from every instance in the process goes to this file.
                sFileTraceWriter = new TimestampedTextWriterTraceListener(filename);
                Trace.Listeners.Add(sFileTraceWriter);
            }
        }

        public static void stopLoggingClientMessages()
        {
            try
            {
                Trace.Listeners.Remove(sFileTraceWriter);

                sFileTraceWriter.Flush();
                sFileTraceWriter.Close();
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("ComSoaClientManager.stopLoggingClientMessages: Exception occurred: {0}", e));
                throw;
            }
            finally
            {
                // The field is cleared even when flushing or closing throws, so the next start
                // creates a fresh listener.
                sFileTraceWriter = null;
            }
        }
        
        public static string generateUniqueJobName(int matlabJobNumber)
        {
            // The "N" format gives 32 hex digits with no hyphens or braces.
            string guidFormatSpecifier = "N";
            return String.Format("MATLAB job {0} {1}", matlabJobNumber,
                System.Guid.NewGuid().ToString(guidFormatSpecifier));
        }
        
        /* All job submit functions should go through here. */
        public int[] submitSoaJob(SoaJobAttributes soaJobInfo, MatlabJobAttributes matlabJobInfo, TaskAttributes[] taskInformation)
        {
            throwIfDisposed();

            // For MATLAB job 12 the tag is "[Job12]"; it becomes the category of each trace line
            // and is passed into the SoaClient.
            string traceContextID = String.Format("[Job{0}]", matlabJobInfo.matlabJobId);

            string serviceJobName = soaJobInfo.serviceJobName;

            Trace.WriteLine(String.Format("ComSoaClientManager.submitMultipleTaskSoaJob: Unique name for CCS service job: {0}",
                serviceJobName), traceContextID);

            SoaClient soaClient = null;
            try
            {
                /* Create the SoaClient for this request. */
                Trace.WriteLine("ComSoaClientManager.submitMultipleTaskSoaJob: Instantiating client.", traceContextID);

                soaClient = new SoaClient(soaJobInfo, matlabJobInfo, taskInformation, fHpcServerWrapper, traceContextID);

                // When the job reports completion, this handler removes and disposes the client;
                // disposeOfSoaClient unsubscribes it again.
                soaClient.jobFinished += jobFinishedEventHandler;

                /* Store the dictionary under its unique name. */
                lock (fSoaClientDictionaryAccessLock)
                {
                    // Add throws ArgumentException if the name is already present, and that
                    // exception is wrapped by the general catch below.
                    fSoaClientDictionary.Add(serviceJobName, soaClient);
                }

                soaClient.runTheJob();

                return soaClient.jobIds;
            }
            catch (HpcServerClientException e)
            {
                Trace.WriteLine(String.Format("ComSoaClientManager.submitMultipleTaskSoaJob: Setting soaClient to null because an Exception occurred: {0}", e), traceContextID);

                // soaClient is still null if the SoaClient constructor threw; the two-argument
                // removal then only clears the key, and disposal skips the null client.
                disposeAndRemoveSoaClient(serviceJobName, soaClient);

                throw;
            }
            catch (Exception e)
            {
                disposeAndRemoveSoaClient(serviceJobName, soaClient);

                // Any other exception type is turned into a CreateSoaClientException whose message
                // includes the original message and stack trace.
                throw HpcServerClientException.createFromException("ComSoaClientManager.submitMultipleTaskSoaJob: Error occurred when creating CCS client.", e);
            }
        }

        /// <summary>
        /// Errors are only traced here and never rethrown, so cleanup failures do not propagate
        /// back into the SoaClient that raised the event.
        /// </summary>
        private void jobFinishedEventHandler(object sender, JobFinishedEventArgs eventArgs)
        {
            string serviceJobName = eventArgs.serviceJobName;

            try
            {
                disposeAndRemoveSoaClient(serviceJobName);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("ComSoaClientManager.jobFinishedEventHandler: Failed to dispose of client: {0}", e));
            }
        }

        /// <summary>
        /// Locks the client object while unsubscribing and disposing it, then traces and swallows
        /// any exception, so callers can dispose several clients in a row without stopping at one
        /// failure.
        /// </summary>
        private void disposeOfSoaClient(string serviceJobName, SoaClient soaClient)
        {
            try
            {
                if (soaClient != null)
                {
                    lock (soaClient)
                    {
                        // Unsubscribing first means that a client being disposed no longer calls
                        // back into this manager.
                        soaClient.jobFinished -= jobFinishedEventHandler;
                        soaClient.Dispose();
                    }
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("ComSoaClientManager.cleanUpSoaClient: Error occurred when trying to clean up the soa client for job {0}: {1}",
                                serviceJobName, e));
            }
            finally
            {
                soaClient = null; 
            }
        }

        /// <summary>
        /// The lookup and Remove happen under one lock, so when two callers race on the same name
        /// only one of them finds the client and disposes it.
        /// </summary>
        private void disposeAndRemoveSoaClient(string serviceJobName)
        {
            try
            {
                SoaClient soaClient = null;
                bool soaClientFound = false;

                lock (fSoaClientDictionaryAccessLock)
                {
                    soaClientFound = fSoaClientDictionary.TryGetValue(serviceJobName, out soaClient);

                    if (soaClientFound)
                    {
                        fSoaClientDictionary.Remove(serviceJobName);
                    }
                }

                /* We want to do the dispose outside the scope of the removal from
                 * the dictionary for performance reasons.
                 */
                if (soaClientFound)
                {
                    // The client was removed under the lock, so the slower Dispose runs without
                    // blocking other dictionary users.
                    disposeOfSoaClient(serviceJobName, soaClient);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("ComSoaClientManager.disposeAndRemoveSoaClient: " +
                                "Error occurred when trying to clean up the soa client for {0}." +
                                "  Original error: {1}",
                                serviceJobName, e));

                throw;
            }
        }

        /// <summary>
        /// This overload removes whatever is stored under the name, then disposes the client it was
        /// given, even one that was never added to the dictionary.
        /// </summary>
        private void disposeAndRemoveSoaClient(string serviceJobName, SoaClient soaClient)
        {
            try
            {
                /* DEVNOTE: This does not run the destructor on the soaClient we must do
                 * that ourselves.
                 */
                lock (fSoaClientDictionaryAccessLock)
                {
                    if (fSoaClientDictionary.ContainsKey(serviceJobName))
                    {
                        fSoaClientDictionary.Remove(serviceJobName);
                    }
                }

                /* We want to do the dispose outside the scope of the removal from
                 * the dictionary for performance reasons.
                 */
                disposeOfSoaClient(serviceJobName, soaClient);
            }
            catch (Exception e)
            {
                Trace.WriteLine(String.Format("ComSoaClientManager.disposeAndRemoveSoaClient: " +
                                "Error occurred when trying to clean up the soa client for {0}." +
                                "  Original error: {1}",
                                serviceJobName, e));

                throw;
            }
        }

        /// <summary>
        /// Can be called repeatedly; after the first call the field is null and later calls return
        /// at once.
        /// </summary>
        private void cleanHpcServerWrapper()
        {
            if (fHpcServerWrapper == null)
            {
                return;
            }

            fHpcServerWrapper.Dispose();
            fHpcServerWrapper = null;
        }

        #region DisposableClass Implementation
        protected override void disposeManagedResources()
        {
            /* 1. Capture locks and dispose of any SoaClients. */
            lock (fSoaClientDictionaryAccessLock)
            {
                // The null check lets disposal run on a manager whose dictionary was already
                // cleared and set to null.
                if (fSoaClientDictionary != null)
                {
                    foreach (var kvp in fSoaClientDictionary)
                    {
                        // Each client is disposed under the dictionary lock; disposeOfSoaClient
                        // traces its own errors, so one failure does not stop the loop.
                        disposeOfSoaClient(kvp.Key, kvp.Value);
                    }

                    fSoaClientDictionary.Clear();
                    // The field is set to null only after every stored client has been disposed.
                    fSoaClientDictionary = null;
                }
            }

            /* 2. Clean up the HPC server wrapper if it exists. */
            cleanHpcServerWrapper();
        }

        protected override void disposeUnmanagedResources()
        {
            // No unmanaged resources in this class directly; we use managed resources instead. 
        }
        #endregion
    }
}
