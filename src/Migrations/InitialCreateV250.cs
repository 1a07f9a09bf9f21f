/*
 * Reverses a database schema migration by dropping, one after another, the nineteen tables named
 * in its Down method.
 */
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable
namespace BrameRix.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreateV250 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Entity Framework Core runs Down when the database is rolled back past this
            // migration, and each DropTable removes the table along with all its rows.
            migrationBuilder.DropTable(
                name: "ClusterConfProfile");

            migrationBuilder.DropTable(
                name: "ConfAttributes");

            migrationBuilder.DropTable(
                name: "Connectors");

            migrationBuilder.DropTable(
                name: "Exports");

            migrationBuilder.DropTable(
                name: "Feeds");

            migrationBuilder.DropTable(
                name: "Hosts");

            migrationBuilder.DropTable(
                name: "IndicatorAttributes");

            migrationBuilder.DropTable(
                name: "RuleAttributes");

            migrationBuilder.DropTable(
                name: "Settings");

            migrationBuilder.DropTable(
                name: "Users");

            migrationBuilder.DropTable(
                name: "database_version_history");

            // In most databases a table still referenced by another table's foreign key cannot be
            // dropped, so any reordering of these calls must drop the referencing tables first.
            migrationBuilder.DropTable(
                name: "ConfSets");

            migrationBuilder.DropTable(
                name: "ConfigurationProfiles");

            migrationBuilder.DropTable(
                name: "ConnectorCredentials");

            migrationBuilder.DropTable(
                name: "Indicators");

            migrationBuilder.DropTable(
                name: "IDSRules");

            migrationBuilder.DropTable(
                name: "ConfGroups");

            migrationBuilder.DropTable(
                name: "Categories");

            // Clusters comes last, so any table that still references it is already gone.
            migrationBuilder.DropTable(
                name: "Clusters");
        }
    }
}
