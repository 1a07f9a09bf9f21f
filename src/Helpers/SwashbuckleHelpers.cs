/*
 * Builds Swagger schema ids that include generic arguments, and declares an attribute carrying a
 * fixed schema id.
 */
namespace BrameRix.Helpers;

//START: Code to stop generic Swagger scehma names
public static class SwashbuckleHelpers
{
    /// <summary>
    /// Generates a swagger schema Id that understands generics.
    /// </summary>
    public static string DefaultSchemaIdSelector(Type modelType)
    {
        if (!modelType.IsConstructedGenericType)
        {
            // Array types keep their element name, so int[] becomes Int32Array.
            return modelType.Name.Replace("[]", "Array");
        }

        // Generic argument names come first, built recursively, e.g. Dictionary<string,int[]>
        // gives String + Int32Array + Dictionary = StringInt32ArrayDictionary.
        var prefix = modelType.GetGenericArguments()
            .Select(genericArg => DefaultSchemaIdSelector(genericArg))
            .Aggregate((previous, current) => previous + current);
        return prefix + modelType.Name.Split('`').First();
    }
}
//END: Code to stop generic Swagger scehma names

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public class CustomSwaggerSchemaIdAttribute : Attribute
{
    public CustomSwaggerSchemaIdAttribute(string schemaId) => SchemaId = schemaId;

    public virtual string? SchemaId { get; init; }
}
