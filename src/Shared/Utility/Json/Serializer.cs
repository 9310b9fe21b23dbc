using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

/// <summary>
/// camelCase names, so that redaction of token fields in logged JSON matches.
/// </summary>
public static class Serializer
{
    public static readonly JsonSerializerOptions DefaultJson = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static readonly JsonSerializerOptions IndentedJson = new(DefaultJson) { WriteIndented = true };

    public static string ToJson(this object obj, JsonSerializerOptions? options = null) =>
        JsonSerializer.Serialize(obj, obj.GetType(), options ?? DefaultJson);

    /// <exception cref="FormatException">The text is not JSON of that shape.</exception>
    public static T ToObject<T>(this string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, DefaultJson) ?? throw new FormatException("JSON is null");
        }
        catch (JsonException ex)
        {
            throw new FormatException(ex.Message, ex);
        }
        catch (ArgumentNullException ex)
        {
            throw new FormatException(ex.Message, ex);
        }
    }
}
