/*
 * Sets up the keys of four link tables, each pairing rows of two other tables. Each method gets
 * the builder of one table being created and makes its two id columns a composite primary key, so
 * each pair can occur only once. It then adds one foreign key per column with cascade delete, so
 * removing either parent row also removes its link rows. The principal tables must already exist
 * when these tables are created.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#nullable disable

namespace BrameRix.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreateV310 : Migration
    {
        private sealed partial class TableConstraints
        {
            /// <summary>
            /// Deleting a conf group or a deployment template removes the matching link rows. Names
            /// ending in ~ are cut short and must stay exactly as written, since any later drop or
            /// rename of the constraint must use this name.
            /// </summary>
            internal void ConfigureDeploymentTemplateConfGroupRelationship(CreateTableBuilder<DeploymentTemplateConfGroupRelationshipColumns> table)
            {
                // The key order is TemplateId then ConfGroupId, and a second row with the same
                // pair is rejected.
                table.PrimaryKey(
                    name: "PK_DeploymentTemplateConfGroupRelationship",
                    x => new { x.TemplateId, x.ConfGroupId });
                table.ForeignKey(
                    name: "FK_DeploymentTemplateConfGroupRelationship_ConfGroups_ConfGroup~",
                    column: x => x.ConfGroupId,
                    principalTable: "ConfGroups",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_DeploymentTemplateConfGroupRelationship_IdsRuleDeploymentTem~",
                    column: x => x.TemplateId,
                    principalTable: "IdsRuleDeploymentTemplates",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
            }

            /// <summary>
            /// Unlike the template links, this key leads with ClusterId, and the constraint names
            /// use singular forms while the principal tables are Clusters and IDSRules.
            /// </summary>
            internal void ConfigureIdsRuleCluster(CreateTableBuilder<IdsRuleClusterColumns> table)
            {
                table.PrimaryKey(
                    name: "PK_IDSRuleCluster",
                    x => new { x.ClusterId, x.IDSRuleId });
                table.ForeignKey(
                    name: "FK_IDSRuleCluster_Cluster_ClusterId",
                    column: x => x.ClusterId,
                    principalTable: "Clusters",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_IDSRuleCluster_IDSRule_IDSRuleId",
                    column: x => x.IDSRuleId,
                    principalTable: "IDSRules",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
            }

            /// <summary>
            /// Rows pairing a template with a host are removed when either the host or the template
            /// is deleted.
            /// </summary>
            internal void ConfigureDeploymentTemplateHostRelationship(CreateTableBuilder<DeploymentTemplateHostRelationshipColumns> table)
            {
                table.PrimaryKey(
                    name: "PK_DeploymentTemplateHostRelationship",
                    x => new { x.TemplateId, x.HostId });
                table.ForeignKey(
                    name: "FK_DeploymentTemplateHostRelationship_Hosts_HostId",
                    column: x => x.HostId,
                    principalTable: "Hosts",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                table.ForeignKey(
                    name: "FK_DeploymentTemplateHostRelationship_IdsRuleDeploymentTemplate~",
                    column: x => x.TemplateId,
                    principalTable: "IdsRuleDeploymentTemplates",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
            }

            /// <summary>
            /// Deleting a host service instance or a template cascades to these rows.
            /// </summary>
            internal void ConfigureDeploymentTemplateInstanceRelationship(CreateTableBuilder<DeploymentTemplateInstanceRelationshipColumns> table)
            {
                table.PrimaryKey(
                    name: "PK_DeploymentTemplateInstanceRelationship",
                    x => new { x.TemplateId, x.InstanceId });
                table.ForeignKey(
                    name: "FK_DeploymentTemplateInstanceRelationship_HostServiceInstances_~",
                    column: x => x.InstanceId,
                    principalTable: "HostServiceInstances",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
                // The three template link tables all point their TemplateId at the same table, so
                // deleting one template clears its rows in all three.
                table.ForeignKey(
                    name: "FK_DeploymentTemplateInstanceRelationship_IdsRuleDeploymentTemp~",
                    column: x => x.TemplateId,
                    principalTable: "IdsRuleDeploymentTemplates",
                    principalColumn: "Id",
                    onDelete: global::Microsoft.EntityFrameworkCore.Migrations.ReferentialAction.Cascade);
            }
        }
    }
}
