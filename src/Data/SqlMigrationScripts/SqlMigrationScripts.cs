/*
 * The SQL that DatabaseUtils runs for each version hop, before that hop's code step. DatabaseUtils
 * strips DELIMITER lines and sends the text as one command, and it stops on a blank script, so a
 * hop with no schema change holds a statement that changes nothing.
 */
namespace BrameRix.Data.SqlMigrationScripts
{
    public static class SqlMigrationScripts
    {
        public const string v2_3_0_to_2_4_0 = "SELECT 1;";

        public const string v2_4_0_to_2_5_0 = "SELECT 1;";

        public const string v2_5_0_to_2_6_0 = "SELECT 1;";

        // The join tables the 2.7.0 migration (InitialCreateV270) creates.
        public const string v2_6_0_to_2_7_0 = """
            CREATE TABLE IF NOT EXISTS `ClusterConfProfile` (
                `ClusterId` bigint NOT NULL,
                `ConfProfileId` bigint NOT NULL,
                CONSTRAINT `PK_ClusterConfProfile` PRIMARY KEY (`ClusterId`, `ConfProfileId`),
                CONSTRAINT `FK_ClusterConfProfile_Cluster_ClusterId` FOREIGN KEY (`ClusterId`) REFERENCES `Clusters` (`Id`) ON DELETE CASCADE,
                CONSTRAINT `FK_ClusterConfProfile_ConfProfile_ConfProfileId` FOREIGN KEY (`ConfProfileId`) REFERENCES `ConfigurationProfiles` (`Id`) ON DELETE CASCADE
            ) CHARACTER SET=utf8mb4;
            CREATE INDEX IF NOT EXISTS `IX_ClusterConfProfile_ConfProfileId` ON `ClusterConfProfile` (`ConfProfileId`);
            CREATE TABLE IF NOT EXISTS `IDSRuleCluster` (
                `ClusterId` bigint NOT NULL,
                `IDSRuleId` bigint NOT NULL,
                CONSTRAINT `PK_IDSRuleCluster` PRIMARY KEY (`ClusterId`, `IDSRuleId`),
                CONSTRAINT `FK_IDSRuleCluster_Cluster_ClusterId` FOREIGN KEY (`ClusterId`) REFERENCES `Clusters` (`Id`) ON DELETE RESTRICT,
                CONSTRAINT `FK_IDSRuleCluster_IDSRule_IDSRuleId` FOREIGN KEY (`IDSRuleId`) REFERENCES `IDSRules` (`Id`) ON DELETE RESTRICT
            ) CHARACTER SET=utf8mb4;
            CREATE INDEX IF NOT EXISTS `IX_IDSRuleCluster_IDSRuleId` ON `IDSRuleCluster` (`IDSRuleId`);
            """;

        // The 2.7.0 to 3.1.0 steps run their schema changes from the embedded
        // Migration_From_*.sql resources themselves.
        public const string v2_7_0_to_2_8_0 = "SELECT 1;";

        public const string v2_8_0_to_2_9_0 = "SELECT 1;";

        public const string v2_9_0_to_3_0_0 = "SELECT 1;";

        public const string v3_0_0_to_3_1_0 = "SELECT 1;";

        // The 3.2.0 step converts data only; the columns it dates are added by the 3.1.0 step's
        // script, whose code step dates them first.
        public const string v3_1_0_to_3_2_0 = "SELECT 1;";
    }
}
