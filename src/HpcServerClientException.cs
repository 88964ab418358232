/*
 * Base exception for recoverable scheduler-client errors. createFromException flattens a whole
 * exception chain, including messages, stack traces and each inner exception in turn, into text
 * and returns a CreateSoaClientException.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace Mathworks.HpcServerSoaClient
{
    /**
     * This exception class handles any remote-cluster specific errors from 
     * which we wish to recover.
     */
    public class HpcServerClientException : Exception
    {
        public HpcServerClientException(String message)
            : base(message)
        {

        }

        #region Utility functions

        public static HpcServerClientException createFromException(string message, Exception originalException)
        {
            StringBuilder buffer = new StringBuilder(message);
            // The prefix is appended with no separator, so "Submit failed." becomes "Submit
            // failed.Original Exception: Message: ...".
            buffer.AppendFormat("Original Exception: {0}", convertExceptionToMessage(originalException));

            return new CreateSoaClientException(buffer.ToString());
        }

        protected static string convertExceptionToMessage(Exception exception)
        {
            StringBuilder buffer = new StringBuilder();

            buffer.AppendFormat("Message: {0} \r\n\tStack Trace: {1}", exception.Message, exception.StackTrace);
            if (exception.InnerException != null)
            {
                // Recursion walks the whole InnerException chain, so every level adds its own
                // message and stack trace.
                buffer.AppendFormat("Inner Exception: {0}", convertExceptionToMessage(exception.InnerException));
            }

            return buffer.ToString();
        }
        #endregion
    }
}
