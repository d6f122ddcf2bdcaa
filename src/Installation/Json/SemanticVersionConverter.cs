/*
 * System.Text.Json converter that writes Velopack SemanticVersion values as their string form and
 * parses them back. Read expects a string token holding a valid version.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Velopack;

namespace Installer.Json;

public class SemanticVersionConverter : JsonConverter<SemanticVersion>
{
    public override SemanticVersion Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        SemanticVersion.Parse(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, SemanticVersion value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}
