/*
 * Exception type returned by createFromException when wrapping a lower-level exception.
 */
using System;


namespace Mathworks.HpcServerSoaClient
{
    public class CreateSoaClientException : HpcServerClientException
    {
        public CreateSoaClientException(String message)
            : base(message)
        {

        }
    }
}
