/*
 * Maps the service's entity classes onto MySQL tables through Entity Framework Core, and also acts
 * as the key store for ASP.NET Core Data Protection. OnModelCreating declares unique keys, lookup
 * indexes, cascade, set-null and restrict delete rules, composite keys for link entities, and
 * shadow columns that have no class property. Object-valued and collection-valued properties are
 * saved as JSON text. Each gets a converter from CreateJsonValueConverter, and mutable collections
 * also get a comparer from CreateJsonValueComparer so that change tracking sees edits made in
 * place. Both helpers use default System.Text.Json options, so what is written is read back the
 * same way.
 */
using Microsoft.EntityFrameworkCore;
using BrameRix.Models;
using RBAC = BrameRix.Models.RBAC;
using Microsoft.AspNetCore.DataProtection.EntityFrameworkCore;


namespace BrameRix.Data
{
    /// <summary>
    /// Implementing IDataProtectionKeyContext lets Data Protection keep its key ring in the
    /// DataProtectionKeys set below, in the same database as the rest of the model.
    /// </summary>
    public class BrameRixContext : DbContext, IDataProtectionKeyContext
    {
        /// <summary>
        /// Each set is initialised to null! only to satisfy nullable analysis; the DbContext base
        /// assigns the real sets when the context is constructed.
        /// </summary>
        public DbSet<Cluster> Clusters { get; set; } = null!;
        public DbSet<Host> Hosts { get; set; } = null!;
        public DbSet<HostServiceInstance> HostServiceInstances { get; set; } = null!;
        public DbSet<ConfGroup> ConfGroups { get; set; } = null!;
        public DbSet<ConfSet> ConfSets { get; set; } = null!;
        public DbSet<ConfigurationProfile> ConfigurationProfiles { get; set; } = null!;
        public DbSet<ConfAttribute> ConfAttributes { get; set; } = null!;
        public DbSet<IDSRule> IDSRules { get; set; } = null!;
        public DbSet<RuleAttribute> RuleAttributes { get; set; } = null!;
        public DbSet<RuleSource> RuleSources { get; set; } = null!;
        public DbSet<RuleChange> RuleChanges { get; set; } = null!;
        public DbSet<Category> Categories { get; set; } = null!;
        public DbSet<User> Users { get; set; } = null!;
        /// <summary>
        /// The link rows for roles, permissions and users are keyed by both ids, as declared in
        /// OnModelCreating.
        /// </summary>
        public DbSet<RBAC.Role> Roles { get; set; } = null!;
        public DbSet<RBAC.Permission> Permissions { get; set; } = null!;
        public DbSet<RBAC.RolePermission> RolePermissions { get; set; } = null!;
        public DbSet<RBAC.UserRole> UserRoles { get; set; } = null!;
        public DbSet<ApiKey> ApiKeys { get; set; } = null!;
        public DbSet<Feed> Feeds { get; set; } = null!;
        public DbSet<Indicator> Indicators { get; set; } = null!;
        public DbSet<IndicatorAttribute> IndicatorAttributes { get; set; } = null!;
        public DbSet<Setting> Settings { get; set; } = null!;
        public DbSet<Connector> Connectors { get; set; } = null!;
        public DbSet<ConnectorCredential> ConnectorCredentials { get; set; } = null!;
        public DbSet<Export> Exports { get; set; } = null!;
        /// <summary>
        /// Mapped to the database_version_history table, which holds one row per distinct version.
        /// </summary>
        public DbSet<DatabaseVersionHistory> DatabaseVersionHistories { get; set; } = null!;
        public DbSet<IdsRuleDeploymentTemplate> IdsRuleDeploymentTemplates { get; set; } = null!;
        /// <summary>
        /// Required by IDataProtectionKeyContext; Data Protection reads and writes its keys through
        /// this set.
        /// </summary>
        public DbSet<DataProtectionKey> DataProtectionKeys { get; set; } = null!; // DataProtection

        /// <summary>
        /// Provider and connection settings arrive through options, so nothing in this class
        /// selects MySQL; whoever builds the options does.
        /// </summary>
        public BrameRixContext(DbContextOptions<BrameRixContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// EF builds and caches the model from this method, so schema changes made here reach an
        /// existing database only through a new migration.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Ignore complex types
            modelBuilder.Ignore<ClusterCapabilities>();
            // Ignoring these classes stops EF from discovering them as entity types through the
            // properties that hold them; they are stored as JSON text by the converters set
            // further down.
            modelBuilder.Ignore<ClusterSettings>();
            modelBuilder.Ignore<LogManagementSettings>();
            modelBuilder.Ignore<HostInterface>();
            modelBuilder.Ignore<ServiceStatus>();
            modelBuilder.Ignore<InstanceStatus>();
            modelBuilder.Ignore<ServiceVersion>();
            modelBuilder.Ignore<HostMetrics>();
            modelBuilder.Ignore<HostHeartbeat>();
            modelBuilder.Ignore<SuricataBuildFlags>();

            // Unique index: two clusters cannot share a name, and an insert with an existing name
            // fails on save.
            modelBuilder.Entity<Cluster>()
                .HasIndex(t => t.Name)
                .IsUnique();

            // FQDN is unique across all hosts, whatever cluster they belong to.
            modelBuilder.Entity<Host>()
                .HasIndex(t => t.FQDN)
                .IsUnique();

            // Configure the relationship for Cluster and ConfGroup
            modelBuilder.Entity<Cluster>()
                .HasMany(c => c.ConfGroups)
                .WithOne(cg => cg.Cluster)
                .IsRequired();

            // Configure the relationship for Cluster and ConfigurationProfile
            modelBuilder.Entity<Cluster>()
                .HasMany(c => c.ConfigurationProfiles)
                .WithMany(cp => cp.Clusters)
                .UsingEntity<Dictionary<string, string>>(
                    "ClusterConfProfile",
                    j => j.HasOne<ConfigurationProfile>()
                          .WithMany()
                          .HasForeignKey("ConfProfileId")
                          .HasConstraintName("FK_ClusterConfProfile_ConfProfile_ConfProfileId")
                          .OnDelete(DeleteBehavior.Cascade),
                    j => j.HasOne<Cluster>()
                          .WithMany()
                          .HasForeignKey("ClusterId")
                          .HasConstraintName("FK_ClusterConfProfile_Cluster_ClusterId")
                          .OnDelete(DeleteBehavior.Cascade));

            // Required one-to-many relationships like this one use EF's default cascade delete, so
            // deleting a cluster removes its conf groups, and deleting a conf group removes its
            // sets.
            modelBuilder.Entity<ConfGroup>()
                .HasMany(cg => cg.ConfSets)
                .WithOne(cs => cs.ConfGroup)
                .IsRequired();
            // Name and SSHUserAccount become NOT NULL columns.
            modelBuilder.Entity<Cluster>()
                .Property(c => c.Name)
                .IsRequired();
            modelBuilder.Entity<Cluster>()
                .Property(c => c.SSHUserAccount)
                .IsRequired();
            // The whole list is stored in one JSON text column, and the comparer compares
            // snapshots by their JSON text, so adding an entry to the existing collection is saved
            // without assigning a new one.
            modelBuilder.Entity<Cluster>()
                .Property(c => c.TargetSoftwares)
                .HasConversion(CreateJsonValueConverter<ICollection<TargetSoftware>>())
                .Metadata.SetValueComparer(CreateJsonValueComparer<ICollection<TargetSoftware>>());
            // Unlike the collections, Capabilities and Settings get no JSON comparer, so change
            // tracking compares them with the type's default equality rather than by serialized
            // content.
            modelBuilder.Entity<Cluster>()
                .Property(c => c.Capabilities)
                .HasConversion(CreateJsonValueConverter<ClusterCapabilities>());
            modelBuilder.Entity<Cluster>()
                .Property(c => c.Settings)
                .HasConversion(CreateJsonValueConverter<ClusterSettings>());
            // Keys and values both stay strings, so a column holding {"a":"b"} reads back as the
            // same one-entry dictionary.
            modelBuilder.Entity<ConfAttribute>()
                .Property(ca => ca.DisplayOptions)
                .HasConversion(CreateJsonValueConverter<Dictionary<string, string>>())
                .Metadata.SetValueComparer(CreateJsonValueComparer<Dictionary<string, string>>());
            // Host propertie
            modelBuilder.Entity<Host>()
                .HasMany(h => h.ServicesInstances)
                .WithOne(si => si.Host)
                .IsRequired();
            // Example: a host with interfaces eth0 and eth1 stores ["eth0","eth1"]. Appending eth2
            // in place changes the JSON text, so the comparer marks the column as modified.
            modelBuilder.Entity<Host>()
                .Property(h => h.NetworkInterfaces)
                .HasConversion(CreateJsonValueConverter<ICollection<string>>())
                .Metadata.SetValueComparer(CreateJsonValueComparer<ICollection<string>>());
            modelBuilder.Entity<Host>()
                .Property(h => h.ServicesVersion)
                .HasConversion(CreateJsonValueConverter<ICollection<ServiceVersion>>())
                .Metadata.SetValueComparer(CreateJsonValueComparer<ICollection<ServiceVersion>>());
            // LastHeartBeat and DetectedSuricataBuildFlags are single JSON objects; with no
            // comparer set, change tracking uses the type's default equality.
            modelBuilder.Entity<Host>()
                .Property(h => h.LastHeartBeat)
                .HasConversion(CreateJsonValueConverter<HostHeartbeat>());
            modelBuilder.Entity<Host>()
                .Property(h => h.DetectedSuricataBuildFlags)
                .HasConversion(CreateJsonValueConverter<SuricataBuildFlags>());
            // Each instance's interfaces are stored as a JSON array of HostInterface objects, with
            // the deep-copy comparer.
            modelBuilder.Entity<HostServiceInstance>()
                .Property(h => h.Interfaces)
                .HasConversion(CreateJsonValueConverter<ICollection<HostInterface>>())
                .Metadata.SetValueComparer(CreateJsonValueComparer<ICollection<HostInterface>>());
            // Because of this case-insensitive collation, the unique (HostId, Name) index below
            // treats names that differ only in case as equal. The 128 limit keeps the column a
            // bounded, indexable string.
            modelBuilder.Entity<HostServiceInstance>()
                .Property(h => h.Name)
                .HasMaxLength(128)  // Limit to 128 characters
                .UseCollation("utf8mb4_unicode_ci");  // Apply case-insensitive collation
            modelBuilder.Entity<HostServiceInstance>()
                .Property(h => h.ServiceName)
                .HasMaxLength(128)  // Limit to 128 characters
                .UseCollation("utf8mb4_unicode_ci");  // Explicit collation used to prevent "yaml" and "YAML" beeing considered as separate values
            // Example: host 3 may hold one instance named "Main". Adding "main" for host 3 is
            // rejected, while "main" on host 4 is allowed.
            modelBuilder.Entity<HostServiceInstance>()
                .HasIndex(h => new { h.HostId, h.Name })
                .IsUnique();
            // Likewise, each host has at most one instance per service name, compared without
            // regard to case.
            modelBuilder.Entity<HostServiceInstance>()
                .HasIndex(h => new { h.HostId, h.ServiceName })
                .IsUnique();
            // Metrics is written as JSON, and change detection uses the type's default equality
            // because no comparer is set.
            modelBuilder.Entity<HostServiceInstance>()
                .Property(h => h.Metrics)
                .HasConversion(CreateJsonValueConverter<InstanceMetrics>());
            // ConfSet properties
            modelBuilder.Entity<ConfSet>()
                .HasMany(cs => cs.ConfAttributes)
                .WithOne(ra => ra.ConfSet)
                .IsRequired(false);
            // ConfigurationProfile properties
            modelBuilder.Entity<ConfigurationProfile>()
                .HasMany(cs => cs.ConfAttributes)
                .WithOne(ra => ra.ConfigurationProfile)
                .IsRequired();
            // The same profile name may exist in several versions or for several target softwares,
            // but the triple Name, Version, TargetSoftware must be unique.
            modelBuilder.Entity<ConfigurationProfile>()
                .HasIndex(cp => new { cp.Name, cp.Version, cp.TargetSoftware })
                .IsUnique();

            // Rule
            modelBuilder.Entity<IDSRule>()
                .HasMany(r => r.RuleAttributes)
                .WithOne(ra => ra.IDSRule)
                .IsRequired();
            // Rule attributes and sources are required children of a rule and are deleted with it
            // through the default cascade.
            modelBuilder.Entity<IDSRule>()
                .HasMany(r => r.RuleSources)
                .WithOne(rs => rs.IDSRule)
                .IsRequired();
            // A rule lists each source name once: rule 10 cannot hold source "x" twice, though
            // rule 11 may also use "x".
            modelBuilder.Entity<RuleSource>()
                .HasIndex(rs => new { rs.Name, rs.IDSRuleId })
                .IsUnique();
            // A signature id may appear at several revisions, but each (SignatureId, SignatureRev)
            // pair only once: sid 1000 rev 1 and rev 2 can coexist, but a second rev 2 cannot.
            modelBuilder.Entity<IDSRule>()
                .HasIndex(t => new { t.SignatureId, t.SignatureRev })
                .IsUnique();
            // Optimize SignatureThresholdOverride column storage by using string
            modelBuilder.Entity<IDSRule>()
                .Property(r => r.SignatureThreshold)
                .HasConversion(CreateJsonValueConverter<SignatureThreshold>());
            // The override is stored as JSON capped at 255 characters. The cap makes it a bounded
            // column that the index further down can cover, and a threshold whose JSON is longer
            // will not fit.
            modelBuilder.Entity<IDSRule>()
                .Property(r => r.SignatureThresholdOverride)
                .HasConversion(CreateJsonValueConverter<SignatureThreshold>())
                .HasMaxLength(IDSRule.OverrideMaxLength);

            // Optimize Status column storage
            var convOpts = new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = null }; // deterministic
            // Both directions use the same convOpts instance captured by the lambdas. A null
            // PropertyNamingPolicy keeps CLR member names as they are, so the stored text is
            // stable and stays comparable in the Status indexes below.
            modelBuilder.Entity<IDSRule>()
            .Property(x => x.Status)
            .HasConversion(
                v => System.Text.Json.JsonSerializer.Serialize(v, convOpts),
                v => System.Text.Json.JsonSerializer.Deserialize<SignatureStatus>(v, convOpts)
            );

            // Indexes for querying / aggregating (recommanded)
            modelBuilder.Entity<IDSRule>().HasIndex(r => r.Status);
            // Composite indexes serve filters on their leading columns: Status alone, or Status
            // together with ordering by UpdatedAt.
            modelBuilder.Entity<IDSRule>().HasIndex(r => new { r.Status, r.UpdatedAt });
            // Serves queries that narrow by Status, then DeploymentMode and DeploymentTemplateId,
            // and sort by UpdatedAt; a filter that skips Status cannot use it.
            modelBuilder.Entity<IDSRule>().HasIndex(r => new { r.Status, r.DeploymentMode, r.DeploymentTemplateId, r.UpdatedAt});

            // ---- IDSRules override properties for client-side JSON UI state ----
            modelBuilder.Entity<IDSRule>()
                .HasIndex(r => r.SignatureAction);
            // The action and target overrides are capped at 255 characters so that the indexes
            // below can include them whole.
            modelBuilder.Entity<IDSRule>()
                .Property(r => r.SignatureActionOverride)
                .HasMaxLength(IDSRule.OverrideMaxLength);
            modelBuilder.Entity<IDSRule>()
                .Property(r => r.SignatureTargetOverride)
                .HasMaxLength(IDSRule.OverrideMaxLength);
            // Each override column is indexed separately, so rules carrying a given override can
            // be found without scanning the table.
            modelBuilder.Entity<IDSRule>()
                .HasIndex(r => r.SignatureActionOverride);
            modelBuilder.Entity<IDSRule>()
                .HasIndex(r => r.SignaturePriorityOverride);
            modelBuilder.Entity<IDSRule>()
                .HasIndex(r => r.SignatureTargetOverride);
            modelBuilder.Entity<IDSRule>()
                .HasIndex(r => r.SignatureThresholdOverride);

            // Software Collection
            modelBuilder.Entity<IDSRule>()
                .Property(r => r.Software)
                .HasConversion(CreateJsonValueConverter<ICollection<String>>())
                .Metadata.SetValueComparer(CreateJsonValueComparer<ICollection<String>>());
            // RuleAttribute 
            modelBuilder.Entity<RuleAttribute>()
                .HasIndex(ra => ra.Type);
            // Attribute rows are indexed separately by Type, Name and Value, so a lookup by any
            // one of them is served.
            modelBuilder.Entity<RuleAttribute>()
                .HasIndex(ra => ra.Name);
            modelBuilder.Entity<RuleAttribute>()
                .HasIndex(ra => ra.Value);
            // Configure the relationship between Category and IDSRule
            modelBuilder.Entity<Category>()
                .HasMany(cat => cat.IDSRules)
                .WithOne(r => r.Category)
                .HasForeignKey(r => r.CategoryId)
                .IsRequired(false);

            // User names and emails are each unique, so a second account with an email already in
            // use fails on save.
            modelBuilder.Entity<User>()
                .HasIndex(u => u.UserName)
                .IsUnique();
            modelBuilder.Entity<User>()
                .HasIndex(u => u.Email)
                .IsUnique();
            // RBAC
            modelBuilder.Entity<RBAC.Role>()
                .HasIndex(r => r.Name)
                .IsUnique();
            // Role and permission names are unique, so one name resolves to one row.
            modelBuilder.Entity<RBAC.Permission>()
                .HasIndex(p => p.Name)
                .IsUnique();
            // These are the same columns as the composite key declared below, so this index
            // repeats the pair constraint.
            modelBuilder.Entity<RBAC.RolePermission>()
                .HasIndex(rp => new { rp.RoleId, rp.PermissionId })
                .IsUnique();
            // The index order RoleId, UserId differs from the key order UserId, RoleId. The index
            // serves lookups of all users in a role, while the key serves lookups of a user's
            // roles.
            modelBuilder.Entity<RBAC.UserRole>()
                .HasIndex(ur => new { ur.RoleId, ur.UserId })
                .IsUnique();
            // Define composite primary key for RolePermission
            modelBuilder.Entity<RBAC.RolePermission>()
                .HasKey(rp => new { rp.RoleId, rp.PermissionId,  });
            // Define composite primary key for UserRole
            modelBuilder.Entity<RBAC.UserRole>()
                .HasKey(ur => new { ur.UserId, ur.RoleId });

            // Feed
            modelBuilder.Entity<Feed>()
                .Property(r => r.FormatSettings)
                .HasConversion(CreateJsonValueConverter<FeedFormatSettings>());
            // AuthData and DownloadErrorMessages are JSON columns. Only the error-message list has
            // the comparer, so appending a message to the existing list is saved.
            modelBuilder.Entity<Feed>()
                .Property(r => r.AuthData)
                .HasConversion(CreateJsonValueConverter<FeedAuthData>());
            modelBuilder.Entity<Feed>()
                .Property(f => f.DownloadErrorMessages)
                .HasConversion(CreateJsonValueConverter<ICollection<FeedErrorMessage>>())
                .Metadata.SetValueComparer(CreateJsonValueComparer<ICollection<FeedErrorMessage>>());

            // Indicator
            modelBuilder.Entity<Indicator>()
                .HasMany(i => i.IndicatorAttributes)
                .WithOne(ia => ia.Indicator)
                .IsRequired();
            // Value is unique across all indicators, whatever their Type, so inserting an existing
            // value fails on save.
            modelBuilder.Entity<Indicator>()
                .HasIndex(i => i.Value)
                .IsUnique();
            modelBuilder.Entity<Indicator>()
                .Property(r => r.Sources)
                .HasConversion(CreateJsonValueConverter<ICollection<IndicatorSource>>())
                .Metadata.SetValueComparer(CreateJsonValueComparer<ICollection<IndicatorSource>>());
            modelBuilder.Entity<Indicator>().HasIndex(i => i.Score);
            modelBuilder.Entity<Indicator>().HasIndex(i => i.Type);
            modelBuilder.Entity<Indicator>().HasIndex(i => i.Status);
            // Example: a filter WHERE Status = s AND Type = t ORDER BY Score can use this index,
            // while a filter on Type alone relies on the single-column Type index above.
            modelBuilder.Entity<Indicator>().HasIndex(i => new { i.Status, i.Type, i.Score, i.UpdatedAt });
            // IndicatorAttribute
            modelBuilder.Entity<IndicatorAttribute>()
                .HasIndex(i => i.Type);
            // Indicator attributes get the same three single-column indexes as rule attributes.
            modelBuilder.Entity<IndicatorAttribute>()
                .HasIndex(i => i.Name);
            modelBuilder.Entity<IndicatorAttribute>()
                .HasIndex(i => i.Value);

            // Setting
            modelBuilder.Entity<Setting>()
                .HasIndex(s => new { s.Group, s.Name })
                .IsUnique();

            // Connector
            modelBuilder.Entity<ConnectorCredential>()
                .HasIndex(cc => new { cc.Name, cc.Type })
                .IsUnique();
            // A credential is unique by name within its type, and also by user name within its
            // type, so two credentials of one type cannot share a user name.
            modelBuilder.Entity<ConnectorCredential>()
                .HasIndex(cc => new { cc.UserName, cc.Type })
                .IsUnique();
            // Every connector needs a credential, and deleting a credential deletes all of its
            // connectors.
            modelBuilder.Entity<ConnectorCredential>()
                .HasMany(c => c.Connectors)
                .WithOne(cc => cc.ConnectorCredential)
                .IsRequired()
                .OnDelete(DeleteBehavior.Cascade);
            // Connector names are unique per type, so two different types may reuse a name.
            modelBuilder.Entity<Connector>()
                .HasIndex(c => new { c.Name, c.Type })
                .IsUnique();

            // Export
            modelBuilder.Entity<Export>()
                .HasIndex(t => t.Name)
                .IsUnique();
            // Export settings are a JSON column with no comparer, and the export name is unique.
            modelBuilder.Entity<Export>()
                .Property(r => r.Settings)
                .HasConversion(CreateJsonValueConverter<ExportSettings>());


            // DatabaseVersionHistory 
            modelBuilder.Entity<DatabaseVersionHistory>()
                .ToTable("database_version_history");
            // The unique Version index means each schema version is recorded at most once.
            modelBuilder.Entity<DatabaseVersionHistory>(entity =>
            {
                entity.HasIndex(h => h.Version)
                    .IsUnique();
            });

            // ApiKey
            modelBuilder.Entity<ApiKey>()
                .HasIndex(t => t.Name)
                .IsUnique();
            // Both the name and the value of an API key are unique, so a key value identifies a
            // single ApiKey row.
            modelBuilder.Entity<ApiKey>()
                .HasIndex(t => t.Value)
                .IsUnique();

            // RuleChange
            modelBuilder.Entity<RuleChange>()
                .HasIndex(r => r.Id);
            // Each column used to filter the change log is indexed, so rows sharing a
            // ChangesCorrelationId can be fetched together.
            modelBuilder.Entity<RuleChange>()
                .HasIndex(r => r.ChangesCorrelationId);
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

            // DeploymentTemplate
            modelBuilder.Entity<IdsRuleDeploymentTemplate>()
                .HasIndex(t => t.Name)
                .IsUnique();
            // Deleting a template keeps its rules and feeds and sets their DeploymentTemplateId to
            // null.
            modelBuilder.Entity<IDSRule>()
                .HasOne(r => r.DeploymentTemplate)
                .WithMany(t => t.Rules)
                .HasForeignKey(r => r.DeploymentTemplateId)
                .OnDelete(DeleteBehavior.SetNull);
            modelBuilder.Entity<Feed>()
                .HasOne(f => f.DeploymentTemplate)
                .WithMany(t => t.Feeds)
                .HasForeignKey(f => f.DeploymentTemplateId)
                .OnDelete(DeleteBehavior.SetNull);

            // New relashionship n:n for the rule template deployment
            // DeploymentTemplate.Clusters
            modelBuilder.Entity<DeploymentTemplateClusterRelationship>()
                .HasKey(tcr => new { tcr.TemplateId, tcr.ClusterId });
            // Each link entity is keyed by the pair (TemplateId, other id), so a template lists
            // each cluster, conf group, host or instance only once.
            modelBuilder.Entity<DeploymentTemplateClusterRelationship>()
                .HasOne(tcr => tcr.Template)
                .WithMany(t => t.Clusters)
                .HasForeignKey(tcr => tcr.TemplateId)
                .OnDelete(DeleteBehavior.Restrict);
            // Restrict applies on both sides: a template or cluster that still has link rows
            // cannot be deleted until those rows are removed.
            modelBuilder.Entity<DeploymentTemplateClusterRelationship>()
                .HasOne(tcr => tcr.Cluster)
                .WithMany(c => c.DeploymentTemplateClusterRelationships)
                .HasForeignKey(tcr => tcr.ClusterId)
                .OnDelete(DeleteBehavior.Restrict);
            // DeploymentTemplate.ConfGroups
            modelBuilder.Entity<DeploymentTemplateConfGroupRelationship>()
               .HasKey(tcgr => new { tcgr.TemplateId, tcgr.ConfGroupId });
            modelBuilder.Entity<DeploymentTemplateConfGroupRelationship>()
                .HasOne(tcgr => tcgr.Template)
                .WithMany(t => t.ConfGroups)
                .HasForeignKey(tcgr => tcgr.TemplateId)
                .OnDelete(DeleteBehavior.Restrict);
            // This Restrict also blocks the cascade from a cluster: deleting a cluster whose conf
            // group is still linked to a template fails on save.
            modelBuilder.Entity<DeploymentTemplateConfGroupRelationship>()
                .HasOne(tcgr => tcgr.ConfGroup)
                .WithMany(cg => cg.DeploymentTemplateConfGroupRelationships)
                .HasForeignKey(tcgr => tcgr.ConfGroupId)
                .OnDelete(DeleteBehavior.Restrict);
            // DeploymentTemplate.Hosts
            modelBuilder.Entity<DeploymentTemplateHostRelationship>()
                .HasKey(thr => new { thr.TemplateId, thr.HostId });
            modelBuilder.Entity<DeploymentTemplateHostRelationship>()
                .HasOne(thr => thr.Template)
                .WithMany(t => t.Hosts)
                .HasForeignKey(thr => thr.TemplateId)
                .OnDelete(DeleteBehavior.Restrict);
            // The same holds for hosts: a host that belongs to a template must be unlinked before
            // it can be deleted.
            modelBuilder.Entity<DeploymentTemplateHostRelationship>()
                .HasOne(thr => thr.Host)
                .WithMany(h => h.DeploymentTemplateHostRelationships)
                .HasForeignKey(thr => thr.HostId)
                .OnDelete(DeleteBehavior.Restrict);
            // DeploymentTemplate.Instances
            modelBuilder.Entity<DeploymentTemplateInstanceRelationship>()
                .HasKey(tir => new { tir.TemplateId, tir.InstanceId });
            modelBuilder.Entity<DeploymentTemplateInstanceRelationship>()
                .HasOne(tir => tir.Template)
                .WithMany(t => t.Instances)
                .HasForeignKey(tir => tir.TemplateId)
                .OnDelete(DeleteBehavior.Restrict);
            // The same holds for instances. Because instances cascade from their host, a linked
            // instance also blocks deleting its host.
            modelBuilder.Entity<DeploymentTemplateInstanceRelationship>()
                .HasOne(tir => tir.Instance)
                .WithMany(i => i.DeploymentTemplateInstanceRelationships)
                .HasForeignKey(tir => tir.InstanceId)
                .OnDelete(DeleteBehavior.Restrict);

            // Shadow properties
            modelBuilder.Entity<Cluster>()
                .Property<string?>("SSHPrivateKeyPath");
            // Shadow properties are columns with no class property; read or set them through
            // EF.Property or Entry(entity).Property("name").
            modelBuilder.Entity<Host>()
                .Property<string?>("InterfacesToMonitor");
            // WhereToDeploy is mapped on both Feed and IDSRule as a shadow column of that type,
            // and Feed also keeps a nullable Clusters text column.
            modelBuilder.Entity<Feed>()
                .Property<WhereToDeploy>("WhereToDeploy");
            modelBuilder.Entity<Feed>()
                .Property<string?>("Clusters");
            modelBuilder.Entity<IDSRule>()
                .Property<WhereToDeploy>("WhereToDeploy");
            // This many-to-many between rules and clusters has no navigation on either class. Its
            // rows live in the IDSRuleCluster join table and are reachable only through that
            // shared-type entity. Restrict means the join rows must be removed before a rule or
            // cluster is deleted.
            modelBuilder.Entity<IDSRule>()
                .HasMany<Cluster>()
                .WithMany()
                .UsingEntity<Dictionary<string, string>>(
                    "IDSRuleCluster",
                    j => j.HasOne<Cluster>()
                          .WithMany()
                          .HasForeignKey("ClusterId")
                          .HasConstraintName("FK_IDSRuleCluster_Cluster_ClusterId")
                          .OnDelete(DeleteBehavior.Restrict),
                    j => j.HasOne<IDSRule>()
                          .WithMany()
                          .HasForeignKey("IDSRuleId")
                          .HasConstraintName("FK_IDSRuleCluster_IDSRule_IDSRuleId")
                          .OnDelete(DeleteBehavior.Restrict));
        }

        // Helpers to handle JSON serialization in the BrameRixContext
        private static Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<T, string> CreateJsonValueConverter<T>(T? defaultValue = null)
        where T : class
        {
            // Writing serializes the object to JSON text. On read, a stored JSON null yields
            // defaultValue, which is null for every call in this class because none passes one. EF
            // Core does not pass database nulls to converters, so a NULL column stays null without
            // running these lambdas.
            return new Microsoft.EntityFrameworkCore.Storage.ValueConversion.ValueConverter<T, string>(
                v => System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                v => System.Text.Json.JsonSerializer.Deserialize<T>(v, (System.Text.Json.JsonSerializerOptions?)null) ?? defaultValue!
            );
        }

        /// <summary>
        /// Builds a comparer for mutable JSON-stored values: equality and hash come from the
        /// serialized text, and the snapshot is a deep copy made by serializing and then
        /// deserializing. Because the snapshot is a separate object, editing the tracked collection
        /// in place makes its JSON differ from the snapshot's, so SaveChanges writes the column.
        /// </summary>
        private static Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<T> CreateJsonValueComparer<T>()
        where T : class
        {
            // Example: two separate lists ["a"] and ["a"] are equal because both serialize to
            // ["a"], while null hashes to 0 and snapshots to null. Each comparison serializes both
            // sides, so its cost grows with the size of the value.
            return new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<T>(
                (v1, v2) => System.Text.Json.JsonSerializer.Serialize(v1, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(v2, (System.Text.Json.JsonSerializerOptions?)null),
                v => v == null ? 0 : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                v => v == null ? null! : System.Text.Json.JsonSerializer.Deserialize<T>(System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null)!
            );
        }
    }
}
