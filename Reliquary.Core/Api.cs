using System.Text.Json;
using System.Text.Json.Serialization;

namespace Reliquary.Core.Api;

/// Контракт HTTP API сервера = lowerCamelCase (настройки на диске — snake_case, см. Json).
public static class ReliquaryApiJson
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
