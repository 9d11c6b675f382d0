using System;
using System.Collections.Generic;

namespace BeldaRo.Common.Client
{
    /// <summary>
    /// Thrown by Client for every answer whose status code is not 2xx.
    /// </summary>
    public class ApiException : Exception
    {
        public int StatusCode { get; }

        public string Response { get; }

        public IReadOnlyDictionary<string, IEnumerable<string>> Headers { get; }

        public ApiException(string message, int statusCode, string response, IReadOnlyDictionary<string, IEnumerable<string>> headers, Exception innerException)
            : base(message, innerException)
        {
            StatusCode = statusCode;
            Response = response;
            Headers = headers;
        }
    }
}
