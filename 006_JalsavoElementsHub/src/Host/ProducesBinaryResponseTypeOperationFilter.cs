/*
 * Swagger operation filter that reads the ProducesBinaryResponseType attributes on an action and
 * documents each status code as a binary string response. Attributes that share a status code are
 * merged into one response, with their content types deduplicated.
 */
using System.Reflection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Jalsavo.ElementsHub.Host;

public class ProducesBinaryResponseTypeOperationFilter : IOperationFilter
{
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        List<ProducesBinaryResponseTypeAttribute> producedResponseTypes = context.MethodInfo
            .GetCustomAttributes<ProducesBinaryResponseTypeAttribute>()
            .ToList();

        foreach (var attribute in producedResponseTypes.GroupBy(x => x.StatusCode))
        {
            var statusCode = attribute.Key.ToString();
            // An existing response for the code is reused so its description survives. Otherwise a
            // new one is created with a description derived from the code.
            operation.Responses.TryGetValue(statusCode, out var response);
            response ??= new OpenApiResponse
            {
                Description = GetDescriptionForStatusCode(attribute.Key)
            };
            operation.Responses[statusCode] = response;

            // Any content already documented for this code is replaced, so only the binary media
            // types remain.
            response.Content = new Dictionary<string, OpenApiMediaType>();
            foreach (string contentType in attribute.SelectMany(a => a.ContentTypes).Distinct())
            {
                response.Content[contentType] = new OpenApiMediaType
                {
                    Schema = new OpenApiSchema
                    {
                        Type = "string",
                        Format = "binary"
                    }
                };
            }
        }
    }

    /// <summary>
    /// Codes other than the four listed fall back to the generic Response text, e.g. 201.
    /// </summary>
    private static string GetDescriptionForStatusCode(int statusCode) =>
        statusCode switch
        {
            200 => "Success",
            404 => "Not Found",
            400 => "Bad Request",
            500 => "Internal Server Error",
            _ => "Response"
        };
}
