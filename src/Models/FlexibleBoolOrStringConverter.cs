using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnomex.Dashboard.Backend.Models
{
    /// <summary>
    /// Reads a Y/N flag sent either as a JSON boolean (true gives "Y", false gives "N") or as a
    /// string, which is kept as sent; writes the string.
    /// </summary>
    public class FlexibleBoolOrStringConverter : JsonConverter<string>
    {
        public override bool HandleNull => true;

        public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType switch
            {
                JsonTokenType.True => "Y",
                JsonTokenType.False => "N",
                JsonTokenType.Null => null,
                _ => reader.GetString()
            };
        }

        public override void Write(Utf8JsonWriter writer, string? value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value);
        }
    }
}
