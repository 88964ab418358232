using System;
using System.Collections.Generic;

using Mathworks.Distcomp.DotnetUtilities;

namespace Mathworks.HpcServerSoaClient
{
    public class MatlabJobAttributes
    {
        private string fMatlabCommand;
        private string fMatlabArgs;
        
        
        private Dictionary<string, string> fEnvironmentVariables;

        private string fJobLocation;
        private int fJobTimeout;
        private int fJobNumber;

        #region User Facing Get/Set Properties

        public string matlabCommand
        {
            get { return fMatlabCommand; }
            set { fMatlabCommand = value; }
        }

        public string matlabArguments
        {
            get { return fMatlabArgs; }
            set { fMatlabArgs = value; }
        }

        public Dictionary<string, string> environmentVariables
        {
            get { return fEnvironmentVariables; }
        }

        public string jobLocation
        {
            get { return fJobLocation; }
            set { fJobLocation = value; }
        }

        /// <summary>
        /// Seconds before the job is treated as timed out; constructors without a timeout use
        /// Int32.MaxValue.
        /// </summary>
        public Int32 timeout
        {
            get { return fJobTimeout; }
            set { fJobTimeout = value; }
        }

        public Int32 matlabJobId
        {
            get { return fJobNumber; }
            set { fJobNumber = value; }
        }
        
        #endregion

        /**
         * Store information about the Matlab job being submitted by the user.
         * 
         * The job timeout is the amount of seconds the job must wait before being
         * considered timed out.
         * 
         * Ensure that all parameters contain valid information before storing them.
         * All parameters are then stored for future use by the ComSoaClient.
         * 
         * This constructor does not set the environment variables for the job.  
         * Use the setEnvironmentVariables method for that member.
         */
        public MatlabJobAttributes(int jobNumber, string matlabCmd, string matlabArgs,
            string jobLoc, Int32 timeout)
        {
            // A null command or location throws NullReferenceException here, not
            // ArgumentException.
            if (matlabCmd.Length <= 0)
            {
                throw new System.ArgumentException("MatlabJobAttributes.MatlabJobAttributes: Matlab command must be longer than 0 characters.");
            }

            if (jobLoc.Length <= 0)
            {
                throw new System.ArgumentException("MatlabJobAttributes.MatlabJobAttributes: Data location must be longer than 0 characters.");
            }
            
            fJobNumber      = jobNumber;
            fMatlabCommand  = matlabCmd;
            fMatlabArgs     = matlabArgs;
            fJobLocation    = jobLoc;
            fJobTimeout     = timeout;

            // Null until an environment-variable overload or setEnvironmentVariables sets it;
            // getEnvironmentVariables throws while it is null.
            fEnvironmentVariables = null;
        }

        public MatlabJobAttributes(int jobNumber, string matlabCommand, string matlabArgs,
            string jobLoc, string[,] environmentVariables, Int32 timeout)
            : this(jobNumber, matlabCommand, matlabArgs, jobLoc, timeout)
        {
            setEnvironmentVariables(environmentVariables);
        }

        
        public MatlabJobAttributes(int jobNumber, string matlabCommand, string matlabArgs,
            string jobLoc, Dictionary<string, string> environmentVariables)
            : this(jobNumber, matlabCommand, matlabArgs,
                    jobLoc, Int32.MaxValue)
        {
            // The caller's dictionary is stored by reference, so later changes to it affect this
            // job.
            fEnvironmentVariables = environmentVariables;
        }

        public MatlabJobAttributes(int jobNumber, string matlabCommand, string matlabArgs,
            string jobLoc, Dictionary<string, string> environmentVariables, Int32 timeout)
            : this(jobNumber, matlabCommand, matlabArgs,
                    jobLoc, timeout)
        {
            fEnvironmentVariables = environmentVariables;
        }
        
        /**
         * Convert the environment variable string matrix to the dictionary object type.
         */
        public void setEnvironmentVariables(string[,] environmentVariables)
        {
            // Expects one row per variable: column 0 is the name, column 1 the value; e.g. a 3x2
            // array gives three entries.
            if (environmentVariables.GetLength(1) != 2)
            {
                throw new System.ArgumentException("MatlabJobAttributes.setEnvironmentVariables: environmentVariables array must have 2 columns.");
            }

            /* Allocate enough space in the Dictionary for all of the environment variables straight away. */
            fEnvironmentVariables = new Dictionary<string, string>( environmentVariables.GetLength(0) );

            for (int i = 0; i < environmentVariables.GetLength(0); i++)
            {
                // A repeated name throws ArgumentException from Add, leaving a partially filled
                // dictionary.
                fEnvironmentVariables.Add(environmentVariables[i, 0], environmentVariables[i, 1]);
            }
        }
        
        /**
         * Convert the environment variable string dictionary to the column matrix type.
         */
        public string[,] getEnvironmentVariables()
        {
            // Row order follows dictionary enumeration and is not guaranteed to match the original
            // array.
            string[,] envVarMatrix = new string[fEnvironmentVariables.Count, 2];

            int row = 0;
            foreach (var envVar in fEnvironmentVariables)
            {
                envVarMatrix[row, 0] = envVar.Key;
                envVarMatrix[row, 1] = envVar.Value;
                row++;
            }

            return envVarMatrix;
        }
    }
}
