/*
 * Reverts this migration's schema by dropping each of its tables in turn through the migration
 * builder, which EF Core calls when rolling back past this migration. The order of the calls
 * matters: tables named as relationships or attributes come first, and the tables they appear to
 * point at come after them.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BrameRix.Migrations
{
    public partial class InitialCreateV310 : Migration
    {
        /// <summary>
        /// Every drop runs in the listed order, so a new table added to this migration needs its
        /// own drop placed before any table it references.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The null second argument is the schema, so each table is dropped from the default
            // schema.
            migrationBuilder.DropTable("ApiKeys", (string?)null);
            migrationBuilder.DropTable("ClusterConfProfile", (string?)null);
            migrationBuilder.DropTable("ConfAttributes", (string?)null);
            migrationBuilder.DropTable("Connectors", (string?)null);
            migrationBuilder.DropTable("DataProtectionKeys", (string?)null);
            migrationBuilder.DropTable("DeploymentTemplateClusterRelationship", (string?)null);
            migrationBuilder.DropTable("DeploymentTemplateConfGroupRelationship", (string?)null);
            migrationBuilder.DropTable("DeploymentTemplateHostRelationship", (string?)null);
            migrationBuilder.DropTable("DeploymentTemplateInstanceRelationship", (string?)null);
            migrationBuilder.DropTable("Exports", (string?)null);
            migrationBuilder.DropTable("Feeds", (string?)null);
            migrationBuilder.DropTable("IDSRuleCluster", (string?)null);
            migrationBuilder.DropTable("IndicatorAttributes", (string?)null);
            migrationBuilder.DropTable("RolePermissions", (string?)null);
            migrationBuilder.DropTable("RuleAttributes", (string?)null);
            migrationBuilder.DropTable("RuleChanges", (string?)null);
            migrationBuilder.DropTable("RuleSources", (string?)null);
            migrationBuilder.DropTable("Settings", (string?)null);
            migrationBuilder.DropTable("UserRoles", (string?)null);
            migrationBuilder.DropTable("database_version_history", (string?)null);
            // From here on come the tables the earlier ones seem to depend on; if foreign keys
            // link them, moving one of these drops earlier would make the rollback fail.
            migrationBuilder.DropTable("ConfSets", (string?)null);
            migrationBuilder.DropTable("ConfigurationProfiles", (string?)null);
            migrationBuilder.DropTable("ConnectorCredentials", (string?)null);
            migrationBuilder.DropTable("HostServiceInstances", (string?)null);
            migrationBuilder.DropTable("Indicators", (string?)null);
            migrationBuilder.DropTable("Permissions", (string?)null);
            migrationBuilder.DropTable("IDSRules", (string?)null);
            migrationBuilder.DropTable("Roles", (string?)null);
            migrationBuilder.DropTable("Users", (string?)null);
            migrationBuilder.DropTable("Hosts", (string?)null);
            migrationBuilder.DropTable("Categories", (string?)null);
            migrationBuilder.DropTable("IdsRuleDeploymentTemplates", (string?)null);
            migrationBuilder.DropTable("ConfGroups", (string?)null);
            // Clusters is dropped last, after the relationship tables above that name it.
            migrationBuilder.DropTable("Clusters", (string?)null);
        }
    }
}
