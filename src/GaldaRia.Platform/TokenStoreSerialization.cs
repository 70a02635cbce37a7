/*
 * Converts a TokenSet to and from UTF-8 JSON bytes with web defaults, so token stores can encrypt
 * or decrypt the raw bytes.
 */
using System.Text.Json;
using GaldaRia.Core.Auth;

namespace GaldaRia.Platform;

/// <summary>Small helper around JSON round-tripping for <see cref="TokenSet"/>.</summary>
internal static class TokenStoreSerialization
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    public static byte[] Serialize(TokenSet tokens) =>
        JsonSerializer.SerializeToUtf8Bytes(tokens, Options);

    /// <summary>
    /// A JSON null yields null, and malformed input throws.
    /// </summary>
    public static TokenSet? Deserialize(byte[] data) =>
        JsonSerializer.Deserialize<TokenSet>(data, Options);
}
