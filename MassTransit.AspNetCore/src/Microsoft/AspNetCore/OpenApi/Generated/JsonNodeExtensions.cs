using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Microsoft.AspNetCore.OpenApi.Generated
{
    /// Parses a JSON example string, falling back to a quoted string literal.
    [GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.0.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.0.0")]
    internal static class JsonNodeExtensions
    {
        public static JsonNode? Parse(this string? json)
        {
            if (json is null)
            {
                return null;
            }

            try
            {
                return JsonNode.Parse(json);
            }
            catch (JsonException)
            {
                const string tempFormat = "\"{0}\"";
                var temp = string.Format(tempFormat, json.Replace("\"", @"\"""));
                try
                {
                    return JsonNode.Parse(temp);
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }
    }
}
