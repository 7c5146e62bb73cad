/*
 * Sets the relational metadata of the entity mapped to the Pages table in the local mirror's EF
 * Core compiled model.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.ChangeTracking.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#pragma warning disable 219, 612, 618
#nullable disable

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror.CompiledModel
{
    [EntityFrameworkInternal]
    public class PageEntityType
    {
        /// <summary>
        /// Annotations go onto the RuntimeEntityType in one AddAnnotations call. The null entries
        /// state that there is no explicit schema, view, view schema, SQL query or function, so
        /// only the table name maps the entity.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            Annotation[] annotations =
            [
                new Annotation("Relational:FunctionName", null),
                new Annotation("Relational:Schema", null),
                new Annotation("Relational:SqlQuery", null),
                new Annotation("Relational:TableName", "Pages"),
                new Annotation("Relational:ViewName", null),
                new Annotation("Relational:ViewSchema", null)
            ];

            runtimeEntityType.AddAnnotations(annotations);
        }
    }
}
