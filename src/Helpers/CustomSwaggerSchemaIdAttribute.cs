using System;

namespace BrameRix.Helpers
{
/// <summary>
/// Attribute allowing for replacing the ID of the Swagger's schema object.
/// </summary>
    [AttributeUsageAttribute(AttributeTargets.Class | AttributeTargets.Interface)]
    public class CustomSwaggerSchemaIdAttribute : Attribute
    {
        public virtual string SchemaId { get; init; }

        public CustomSwaggerSchemaIdAttribute(string schemaId)
        {
            SchemaId = schemaId;
        }
    }
}
