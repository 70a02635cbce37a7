/*
 * Records that read the JSON bodies of the OAuth device-code, token and error responses.
 * JsonPropertyName maps each snake_case field to a property.
 */
using System.Text.Json.Serialization;

namespace GaldaRia.Core.Auth;

/// <summary>
/// ExpiresIn and Interval are in seconds. SignInAsync uses them as its deadline and polling delay.
/// </summary>
public sealed record DeviceCodeResponse(
    [property: JsonPropertyName("device_code")]                string DeviceCode,
    [property: JsonPropertyName("user_code")]                  string UserCode,
    [property: JsonPropertyName("verification_uri")]           string VerificationUri,
    [property: JsonPropertyName("verification_uri_complete")]  string VerificationUriComplete,
    [property: JsonPropertyName("expires_in")]                 int    ExpiresIn,
    [property: JsonPropertyName("interval")]                   int    Interval);

/// <summary>
/// ExpiresIn is in seconds and is turned into an absolute expiry time by AuthService.ToTokenSet.
/// </summary>
public sealed record TokenResponse(
    [property: JsonPropertyName("access_token")]  string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("token_type")]    string TokenType,
    [property: JsonPropertyName("expires_in")]    int    ExpiresIn);

/// <summary>
/// ErrorDescription is nullable, so a body carrying only an error code still deserializes.
/// </summary>
public sealed record OAuthError(
    [property: JsonPropertyName("error")]             string Error,
    [property: JsonPropertyName("error_description")] string? ErrorDescription);
