/*
 * Undoes the initial schema by dropping 22 tables through the EF Core migration builder, one
 * DropTable call per table, in a fixed sequence.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using MySqlConnector;
using BrameRix.Data;

#nullable disable

namespace BrameRix.Migrations
{
    public partial class InitialCreateV270 : Migration
    {
        /// <summary>
        /// Runs when this migration is rolled back; EF Core applies the queued DropTable operations
        /// in call order, so the sequence below is the order the database sees.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "ApiKeys");

            migrationBuilder.DropTable(name: "ClusterConfProfile");

            migrationBuilder.DropTable(name: "ConfAttributes");

            migrationBuilder.DropTable(name: "Connectors");

            migrationBuilder.DropTable(name: "Exports");

            migrationBuilder.DropTable(name: "Feeds");

            migrationBuilder.DropTable(name: "Hosts");

            migrationBuilder.DropTable(name: "IDSRuleCluster");

            migrationBuilder.DropTable(name: "IndicatorAttributes");

            migrationBuilder.DropTable(name: "RuleAttributes");

            migrationBuilder.DropTable(name: "RuleSources");

            migrationBuilder.DropTable(name: "Settings");

            migrationBuilder.DropTable(name: "Users");

            // The version history table is dropped along with the application tables, so none of
            // its rows survive a rollback.
            migrationBuilder.DropTable(name: "database_version_history");

            // If the database still holds a foreign key pointing at a table, dropping that table
            // fails, so any referenced table must stay below the tables that refer to it.
            migrationBuilder.DropTable(name: "ConfSets");

            migrationBuilder.DropTable(name: "ConfigurationProfiles");

            migrationBuilder.DropTable(name: "ConnectorCredentials");

            migrationBuilder.DropTable(name: "Indicators");

            migrationBuilder.DropTable(name: "IDSRules");

            migrationBuilder.DropTable(name: "ConfGroups");

            migrationBuilder.DropTable(name: "Categories");

            // Clusters is dropped last, after every other table in this method is gone.
            migrationBuilder.DropTable(name: "Clusters");
        }
    }
}
