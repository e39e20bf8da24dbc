using System.Linq;
using System.Reflection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace NetMon.Web.Api;

/// <summary>
/// Describes a <c>[QueryModel]</c> parameter as the individual query-string parameters it actually
/// accepts, so the interactive documentation is an accurate copy of the API instead of a body box.
/// </summary>
/// <remarks>
/// Attached as an <see cref="IOperationFilter"/> because the operation only knows its model type;
/// the filter is what turns that type into OpenAPI parameters.
/// </remarks>
public sealed class QueryModelOperationFilter : IOperationFilter
{
    /// <inheritdoc />
    public void Apply(OpenApiOperation operation, OperationFilterContext context)
    {
        // Only actions carrying the attribute are changed; all other operations pass through
        // untouched.
        var attribute = context.ApiDescription.ActionDescriptor.EndpointMetadata
            .OfType<QueryModelAttribute>()
            .FirstOrDefault();
        if (attribute is null) return;

        // Swashbuckle may leave the list null when the action declares no parameters of its own,
        // so it is created before anything is added.
        operation.Parameters ??= [];

        foreach (var property in QueryModelBinding.BindableProperties(attribute.ModelType))
        {
            var name = Camel(property.Name);
            // A parameter already described under the same name, ignoring case, is kept as it is;
            // the model property adds nothing rather than producing a duplicate entry.
            if (operation.Parameters.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
                continue;

            operation.Parameters.Add(new OpenApiParameter
            {
                Name = name,
                In = ParameterLocation.Query,
                Required = false,
                Description = Describe(property),
                Schema = SchemaFor(property.PropertyType)
            });
        }
    }

    private static string? Describe(PropertyInfo property) =>
        property.GetCustomAttribute<System.ComponentModel.DescriptionAttribute>()?.Description;

    private static OpenApiSchema SchemaFor(Type type)
    {
        // A nullable property such as int? is described by its underlying type, so int? becomes an
        // int32 integer.
        var underlying = Nullable.GetUnderlyingType(type) ?? type;

        // An enum is a list of permitted names, and saying so is the difference between a parameter
        // someone can fill in and one they have to guess at.
        if (underlying.IsEnum)
        {
            return new OpenApiSchema
            {
                Type = "string",
                Nullable = true,
                Enum = Enum.GetNames(underlying).Select(n => (Microsoft.OpenApi.Any.IOpenApiAny)new Microsoft.OpenApi.Any.OpenApiString(n)).ToList()
            };
        }

        // Every parameter is optional and nullable; any type not listed here, Guid or TimeSpan for
        // example, falls back to a plain string.
        return underlying == typeof(bool) ? new OpenApiSchema { Type = "boolean", Nullable = true }
            : underlying == typeof(int) ? new OpenApiSchema { Type = "integer", Format = "int32", Nullable = true }
            : underlying == typeof(long) ? new OpenApiSchema { Type = "integer", Format = "int64", Nullable = true }
            : underlying == typeof(double) ? new OpenApiSchema { Type = "number", Format = "double", Nullable = true }
            : underlying == typeof(DateTime) ? new OpenApiSchema { Type = "string", Format = "date-time", Nullable = true }
            : new OpenApiSchema { Type = "string", Nullable = true };
    }

    /// <summary>
    /// Only the first character is lowered, so "InstanceId" becomes "instanceId" and "ID" becomes
    /// "iD".
    /// </summary>
    private static string Camel(string name) =>
        name.Length == 0 || char.IsLower(name[0]) ? name : char.ToLowerInvariant(name[0]) + name[1..];
}
