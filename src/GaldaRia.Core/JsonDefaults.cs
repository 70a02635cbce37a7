/*
 * Provides one shared System.Text.Json options instance built on the web defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GaldaRia.Core;

public static class JsonDefaults
{
    /// <summary>
    /// Enums are written as camelCase strings, and reading also accepts their integer values.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) },
        PropertyNameCaseInsensitive = true
    };
}
