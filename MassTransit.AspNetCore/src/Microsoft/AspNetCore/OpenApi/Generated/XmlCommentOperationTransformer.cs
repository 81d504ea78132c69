using System.CodeDom.Compiler;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.OpenApi;

namespace Microsoft.AspNetCore.OpenApi.Generated
{
    [GeneratedCodeAttribute("Microsoft.AspNetCore.OpenApi.SourceGenerators, Version=10.0.0.0, Culture=neutral, PublicKeyToken=adb9793829ddae60", "10.0.0.0")]
    internal class XmlCommentOperationTransformer : IOpenApiOperationTransformer
    {
        public Task TransformAsync(OpenApiOperation operation, OpenApiOperationTransformerContext context, CancellationToken cancellationToken)
        {
            var actionMethodInfo = (context.Description.ActionDescriptor as ControllerActionDescriptor)?.MethodInfo
                ?? context.Description.ActionDescriptor.EndpointMetadata.OfType<MethodInfo>().SingleOrDefault();

            if (actionMethodInfo == null)
            {
                return Task.CompletedTask;
            }

            if (XmlCommentCache.Cache.TryGetValue(DocumentationCommentIdHelper.NormalizeDocId(DocumentationCommentIdHelper.CreateDocumentationId(actionMethodInfo)), out var methodComment))
            {
                if (methodComment.Summary is string summary)
                {
                    operation.Summary = summary;
                }

                if (methodComment.Description is string description)
                {
                    operation.Description = description;
                }

                if (methodComment.Remarks is string remarks)
                {
                    operation.Description = remarks;
                }

                if (methodComment.Parameters is { Count: > 0 })
                {
                    foreach (var parameterComment in methodComment.Parameters)
                    {
                        var actionParameter = operation.Parameters?.SingleOrDefault(parameter => parameter.Name == parameterComment.Name);
                        if (actionParameter != null)
                        {
                            var schemaAwareParameter = UnwrapOpenApiParameter(actionParameter);
                            schemaAwareParameter.Description = parameterComment.Description;
                            if (parameterComment.Example is { } exampleJson)
                            {
                                schemaAwareParameter.Example = JsonNodeExtensions.Parse(exampleJson);
                            }

                            schemaAwareParameter.Deprecated = parameterComment.Deprecated;
                        }
                        else if (operation.RequestBody is { } body)
                        {
                            body.Description = parameterComment.Description;
                            if (parameterComment.Example is { } exampleJson)
                            {
                                foreach (var mediaType in body?.Content?.Values ?? [])
                                {
                                    mediaType.Example = JsonNodeExtensions.Parse(exampleJson);
                                }
                            }
                        }
                    }
                }

                var returns = methodComment.Returns;
                if (returns is not null && operation.Responses is { Count: 1 })
                {
                    operation.Responses.First().Value.Description = returns;
                }

                if (methodComment.Responses is { Count: > 0 })
                {
                    if (operation.Responses is { Count: > 0 })
                    {
                        foreach (var response in operation.Responses)
                        {
                            var xmlResponse = methodComment.Responses.SingleOrDefault(xmlResponse => xmlResponse.Code == response.Key);
                            if (xmlResponse != null)
                            {
                                response.Value.Description = xmlResponse.Description;
                            }
                        }
                    }
                }
            }

            // -- Schema or reference type parameters.
            foreach (var parameterDescription in context.Description.ParameterDescriptions)
            {
                var modelMetadata = parameterDescription.ModelMetadata;
                switch (modelMetadata.MetadataKind)
                {
                    case ModelMetadataKind.Property:
                        {
                            var containingType = modelMetadata.ContainerType;
                            var propertyName = modelMetadata.PropertyName;
                            if (containingType != null && propertyName != null)
                            {
                                var documentId = DocumentationCommentIdHelper.CreateDocumentationId(containingType, propertyName);
                                if (XmlCommentCache.Cache.TryGetValue(DocumentationCommentIdHelper.NormalizeDocId(documentId), out var propertyComment))
                                {
                                    var partialParameter = operation.Parameters?.SingleOrDefault(p => p.Name == modelMetadata.Name);
                                    var description = propertyComment.Summary;
                                    if (!string.IsNullOrEmpty(description) && !string.IsNullOrEmpty(propertyComment.Value))
                                    {
                                        description = $"{description}\n{propertyComment.Value}";
                                    }
                                    else if (string.IsNullOrEmpty(description))
                                    {
                                        description = propertyComment.Value;
                                    }

                                    if (partialParameter is null)
                                    {
                                        // Handle Content
                                        if (operation.RequestBody is not null)
                                        {
                                            operation.RequestBody.Description = description;
                                            var example = propertyComment.Examples?.FirstOrDefault();
                                            if (example != null)
                                            {
                                                // Example could be an object or an array.
                                                if (operation.RequestBody.Content?.Values is { } mediaTypes)
                                                {
                                                    var exampleNode = JsonNodeExtensions.Parse(example);
                                                    foreach (var mediaType in mediaTypes)
                                                    {
                                                        // No validation is performed against the examples, because there may be insufficient schema information at this point to validate against.
                                                        mediaType.Example = exampleNode;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Since this TransformAsync function runs before document transformers, the only way to get the openApi types is through
                                        // checking the underlying implementation.
                                        var parameter = UnwrapOpenApiParameter(partialParameter);
                                        if (parameter != null)
                                        {
                                            parameter.Description = description;
                                            var example = propertyComment.Examples?.FirstOrDefault();
                                            if (example != null)
                                            {
                                                parameter.Example = JsonNodeExtensions.Parse(example);
                                            }
                                        }
                                    }
                                }
                            }

                            break;
                        }
                }
            }

            return Task.CompletedTask;
        }

        private static OpenApiParameter UnwrapOpenApiParameter(IOpenApiParameter sourceParameter)
        {
            if (sourceParameter is OpenApiParameterReference reference && reference.Target is OpenApiParameter p)
            {
                return p;
            }

            if (sourceParameter is OpenApiParameter parameter)
            {
                return parameter;
            }

            throw new InvalidOperationException("The input schema must be an OpenApiParameter or OpenApiParameterReference.");
        }
    }
}
