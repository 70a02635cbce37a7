/*
 * Authentication errors that carry a string code; each sealed subclass fixes one code and a
 * readable message, so callers can catch a specific failure or read ErrorCode from the base type.
 */
using System;

namespace GaldaRia.Core.Auth;

public class AuthException : Exception
{
    public string ErrorCode { get; }
    /// <summary>
    /// A null message falls back to the code, so Message then equals ErrorCode.
    /// </summary>
    public AuthException(string errorCode, string? message = null) : base(message ?? errorCode)
    {
        ErrorCode = errorCode;
    }
}

public sealed class AccessDeniedException : AuthException
{
    public AccessDeniedException() : base("access_denied", "User denied the launcher.") { }
}

public sealed class DeviceCodeExpiredException : AuthException
{
    public DeviceCodeExpiredException() : base("expired_token", "Device code expired before approval.") { }
}

public sealed class RefreshChainRevokedException : AuthException
{
    public RefreshChainRevokedException() : base("invalid_grant", "Refresh chain revoked. Re-auth required.") { }
}
