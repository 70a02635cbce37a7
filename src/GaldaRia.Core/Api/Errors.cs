/*
 * Exceptions for failed backend calls carry the HTTP status and a short machine-readable error
 * code next to the human message. The unauthorized subtype fixes both to 401 and "unauthorized".
 */
using System.Net;

namespace GaldaRia.Core.Api;

/// <summary>Non-2xx response from the launcher backend.</summary>
public class ApiException : Exception
{
    public HttpStatusCode StatusCode { get; }
    /// <summary>
    /// Holds the server's or client's code string, such as "refresh_failed", for matching without
    /// parsing Message.
    /// </summary>
    public string ErrorCode { get; }

    public ApiException(HttpStatusCode statusCode, string errorCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }
}

/// <summary>Auth-specific failure (e.g. <c>unauthorized</c>).</summary>
public sealed class UnauthorizedApiException : ApiException
{
    public UnauthorizedApiException()
        : base(HttpStatusCode.Unauthorized, "unauthorized", "Bearer token missing/invalid/expired.") { }
}
