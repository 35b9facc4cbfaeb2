using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrataDor.Core;

/// <summary>Sitenin gönderdiği iş verisi: alan adları alt çizgili, sayılar tırnak içinde de gelebilir.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Secenek = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    /// <summary>Bozuk veri <see cref="JsonException"/> atar.</summary>
    public static T? Oku<T>(string veri) => JsonSerializer.Deserialize<T>(veri, Secenek);
}
