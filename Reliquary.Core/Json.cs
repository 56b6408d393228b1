/*
 * Holds one shared set of JSON options, snake_case with case-insensitive reading and nulls omitted
 * on write, which the Deserialize and Serialize helpers use.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Reliquary.Core;

/// Контракт JSON = snake_case. Одно место: если смена — одной строкою.
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// Returns null for a JSON null literal.
    /// </summary>
    public static T? Deserialize<T>(string s) => JsonSerializer.Deserialize<T>(s, Options);
    public static string Serialize<T>(T v) => JsonSerializer.Serialize(v, Options);
}
