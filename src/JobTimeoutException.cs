/*
 * Subtype of HpcServerClientException that carries only a message, like its siblings.
 */
using System;

namespace Mathworks.HpcServerSoaClient
{
    class JobTimeoutException : HpcServerClientException
    {
        public JobTimeoutException(String message)
            : base(message)
        {

        }
    }
}
