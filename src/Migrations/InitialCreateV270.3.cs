/*
 * Creates two join tables that link clusters to configuration profiles and to IDS rules. Each
 * table is keyed by its pair of ids, so a given link can be stored only once. The two tables
 * differ on delete: a profile link blocks deleting either its cluster or its profile, while a rule
 * link disappears along with its cluster or rule. Up needs the Clusters, ConfigurationProfiles and
 * IDSRules tables to exist already, because the foreign keys point at their Id columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BrameRix.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreateV270 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "ClusterConfProfile",
                columns: table => new
                {
                    ClusterId = table.Column<int>(type: "int", nullable: false),
                    ConfProfileId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key rejects a second row with the same pair, for example
                    // cluster 3 with profile 5 inserted twice.
                    table.PrimaryKey("PK_ClusterConfProfile", x => new { x.ClusterId, x.ConfProfileId });
                    // Restrict makes deleting cluster 3 fail while any ClusterConfProfile row
                    // still names it, so those rows must be removed first.
                    table.ForeignKey(
                        name: "FK_ClusterConfProfile_Cluster_ClusterId",
                        column: x => x.ClusterId,
                        principalTable: "Clusters",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The same applies to profiles: a profile that is still linked to any cluster
                    // cannot be deleted.
                    table.ForeignKey(
                        name: "FK_ClusterConfProfile_ConfProfile_ConfProfileId",
                        column: x => x.ConfProfileId,
                        principalTable: "ConfigurationProfiles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "IDSRuleCluster",
                columns: table => new
                {
                    ClusterId = table.Column<int>(type: "int", nullable: false),
                    IDSRuleId = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed like the profile table, so the same rule cannot be linked to the same
                    // cluster twice.
                    table.PrimaryKey("PK_IDSRuleCluster", x => new { x.ClusterId, x.IDSRuleId });
                    // Cascade means deleting a cluster also drops all of its rule links, while the
                    // IDSRules rows themselves stay.
                    table.ForeignKey(
                        name: "FK_IDSRuleCluster_Cluster_ClusterId",
                        column: x => x.ClusterId,
                        principalTable: "Clusters",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an IDS rule likewise removes its links to every cluster.
                    table.ForeignKey(
                        name: "FK_IDSRuleCluster_IDSRule_IDSRuleId",
                        column: x => x.IDSRuleId,
                        principalTable: "IDSRules",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });
        }
    }
}
