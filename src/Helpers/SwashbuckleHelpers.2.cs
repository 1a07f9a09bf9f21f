using System;
using System.Linq;

namespace BrameRix.Helpers
{
/// <summary>
/// Replacement for the Swashbuckle.AspNetCore.SwaggerGen.SchemaGenerationOptions.DefaultSchemaIdSelector method used by
/// default by Swagger to generate IDs for the schema object.
/// </summary>
    public static class SwashbuckleHelpers
    {
        public static string DefaultSchemaIdSelector(Type modelType)
        {
            if (!modelType.IsConstructedGenericType) return modelType.Name.Replace("[]", "Array");

            var prefix = modelType.GetGenericArguments()
                .Select(genericArg => DefaultSchemaIdSelector(genericArg))
                .Aggregate((previous, current) => previous + current);

            return prefix + modelType.Name.Split('`').First();
        }
    }
}
