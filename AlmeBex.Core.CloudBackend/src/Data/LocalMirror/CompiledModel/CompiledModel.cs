/*
 * Supplies the relational annotations for ten entity types of the local mirror's compiled EF Core
 * model. Each CreateAnnotations call receives a RuntimeEntityType and adds six annotations: the
 * table name, plus null for function, schema, SQL query, view and view schema. Together these
 * leave each entity mapped to a plain table in the default schema. The classes share no state and
 * never call each other, and each method writes only to the entity type it is given.
 */
using global::Microsoft.EntityFrameworkCore.Infrastructure;
using global::Microsoft.EntityFrameworkCore.Metadata;

namespace AlmeBex.Core.CloudBackend.Data.LocalMirror.CompiledModel
{
    /// <summary>
    /// Each class here supplies one entity's relational annotations for the compiled model, and
    /// only TableName differs between them. TableName must equal the ToTable name in
    /// AlmeBexLocalDbContext, or the two models map the entity to different tables.
    /// EntityFrameworkInternal marks these as EF internal API, so referencing them from other code
    /// draws EF's internal-usage warning.
    /// </summary>
    [EntityFrameworkInternal]
    public class AnalysisEntityType
    {
        /// <summary>
        /// Analyses is the plural that ToTable uses for Analysis, whose rows are keyed by
        /// SessionId.
        /// </summary>
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            // Null FunctionName, SqlQuery and ViewName mean the entity is not mapped to a
            // table-valued function, a raw SQL query or a view; null Schema and ViewSchema keep
            // the default schema, as the context sets no schema either.
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "Analyses");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }

    /// <summary>
    /// Same six annotations, with the table Badges.
    /// </summary>
    [EntityFrameworkInternal]
    public class BadgeEntityType
    {
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "Badges");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }

    /// <summary>
    /// Maps BookEditRequest to BookEditRequests, the table whose FamilyId index and JSON array
    /// columns the context configures.
    /// </summary>
    [EntityFrameworkInternal]
    public class BookEditRequestEntityType
    {
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "BookEditRequests");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }

    /// <summary>
    /// Maps Book to Books; the soft-delete filter on DeletedAt comes from the context's model
    /// configuration, not from these annotations.
    /// </summary>
    [EntityFrameworkInternal]
    public class BookEntityType
    {
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "Books");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }

    /// <summary>
    /// The table is BookVisibility, not a plural of the class name, matching
    /// ToTable("BookVisibility") and its BookId and UserId key.
    /// </summary>
    [EntityFrameworkInternal]
    public class BookVisibilityEntryEntityType
    {
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "BookVisibility");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }

    /// <summary>
    /// Maps DeviceToken to DeviceTokens.
    /// </summary>
    [EntityFrameworkInternal]
    public class DeviceTokenEntityType
    {
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "DeviceTokens");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }

    /// <summary>
    /// Maps Family to Families, the table with the unique InviteCode index.
    /// </summary>
    [EntityFrameworkInternal]
    public class FamilyEntityType
    {
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "Families");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }

    /// <summary>
    /// FamilySettings keeps the class name as its table name, which is also the DbSet property name
    /// in the context.
    /// </summary>
    [EntityFrameworkInternal]
    public class FamilySettingsEntityType
    {
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "FamilySettings");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }

    /// <summary>
    /// Maps Notification to Notifications.
    /// </summary>
    [EntityFrameworkInternal]
    public class NotificationEntityType
    {
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "Notifications");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }

    /// <summary>
    /// Maps PageEditRequest to PageEditRequests, whose Status column defaults to the name Pending.
    /// </summary>
    [EntityFrameworkInternal]
    public class PageEditRequestEntityType
    {
        public static void CreateAnnotations(RuntimeEntityType runtimeEntityType)
        {
            runtimeEntityType.AddAnnotation("Relational:FunctionName", null);
            runtimeEntityType.AddAnnotation("Relational:Schema", null);
            runtimeEntityType.AddAnnotation("Relational:SqlQuery", null);
            runtimeEntityType.AddAnnotation("Relational:TableName", "PageEditRequests");
            runtimeEntityType.AddAnnotation("Relational:ViewName", null);
            runtimeEntityType.AddAnnotation("Relational:ViewSchema", null);
        }
    }
}
