using System;
using System.Net;

namespace GALLANIX.WebServer.Handlers
{
    /// <summary>
    /// A refused request: the start answers it with Status and a JSON body of ErrorCode and the
    /// message.
    /// </summary>
    public class HandlerException : Exception
    {
        public HttpStatusCode Status { get; }
        public int ErrorCode { get; }

        public HandlerException(HttpStatusCode status, string message, int errorCode) : base(message)
        {
            Status = status;
            ErrorCode = errorCode;
        }
    }
}
