/*
 * Builds a single shared, frozen set of System.Text.Json options: web defaults with stricter
 * parsing and enums written as names.
 */
namespace Dalvoza.Fleet.Contracts;

using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

public static class FleetJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        // Rejects unknown properties, numbers written as strings, trailing commas, comments and
        // nesting deeper than 16 levels, but still matches property names case-insensitively.
        var options = new JsonSerializerOptions(
            JsonSerializerDefaults.Web)
        {
            UnmappedMemberHandling =
                JsonUnmappedMemberHandling.Disallow,
            NumberHandling =
                JsonNumberHandling.Strict,
            DefaultIgnoreCondition =
                JsonIgnoreCondition.Never,
            AllowTrailingCommas = false,
            ReadCommentHandling =
                JsonCommentHandling.Disallow,
            PropertyNameCaseInsensitive = true,
            MaxDepth = 16,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver()
        };

        // Enums are written as camelCase names, and a numeric enum value in the input fails to
        // deserialize.
        options.Converters.Add(
            new JsonStringEnumConverter(
                JsonNamingPolicy.CamelCase,
                allowIntegerValues: false));

        // This overload throws if no TypeInfoResolver is set, which is why the default resolver is
        // assigned above; afterwards any change to the options throws.
        options.MakeReadOnly();
        return options;
    }
}
