/*
 * Subtype of HpcServerClientException that carries only a message.
 */
using System;

namespace Mathworks.HpcServerSoaClient
{
    class JobCancelException : HpcServerClientException
    {
        public JobCancelException(String message)
            : base(message)
        {

        }
    }
}
