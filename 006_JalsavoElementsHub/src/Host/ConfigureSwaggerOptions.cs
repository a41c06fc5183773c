/*
 * Configures Swagger generation. It registers one document per API version that the explorer
 * reports, titled with the app product name and given a note when deprecated. It then sets the
 * schema naming rule and adds the binary response filter.
 */
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Options;
using Microsoft.OpenApi.Models;
using Jalsavo.ElementsHub.Business.Core;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Jalsavo.ElementsHub.Host;

public class ConfigureSwaggerOptions(IApiVersionDescriptionProvider provider, IAppService appService)
    : IConfigureOptions<SwaggerGenOptions>
{
    public void Configure(SwaggerGenOptions options)
    {
        foreach (var description in provider.ApiVersionDescriptions)
        {
            options.SwaggerDoc(description.GroupName, new OpenApiInfo
                {
                    Title = appService.AppProductName,
                    Version = description.ApiVersion.ToString(),
                    Description = description.IsDeprecated ? "This API version is deprecated." : ""
                });
        }
        
        options.CustomSchemaIds(SchemaId);
        options.OperationFilter<ProducesBinaryResponseTypeOperationFilter>();
    }

    private static string SchemaId(Type type)
    {
        var schemaId = type.Name;
        if (type.IsGenericType)
        {
            var genericArguments = string.Join(
                "And", type.GetGenericArguments().Select(SchemaId));
            // For example, Dictionary`2 with arguments string and int becomes
            // DictionaryOfStringAndInt32, since each argument is named by a recursive call.
            schemaId = schemaId.Split('`')[0] + "Of" + genericArguments;
        }
        const string suffix = "V1Dto";
        // A trailing V1Dto is dropped case-insensitively, so VersionV1Dto becomes Version. Because
        // of the recursion this also applies to generic arguments, giving ListOfVersion.
        return schemaId.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) 
            ? schemaId[..^suffix.Length] 
            : schemaId;
    }
}
