using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Jalsavo.ElementsHub.Host;

/// <summary>
/// Represents the Swagger/OpenAPI operation filter used to document the implicit API version parameter.
/// </summary>
/// <remarks>This <see cref="IOperationFilter"/> is only required due to bugs in the <see cref="SwaggerGenerator"/>. 
/// Once they are fixed and published, this class can be removed.</remarks>
public class SwaggerDefaultValues : IOperationFilter
    {
    /// <summary>
    /// Applies the filter to the specified operation using the given context.
    /// </summary>
    /// <param name="operation">The operation to apply the filter to.</param>
    /// <param name="context">The current operation filter context.</param>
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        ApiDescription apiDescription = context.ApiDescription;

        // Carries the API explorer's deprecation over to the generated operation.
        if (apiDescription.IsDeprecated()) operation.Deprecated = true;

        // An operation without parameters needs nothing more.
        if (operation.Parameters is null) return;

        // REF: https://github.com/Microsoft/aspnet-api-versioning/issues/477
        // REF: https://github.com/domaindrivendev/Swashbuckle.AspNetCore/issues/1752
        foreach (OpenApiParameter parameter in operation.Parameters)
        {
            // Matches by name, and the first description with that name wins.
            ApiParameterDescription? description = apiDescription.ParameterDescriptions.FirstOrDefault(
                p => p.Name == parameter.Name);

            // A parameter with no matching description is left as it is.
            if (description is null) continue;

            // An existing description is kept. Only a missing one is filled in.
            parameter.Description ??= description.ModelMetadata?.Description;
            // This can only make a parameter required. It never clears a flag that is already set.
            parameter.Required |= description.IsRequired;
        }
    }
}
