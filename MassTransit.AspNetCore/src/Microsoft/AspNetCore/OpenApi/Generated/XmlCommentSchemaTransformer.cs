using System.CodeDom.Compiler;
using Microsoft.OpenApi;

namespace Microsoft.AspNetCore.OpenApi.Generated
{
    [GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.0.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.0.0")]
    internal class XmlCommentSchemaTransformer : IOpenApiSchemaTransformer
    {
        public Task TransformAsync(OpenApiSchema schema, OpenApiSchemaTransformerContext context, CancellationToken cancellationToken)
        {
            if (XmlCommentCache.Cache.TryGetValue(DocumentationCommentIdHelper.NormalizeDocId(DocumentationCommentIdHelper.CreateDocumentationId(context.JsonTypeInfo.Type)), out var typeComment))
            {
                schema.Description = typeComment.Summary;
                if (typeComment.Examples?.FirstOrDefault() is { } example)
                {
                    schema.Example = JsonNodeExtensions.Parse(example);
                }
            }

            if (context.JsonPropertyInfo?.AttributeProvider is System.Reflection.PropertyInfo propertyInfo && XmlCommentCache.Cache.TryGetValue(DocumentationCommentIdHelper.NormalizeDocId(DocumentationCommentIdHelper.CreateDocumentationId(propertyInfo)), out var propertyComment))
            {
                var description = propertyComment.Summary;
                if (!string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(propertyComment.Value))
                {
                    description = $"{description}\n{propertyComment.Value}";
                }
                else if (string.IsNullOrEmpty(description))
                {
                    description = propertyComment.Value;
                }
                if (schema.Metadata is null || !schema.Metadata.TryGetValue("x-schema-id", out var value) || string.IsNullOrEmpty(value as string))
                {
                    schema.Description = description;
                    if (propertyComment.Examples?.FirstOrDefault() is { } example)
                    {
                        schema.Example = JsonNodeExtensions.Parse(example);
                    }
                }
                else
                {
                    // schema is a referenced type so property descriptions and examples can't be set directly.
                    if (!string.IsNullOrEmpty(description))
                    {
                        schema.Metadata["x-ref-description"] = description;
                    }
                    if (propertyComment.Examples?.FirstOrDefault() is { } example)
                    {
                        schema.Metadata["x-ref-example"] = JsonNodeExtensions.Parse(example);
                    }
                }
            }

            return Task.CompletedTask;
        }
    }
}
