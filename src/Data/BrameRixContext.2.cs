/*
 * Builds the Entity Framework Core model for the application's database and exposes one DbSet per
 * stored entity type. OnModelCreating keeps value-object types from becoming entities, declares
 * unique and search indexes, and sets up one-to-many and many-to-many relationships with explicit
 * delete behaviour. Object and collection properties are stored as JSON text through two private
 * helper factories: the converter serializes on write and deserializes on read, and the comparer
 * compares by serialized JSON so change tracking notices edits made in place. The context also
 * implements IDataProtectionKeyContext, so ASP.NET Core Data Protection can keep its keys in the
 * same database.
 */
using BrameRix.Data;
using BrameRix.Models.RBAC;
using BrameRix.Models;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace BrameRix.Data;

// https://www.learnentityframeworkcore.com/migrations/entity-type-configuration

public class BrameRixContext : DbContext, IDataProtectionKeyContext
{
    /// <summary>
    /// The options carry the provider and connection settings supplied by whoever creates the
    /// context; they must reach the base constructor or the context has no database to talk to.
    /// </summary>
    public BrameRixContext(DbContextOptions<BrameRixContext> options) : base(options) { }

    /// <summary>
    /// EF Core caches the built model per context type, so this runs when the model is first
    /// needed, not for every context instance. Any change here only reaches the database through a
    /// new migration.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        #region Ignore Entities
        // Ignore ValueObject types to prevent EF Core from treating them as entities
        modelBuilder.Ignore<HostInterface>();
        modelBuilder.Ignore<ServiceStatus>();
        modelBuilder.Ignore<InstanceStatus>();
        modelBuilder.Ignore<ServiceVersion>();
        modelBuilder.Ignore<HostMetrics>();
        // HostHeartbeat and ServiceVersion are still persisted, as JSON columns on Host below.
        // Ignore only stops EF from discovering them as entity types with their own tables and
        // keys.
        modelBuilder.Ignore<HostHeartbeat>();
        #endregion

        #region Cluster Configuration

        // A second cluster with an existing name is rejected by the database, and the error
        // surfaces from SaveChanges.
        modelBuilder.Entity<Cluster>()
            .HasIndex(t => t.Name)
            .IsUnique();

        // Host
        modelBuilder.Entity<Host>()
            .HasIndex(t => t.FQDN)
            .IsUnique();

        // Cluster - ConfGroup: One-to-Many (required)
        modelBuilder.Entity<Cluster>()
            .HasMany(c => c.ConfGroups)
            .WithOne(cg => cg.Cluster)
            .IsRequired();

        // Cluster - ConfigurationProfile: Many-to-Many
        modelBuilder.Entity<Cluster>()
            .HasMany(c => c.ConfigurationProfiles)
            .WithMany(cp => cp.Clusters)
            .UsingEntity<Dictionary<string, string>>(
                "ClusterConfProfile",
                j =>
                {
                    // For UsingEntity, the first lambda configures the foreign key to the target
                    // side of the many-to-many (ConfigurationProfile) and the second configures
                    // the declaring side (Cluster). The key column is named ConfProfileId rather
                    // than the conventional name. Restrict means a profile still linked to any
                    // cluster cannot be deleted until its ClusterConfProfile rows are removed. The
                    // fixed constraint names keep generated migrations stable.
                    return j.HasOne<ConfigurationProfile>()
                        .WithMany()
                        .HasForeignKey("ConfProfileId")
                        .OnDelete(DeleteBehavior.Restrict)  // Restrict delete
                        .HasConstraintName("FK_ClusterConfProfile_ConfProfile_ConfProfileId");  // Explicit constraint name
                },
                j => {
                    // The cluster side of the same join table uses the same rule: deleting a
                    // cluster fails while ClusterConfProfile rows still reference it.
                    return j.HasOne<Cluster>()
                        .WithMany()
                        .HasForeignKey("ClusterId")
                        .OnDelete(DeleteBehavior.Restrict)  // Restrict delete
                        .HasConstraintName("FK_ClusterConfProfile_Cluster_ClusterId");  // Explicit constraint name
                }
            );

        // ConfGroup - ConfSet: One-to-Many (required)
        modelBuilder.Entity<ConfGroup>()
            .HasMany(cg => cg.ConfSets)
            .WithOne(cs => cs.ConfGroup)
            .IsRequired();

        // Cluster `TargetSoftwares` property `List of enum`
        modelBuilder.Entity<Cluster>()
            .Property(c => c.TargetSoftwares)
            .HasConversion(CreateJsonValueConverter<ICollection<TargetSoftware>>())
            .Metadata
            .SetValueComparer(CreateJsonValueComparer<ICollection<TargetSoftware>>());

        // ConfAttribute `DisplayOptions` property, is a `Dictionary<String, String>`
        modelBuilder.Entity<ConfAttribute>()
            .Property(ca => ca.DisplayOptions)
            .HasConversion(CreateJsonValueConverter<Dictionary<string, string>>())
            .Metadata
            .SetValueComparer(CreateJsonValueComparer<Dictionary<string, string>>());

        #endregion

        #region Service Instances Configuration

        // Host - HostServiceInstance: One-to-Many (required)
        modelBuilder.Entity<Host>()
            .HasMany(h => h.ServicesInstances)
            .WithOne(si => si.Host)
            .IsRequired();

        // Host `NetworkInterfaces` property `List of interfaces`
        modelBuilder.Entity<Host>()
            .Property(h => h.NetworkInterfaces)
            .HasConversion(CreateJsonValueConverter<ICollection<string>>())
            .Metadata
            .SetValueComparer(CreateJsonValueComparer<ICollection<string>>());

        // Host `ServicesVersion` property `List of ServiceVersion`
        modelBuilder.Entity<Host>()
            .Property(h => h.ServicesVersion)
            .HasConversion(CreateJsonValueConverter<ICollection<ServiceVersion>>())
            .Metadata
            .SetValueComparer(CreateJsonValueComparer<ICollection<ServiceVersion>>());
        
        // This property has a converter but no comparer, so change tracking compares it with
        // HostHeartbeat's own Equals. Whether edits made inside the existing instance are detected
        // therefore depends on that type. Assigning a different instance is the dependable way to
        // mark the column modified.
        modelBuilder.Entity<Host>()
            .Property(h => h.LastHeartBeat)
            .HasConversion(CreateJsonValueConverter<HostHeartbeat>());

        // HostServiceInstance `Interfaces` property `List of Interface`
        modelBuilder.Entity<HostServiceInstance>()
            .Property(h => h.Interfaces)
            .HasConversion(CreateJsonValueConverter<ICollection<HostInterface>>())
            .Metadata
            .SetValueComparer(CreateJsonValueComparer<ICollection<HostInterface>>());
        // Like LastHeartBeat, Metrics is stored as JSON without a JSON comparer, so detection of
        // in-place edits rests on InstanceMetrics' own equality.
        modelBuilder.Entity<HostServiceInstance>()
            .Property(h => h.Metrics)
            .HasConversion(CreateJsonValueConverter<InstanceMetrics>());

        #endregion

        #region Configuration Profile 

        // Link `ConfAttribute` to `ConfSet`
        modelBuilder.Entity<ConfSet>()
            .HasMany(cs => cs.ConfAttributes)
            .WithOne(ra => ra.ConfSet)
            .IsRequired(false);

        // Link `ConfAttribute` to `ConfigurationProfile`
        modelBuilder.Entity<ConfigurationProfile>()
            .HasMany(cs => cs.ConfAttributes)
            .WithOne(ra => ra.ConfigurationProfile)
            .IsRequired(true);

        // A profile must be unique
        modelBuilder.Entity<ConfigurationProfile>()
            .HasIndex(cp => new { cp.Name, cp.Version, cp.TargetSoftware })
            .IsUnique();

        #endregion

        #region Rules Configurations

        //IDSRule > RuleAttributes
        modelBuilder.Entity<IDSRule>()
            .HasMany(r => r.RuleAttributes)
            .WithOne(ra => ra.IDSRule)
            .IsRequired();

        //IDSRule > RuleSources
        modelBuilder.Entity<IDSRule>()
            .HasMany(r => r.RuleSources)
            .WithOne(rs => rs.IDSRule)
            .IsRequired();

        //A rule source name is unique per rule
        modelBuilder.Entity<RuleSource>()
            .HasIndex(rs => new { rs.Name, rs.IDSRuleId } )
            .IsUnique();

        //Define a unique index on the combination of SignatureId and SignatureRev
        modelBuilder.Entity<IDSRule>()
            .HasIndex(t => new { t.SignatureId, t.SignatureRev })
            .IsUnique();


        // SignatureThreshold is stored as a single JSON text column. It has no custom comparer, so
        // change detection relies on the type's Equals.
        modelBuilder.Entity<IDSRule>()
            .Property(r => r.SignatureThreshold)
            .HasConversion(CreateJsonValueConverter<SignatureThreshold>());


        //Improve search with these indexes
        modelBuilder.Entity<IDSRule>()
            .Property(r => r.Status)
            .HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null),
                v => JsonSerializer.Deserialize<SignatureStatus>(v, (JsonSerializerOptions)null));
        // Status goes through an inline JSON converter, so this index covers the serialized text.
        // Queries that compare Status against a SignatureStatus value are translated through the
        // same converter, and rows written under different serializer options would not match.
        modelBuilder.Entity<IDSRule>()
            .HasIndex(r => r.Status);

        // This is a plain, non-unique index to speed up filtering rules by action.
        modelBuilder.Entity<IDSRule>()
            .HasIndex(r => r.SignatureAction);

        // Convert 'Software' property to use JSON
        modelBuilder.Entity<IDSRule>()
            .Property(r => r.Software)
            .HasConversion(CreateJsonValueConverter<ICollection<string>>())
            .Metadata
            .SetValueComparer(CreateJsonValueComparer<ICollection<string>>());

        //Improve search with these indexes
        modelBuilder.Entity<RuleAttribute>()
            .HasIndex(ra => ra.Type);

        // The Name and Value indexes are non-unique lookup aids. Many attributes may share a name
        // or value.
        modelBuilder.Entity<RuleAttribute>()
            .HasIndex(ra => ra.Name);

        modelBuilder.Entity<RuleAttribute>()
            .HasIndex(ra => ra.Value);

        //Category - IDSRule
        modelBuilder.Entity<Category>()
            .HasMany(cat => cat.IDSRules)
            .WithOne(r => r.Category)
            .HasForeignKey(r => r.CategoryId)
            .IsRequired(false);


        #endregion

        #region RBAC

        // User names and emails are each unique across all users, so registering a duplicate fails
        // at SaveChanges.
        modelBuilder.Entity<User>()
           .HasIndex(u => u.UserName)
           .IsUnique();

        modelBuilder.Entity<User>()
            .HasIndex(u => u.Email)
            .IsUnique();

        modelBuilder.Entity<Role>()
            .HasIndex(r => r.Name)
            .IsUnique();

        modelBuilder.Entity<Permission>()
            .HasIndex(p => p.Name)
            .IsUnique();

        // The unique pair (RoleId, PermissionId) means one row per role/permission combination.
        modelBuilder.Entity<RolePermission>()
            .HasIndex(rp => new { rp.RoleId, rp.PermissionId })
            .IsUnique();

        // This index leads with RoleId while the key below leads with UserId. Lookups by role can
        // use this index, and lookups by user can use the key.
        modelBuilder.Entity<UserRole>()
            .HasIndex(ur => new { ur.RoleId, ur.UserId })
            .IsUnique();

        // The composite key replaces a surrogate id, so RolePermission rows are identified only by
        // the pair they link.
        modelBuilder.Entity<RolePermission>()
            .HasKey(rp => new { rp.RoleId, rp.PermissionId });

        // One UserRole row per user/role pair. Adding the same pair twice conflicts with the key
        // in the change tracker or in the database.
        modelBuilder.Entity<UserRole>()
            .HasKey(ur => new { ur.UserId, ur.RoleId });

        #endregion

        #region Feeds

        // FormatSettings and AuthData are each stored as one JSON text column with no custom
        // comparer.
        modelBuilder.Entity<Feed>()
            .Property(r => r.FormatSettings)
            .HasConversion(CreateJsonValueConverter<FeedFormatSettings>());

        modelBuilder.Entity<Feed>()
            .Property(r => r.AuthData)
            .HasConversion(CreateJsonValueConverter<FeedAuthData>());

        // The error list gets the JSON comparer, so adding a message to the existing collection
        // marks the column modified on the next SaveChanges.
        modelBuilder.Entity<Feed>()
            .Property(f => f.DownloadErrorMessages)
            .HasConversion(CreateJsonValueConverter<ICollection<FeedErrorMessage>>())
            .Metadata
            .SetValueComparer(CreateJsonValueComparer<ICollection<FeedErrorMessage>>());

        #endregion


        #region Indicator

        // Link `Indicator` to `IndicatorAttribute`
        modelBuilder.Entity<Indicator>()
            .HasMany(i => i.IndicatorAttributes)
            .WithOne(ia => ia.Indicator)
            .IsRequired(true);

        // Each IoC value is unique
        modelBuilder.Entity<Indicator>()
            .HasIndex(r => r.Value)
            .IsUnique();

        //Indicator Sources
        modelBuilder.Entity<Indicator>()
             .Property(r => r.Sources)
             .HasConversion(CreateJsonValueConverter<ICollection<IndicatorSource>>())
             .Metadata
             .SetValueComparer(CreateJsonValueComparer<ICollection<IndicatorSource>>());



        // Score, Type and Status are non-unique indexes for filtering indicators. Only Value above
        // is unique.
        modelBuilder.Entity<Indicator>()
            .HasIndex(r => r.Score);

        modelBuilder.Entity<Indicator>()
           .HasIndex(r => r.Type);

        modelBuilder.Entity<Indicator>()
          .HasIndex(r => r.Status);

        // These attribute indexes are non-unique lookup aids, mirroring the RuleAttribute indexes.
        modelBuilder.Entity<IndicatorAttribute>()
            .HasIndex(i => i.Type);

        modelBuilder.Entity<IndicatorAttribute>()
            .HasIndex(i => i.Name);

        modelBuilder.Entity<IndicatorAttribute>()
             .HasIndex(i => i.Value);

        #endregion

        #region Settings

        // A setting group/name must be unique
        modelBuilder.Entity<Setting>()
            .HasIndex(s => new { s.Group, s.Name})
            .IsUnique();

        #endregion

        #region Connector


        // Two uniqueness rules apply per Type: no two credentials share a Name, and no two share a
        // UserName.
        modelBuilder.Entity<ConnectorCredential>()
            .HasIndex(cc => new { cc.Name, cc.Type })
            .IsUnique();

        modelBuilder.Entity<ConnectorCredential>()
            .HasIndex(cc => new { cc.UserName, cc.Type })
            .IsUnique();

        // A credential can't be deleted while any connector still references it. Every connector
        // must have a credential.
        modelBuilder.Entity<ConnectorCredential>()
            .HasMany(c => c.Connectors)
            .WithOne(cc => cc.ConnectorCredential)
            .OnDelete(DeleteBehavior.Restrict)  // Restrict delete
            .IsRequired(true);

        // Each connector name/type is unique
        modelBuilder.Entity<Connector>()
            .HasIndex(r => new { r.Name, r.Type  })
            .IsUnique();

        #endregion

        #region Exports

        // Export names are unique. Settings below is stored as one JSON column.
        modelBuilder.Entity<Export>()
            .HasIndex(t => t.Name)
            .IsUnique();

        modelBuilder.Entity<Export>()
            .Property(r => r.Settings)
            .HasConversion(CreateJsonValueConverter<ExportSettings>());

        #endregion


        #region DatabaseVersionHistory

        // Apply configuration for DatabaseVersionHistory
        modelBuilder.Entity<DatabaseVersionHistory>()
            .ToTable("database_version_history");
        // Each schema version can be recorded only once in the history table.
        modelBuilder.Entity<DatabaseVersionHistory>()
            .HasIndex(h => h.Version)
            .IsUnique();

        #endregion

        #region Apikeys

        // Each API key name is unique
        modelBuilder.Entity<ApiKey>()
            .HasIndex(t => t.Name)
            .IsUnique();

        //Each API key value is unique
        modelBuilder.Entity<ApiKey>()
            .HasIndex(t => t.Value)
            .IsUnique();

        #endregion
        

        #region RuleChange

        // Define search indices
        modelBuilder.Entity<RuleChange>()
            .HasIndex(r => r.Id);

        // Define search indices
        modelBuilder.Entity<RuleChange>()
            .HasIndex(r => r.ChangesCorrelationId);
        // These non-unique indexes let the change log be filtered by correlation, author, time,
        // signature, revision, change type or changed item.
        modelBuilder.Entity<RuleChange>()
            .HasIndex(r => r.CreatedBy);
        modelBuilder.Entity<RuleChange>()
            .HasIndex(r => r.CreatedAt);
        modelBuilder.Entity<RuleChange>()
            .HasIndex(r => r.SignatureId);
        modelBuilder.Entity<RuleChange>()
            .HasIndex(r => r.SignatureRev);
        modelBuilder.Entity<RuleChange>()
            .HasIndex(r => r.ChangeType);
        modelBuilder.Entity<RuleChange>()
            .HasIndex(r => r.ChangedItem);

        #endregion 


        #region Deployement Template

        // Define unique index for IdsRuleDeploymentTemplate
        modelBuilder.Entity<IdsRuleDeploymentTemplate>()
            .HasIndex(t => t.Name)
            .IsUnique();

        // Define one-to-many relationship: One deployment template can have multiple rules, each rule belongs to at most one template.
        modelBuilder.Entity<IDSRule>()
            .HasOne(r => r.DeploymentTemplate) // Each rule has one deployment template
            .WithMany(t => t.Rules) // Each deployment template can have multiple rules
            .HasForeignKey(r => r.DeploymentTemplateId) // Foreign key on the IDSRule table
            .OnDelete(DeleteBehavior.Restrict); // A template in use by rules cannot be deleted


        // Define relationship One deployment template can have multiple feeds associated
        modelBuilder.Entity<Feed>()
            .HasOne(f => f.DeploymentTemplate)
            .WithMany(t => t.Feeds)
            .HasForeignKey(f => f.DeploymentTemplateId)
            .OnDelete(DeleteBehavior.Restrict);


        // Define composite key for DeploymentTemplateClusterRelationship
        modelBuilder.Entity<DeploymentTemplateClusterRelationship>()
            .HasKey(tcr => new { tcr.TemplateId, tcr.ClusterId });

        // Cascade here removes only the link rows. Deleting a template deletes its
        // DeploymentTemplateClusterRelationship rows, not the clusters.
        modelBuilder.Entity<DeploymentTemplateClusterRelationship>()
            .HasOne(tcr => tcr.Template)
            .WithMany(t => t.Clusters)
            .HasForeignKey(tcr => tcr.TemplateId)
            .OnDelete(DeleteBehavior.Cascade);


        // Deleting a cluster likewise removes its link rows to templates, leaving the templates in
        // place.
        modelBuilder.Entity<DeploymentTemplateClusterRelationship>()
            .HasOne(tcr => tcr.Cluster)
            .WithMany(c => c.DeploymentTemplateClusterRelationships)
            .HasForeignKey(tcr => tcr.ClusterId)
            .OnDelete(DeleteBehavior.Cascade);


        // Define composite key for DeploymentTemplateConfGroupRelationship
        modelBuilder.Entity<DeploymentTemplateConfGroupRelationship>()
            .HasKey(tcgr => new { tcgr.TemplateId, tcgr.ConfGroupId });

        // Deleting a template removes its links to configuration groups.
        modelBuilder.Entity<DeploymentTemplateConfGroupRelationship>()
            .HasOne(tcgr => tcgr.Template)
            .WithMany(t => t.ConfGroups)
            .HasForeignKey(tcgr => tcgr.TemplateId)
             .OnDelete(DeleteBehavior.Cascade);

        // Deleting a configuration group removes its links to templates.
        modelBuilder.Entity<DeploymentTemplateConfGroupRelationship>()
            .HasOne(tcgr => tcgr.ConfGroup)
            .WithMany(cg => cg.DeploymentTemplateConfGroupRelationships)
            .HasForeignKey(tcgr => tcgr.ConfGroupId)
             .OnDelete(DeleteBehavior.Cascade);

        // Define composite key for DeploymentTemplateHostRelationship
        modelBuilder.Entity<DeploymentTemplateHostRelationship>()
            .HasKey(thr => new { thr.TemplateId, thr.HostId });

        // Deleting a template removes its links to hosts.
        modelBuilder.Entity<DeploymentTemplateHostRelationship>()
            .HasOne(thr => thr.Template)
            .WithMany(t => t.Hosts)
            .HasForeignKey(thr => thr.TemplateId)
             .OnDelete(DeleteBehavior.Cascade);

        // Deleting a host removes its links to templates.
        modelBuilder.Entity<DeploymentTemplateHostRelationship>()
            .HasOne(thr => thr.Host)
            .WithMany(h => h.DeploymentTemplateHostRelationships)
            .HasForeignKey(thr => thr.HostId)
            .OnDelete(DeleteBehavior.Cascade);

        // Define composite key for DeploymentTemplateInstanceRelationship
        modelBuilder.Entity<DeploymentTemplateInstanceRelationship>()
            .HasKey(tir => new { tir.TemplateId, tir.InstanceId });

        // Deleting a template removes its links to service instances.
        modelBuilder.Entity<DeploymentTemplateInstanceRelationship>()
            .HasOne(tir => tir.Template)
            .WithMany(t => t.Instances)
            .HasForeignKey(tir => tir.TemplateId)
             .OnDelete(DeleteBehavior.Cascade);

        // Deleting a service instance removes its links to templates.
        modelBuilder.Entity<DeploymentTemplateInstanceRelationship>()
            .HasOne(tir => tir.Instance)
            .WithMany(i => i.DeploymentTemplateInstanceRelationships)
            .HasForeignKey(tir => tir.InstanceId)
            .OnDelete(DeleteBehavior.Cascade);

        // Shadow properties keep these columns in the schema without a CLR property on the entity.
        // They are read and written through Entry(entity).Property("name") or, in queries,
        // EF.Property.
        modelBuilder.Entity<Cluster>().Property<string>("SSHPrivateKeyPath");
        modelBuilder.Entity<Host>().Property<string>("InterfacesToMonitor");
        modelBuilder.Entity<Feed>().Property<DatabaseMigrationFunctions.WhereToDeploy>("WhereToDeploy");
        modelBuilder.Entity<Feed>().Property<string>("Clusters");
        modelBuilder.Entity<IDSRule>().Property<DatabaseMigrationFunctions.WhereToDeploy>("WhereToDeploy");

        // IDSRule - Cluster: Many-to-Many join table
        modelBuilder.Entity<IDSRule>()
        .HasMany<Cluster>()
        .WithMany()
        .UsingEntity<Dictionary<string, string>>(
                "IDSRuleCluster",
                j =>
                {
                    // IDSRuleCluster has no navigation on either entity, so its rows are reached
                    // only through the shared-type set named IDSRuleCluster. Cascade on both sides
                    // means deleting a cluster or a rule removes its join rows without touching
                    // the other side.
                    return j.HasOne<Cluster>()
                        .WithMany()
                        .HasForeignKey("ClusterId")
                        .OnDelete(DeleteBehavior.Cascade)  // Enable cascade delete
                        .HasConstraintName("FK_IDSRuleCluster_Cluster_ClusterId");  // Explicit constraint name
                },
                (j) =>
                {
                    // This is the rule side of the same join. Its key column is named IDSRuleId
                    // and its constraint name is fixed.
                    return j.HasOne<IDSRule>()
                        .WithMany()
                        .HasForeignKey("IDSRuleId")
                        .OnDelete(DeleteBehavior.Cascade)  // Enable cascade delete
                        .HasConstraintName("FK_IDSRuleCluster_IDSRule_IDSRuleId");  // Explicit constraint name
                }
            );



        #endregion
    }
    #region Models

    /// <summary>
    /// EF assigns these DbSet properties when the context is constructed, so they are usable
    /// straight after creation. Each one is the query and add entry point for its table.
    /// </summary>
    public DbSet<Cluster> Clusters { get; set; }
    public DbSet<Host> Hosts { get; set; }
    public DbSet<HostServiceInstance> HostServiceInstances { get; set; }
    public DbSet<ConfGroup> ConfGroups { get; set; }
    public DbSet<ConfSet> ConfSets { get; set; }
    public DbSet<ConfigurationProfile> ConfigurationProfiles { get; set; }
    public DbSet<ConfAttribute> ConfAttributes { get; set; }
    public DbSet<IDSRule> IDSRules { get; set; }
    public DbSet<RuleAttribute> RuleAttributes { get; set; }
    public DbSet<RuleSource> RuleSources { get; set; }
    public DbSet<RuleChange> RuleChanges { get; set; }
    public DbSet<Category> Categories { get; set; }
    public DbSet<User> Users { get; set; }
    public DbSet<Role> Roles { get; set; }
    public DbSet<Permission> Permissions { get; set; }
    public DbSet<RolePermission> RolePermissions { get; set; }
    public DbSet<UserRole> UserRoles { get; set; }
    public DbSet<ApiKey> ApiKeys { get; set; }
    public DbSet<Feed> Feeds { get; set; }
    public DbSet<Indicator> Indicators { get; set; }
    public DbSet<IndicatorAttribute> IndicatorAttributes { get; set; }
    public DbSet<Setting> Settings { get; set; }
    public DbSet<Connector> Connectors { get; set; }
    public DbSet<ConnectorCredential> ConnectorCredentials { get; set; }
    public DbSet<Export> Exports { get; set; }
    public DbSet<DatabaseVersionHistory> DatabaseVersionHistories { get; set; }
    public DbSet<IdsRuleDeploymentTemplate> IdsRuleDeploymentTemplates { get; set; }
    #endregion

    /// <summary>
    /// IDataProtectionKeyContext requires this set. ASP.NET Core Data Protection's Entity Framework
    /// key store reads and writes keys here when configured with this context.
    /// </summary>
    public DbSet<DataProtectionKey> DataProtectionKeys { get; set; }


    /// <summary>
    /// To be able to compare a list or a dictionnary 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    private static ValueComparer<T> CreateJsonValueComparer<T>() where T : class
    {
        // Equality compares the two serialized JSON strings, and two nulls both serialize to
        // "null" and compare equal. Hash codes are 0 for null, otherwise the hash of the JSON
        // text. The snapshot is a deep copy made by serializing and deserializing, so later
        // mutation of the tracked object does not change it. For example, if NetworkInterfaces
        // holds ["eth0"] and code adds "eth1" to the same list, the snapshot still serializes as
        // ["eth0"], the strings differ, and the column is marked modified. Element order counts:
        // the same items reordered compare as different. Every comparison serializes both sides.
        return new ValueComparer<T>(
            (v1, v2) => JsonSerializer.Serialize(v1, (JsonSerializerOptions)null) == JsonSerializer.Serialize(v2, (JsonSerializerOptions)null),
            v => v == null ? 0 : JsonSerializer.Serialize(v, (JsonSerializerOptions)null).GetHashCode(),
            v => v == null ? null : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, (JsonSerializerOptions)null), (JsonSerializerOptions)null));
    }

    /// <summary>
    /// Object<-->Json
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    private static ValueConverter<T, string> CreateJsonValueConverter<T>(T defaultValue = null) where T : class
    {
        // Writes serialize with default System.Text.Json options, which keep C# property names,
        // write enums as numbers and match names case-sensitively on read. Changing the options
        // would change how existing rows are read. EF does not pass database NULL through a
        // converter by default, so defaultValue only applies when the stored text is the JSON
        // literal null. Every call in this class omits it, so that case reads back as null.
        // Malformed stored text makes Deserialize throw while query results are materialized.
        return new ValueConverter<T, string>(
            v => JsonSerializer.Serialize(v, (JsonSerializerOptions)null),
            v => JsonSerializer.Deserialize<T>(v, (JsonSerializerOptions)null) ?? defaultValue);
    }
}
