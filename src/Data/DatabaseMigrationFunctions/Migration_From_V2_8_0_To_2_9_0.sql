-- What the 2.9.0 step's code writes and 2.8.0 lacks: the deployment templates with their
-- cluster relationships, and the legacy rule deployment rows' template and policy columns.
CREATE TABLE IF NOT EXISTS `IdsRuleDeploymentTemplates` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `Name` varchar(255) NOT NULL,
    `Description` varchar(1000) NULL,
    `NewClusterPolicy` int NOT NULL,
    `NewResourcePolicy` int NOT NULL,
    `CreatedBy` varchar(255) NOT NULL,
    `CreatedAt` datetime(6) NOT NULL,
    `UpdatedAt` datetime(6) NOT NULL,
    CONSTRAINT `PK_IdsRuleDeploymentTemplates` PRIMARY KEY (`Id`)
) CHARACTER SET=utf8mb4;
CREATE UNIQUE INDEX IF NOT EXISTS `IX_IdsRuleDeploymentTemplates_Name` ON `IdsRuleDeploymentTemplates` (`Name`);

CREATE TABLE IF NOT EXISTS `DeploymentTemplateClusterRelationship` (
    `TemplateId` bigint NOT NULL,
    `ClusterId` bigint NOT NULL,
    `RelationshipType` int NOT NULL,
    CONSTRAINT `PK_DeploymentTemplateClusterRelationship` PRIMARY KEY (`TemplateId`, `ClusterId`),
    CONSTRAINT `FK_DeploymentTemplateClusterRelationship_Clusters_ClusterId` FOREIGN KEY (`ClusterId`) REFERENCES `Clusters` (`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_DeploymentTemplateClusterRelationship_IdsRuleDeploymentTempl~` FOREIGN KEY (`TemplateId`) REFERENCES `IdsRuleDeploymentTemplates` (`Id`) ON DELETE RESTRICT
) CHARACTER SET=utf8mb4;
CREATE INDEX IF NOT EXISTS `IX_DeploymentTemplateClusterRelationship_ClusterId` ON `DeploymentTemplateClusterRelationship` (`ClusterId`);

ALTER TABLE `IdsRuleToHostRelations`
    ADD COLUMN IF NOT EXISTS `TemplateId` bigint NULL,
    ADD COLUMN IF NOT EXISTS `AutoDeployMode` int NOT NULL,
    ADD COLUMN IF NOT EXISTS `ScriptDeploymentSource` int NOT NULL;

ALTER TABLE `IdsRules`
    ADD COLUMN IF NOT EXISTS `MigratedFromV2` tinyint(1) NULL;
