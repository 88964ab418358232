/*
 * Carries the service job name that the manager's jobFinished handler uses to find, remove and
 * dispose the finished client.
 */
using System;


namespace Mathworks.HpcServerSoaClient
{
    class JobFinishedEventArgs : EventArgs
    {
        private string fServiceJobName;

        public string serviceJobName
        {
            get { return fServiceJobName;  }
        }

        public JobFinishedEventArgs(string jobName)
        {
            fServiceJobName = jobName;
        }
    }
}
