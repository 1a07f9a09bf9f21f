-- The indexes on the rules' override columns, which the 3.1.0 step works on, and the creation and
-- last-change times that its code gives the rows created before the upgrade: CreatedAt and
-- UpdatedAt of conf groups, hosts and clusters, CreatedAt of configuration profiles, users and
-- settings. The default only fills the existing rows until the step dates them.
CREATE INDEX IF NOT EXISTS `IX_IDSRules_SignatureAction` ON `IDSRules` (`SignatureAction`);
CREATE INDEX IF NOT EXISTS `IX_IDSRules_SignatureActionOverride` ON `IDSRules` (`SignatureActionOverride`);
CREATE INDEX IF NOT EXISTS `IX_IDSRules_SignaturePriorityOverride` ON `IDSRules` (`SignaturePriorityOverride`);
CREATE INDEX IF NOT EXISTS `IX_IDSRules_SignatureTargetOverride` ON `IDSRules` (`SignatureTargetOverride`);
CREATE INDEX IF NOT EXISTS `IX_IDSRules_SignatureThresholdOverride` ON `IDSRules` (`SignatureThresholdOverride`);

ALTER TABLE `ConfGroups`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    ADD COLUMN IF NOT EXISTS `UpdatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `ConfGroups` ALTER COLUMN `CreatedAt` DROP DEFAULT, ALTER COLUMN `UpdatedAt` DROP DEFAULT;

ALTER TABLE `Hosts`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    ADD COLUMN IF NOT EXISTS `UpdatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `Hosts` ALTER COLUMN `CreatedAt` DROP DEFAULT, ALTER COLUMN `UpdatedAt` DROP DEFAULT;

ALTER TABLE `Clusters`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6),
    ADD COLUMN IF NOT EXISTS `UpdatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `Clusters` ALTER COLUMN `CreatedAt` DROP DEFAULT, ALTER COLUMN `UpdatedAt` DROP DEFAULT;

ALTER TABLE `ConfigurationProfiles`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `ConfigurationProfiles` ALTER COLUMN `CreatedAt` DROP DEFAULT;

ALTER TABLE `Users`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `Users` ALTER COLUMN `CreatedAt` DROP DEFAULT;

ALTER TABLE `Settings`
    ADD COLUMN IF NOT EXISTS `CreatedAt` datetime(6) NOT NULL DEFAULT CURRENT_TIMESTAMP(6);
ALTER TABLE `Settings` ALTER COLUMN `CreatedAt` DROP DEFAULT;

-- The tables the 3.1.0 schema has and the 2.9.0 one lacks: the data protection key ring, the
-- hosts' service instances and the templates' relationships to conf groups, hosts and instances.
CREATE TABLE IF NOT EXISTS `DataProtectionKeys` (
    `Id` int NOT NULL AUTO_INCREMENT,
    `FriendlyName` longtext CHARACTER SET utf8mb4 NULL,
    `Xml` longtext CHARACTER SET utf8mb4 NULL,
    CONSTRAINT `PK_DataProtectionKeys` PRIMARY KEY (`Id`)
) CHARACTER SET=utf8mb4;

CREATE TABLE IF NOT EXISTS `HostServiceInstances` (
    `Id` bigint NOT NULL AUTO_INCREMENT,
    `Name` varchar(128) CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci NULL,
    `Description` longtext CHARACTER SET utf8mb4 NULL,
    `TargetSoftwareName` longtext CHARACTER SET utf8mb4 NOT NULL,
    `TargetSoftwareType` int NOT NULL,
    `Interfaces` longtext CHARACTER SET utf8mb4 NOT NULL,
    `LoadedRules` int NOT NULL,
    `FailedRules` int NOT NULL,
    `LastRulesUpdate` datetime(6) NOT NULL,
    `LastIndicatorsUpdate` datetime(6) NOT NULL,
    `ActualServiceStatus` longtext CHARACTER SET utf8mb4 NULL,
    `ConfiguredServiceStatus` longtext CHARACTER SET utf8mb4 NULL,
    `Uptime` datetime(6) NOT NULL,
    `Metrics` longtext CHARACTER SET utf8mb4 NULL,
    `BinaryPath` longtext CHARACTER SET utf8mb4 NULL,
    `ConfigPath` longtext CHARACTER SET utf8mb4 NULL,
    `RulesDir` longtext CHARACTER SET utf8mb4 NULL,
    `LogDir` longtext CHARACTER SET utf8mb4 NULL,
    `SocketPath` longtext CHARACTER SET utf8mb4 NULL,
    `ServiceName` varchar(128) CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci NULL,
    `ConfigBackupTimestamp` datetime(6) NULL,
    `ConfigBackupPath` longtext CHARACTER SET utf8mb4 NULL,
    `HostId` bigint NOT NULL,
    `CreatedAt` datetime(6) NOT NULL,
    `UpdatedAt` datetime(6) NOT NULL,
    CONSTRAINT `PK_HostServiceInstances` PRIMARY KEY (`Id`),
    CONSTRAINT `FK_HostServiceInstances_Hosts_HostId` FOREIGN KEY (`HostId`) REFERENCES `Hosts` (`Id`) ON DELETE CASCADE
) CHARACTER SET=utf8mb4;
CREATE UNIQUE INDEX IF NOT EXISTS `IX_HostServiceInstances_HostId_Name` ON `HostServiceInstances` (`HostId`, `Name`);
CREATE UNIQUE INDEX IF NOT EXISTS `IX_HostServiceInstances_HostId_ServiceName` ON `HostServiceInstances` (`HostId`, `ServiceName`);

CREATE TABLE IF NOT EXISTS `DeploymentTemplateConfGroupRelationship` (
    `TemplateId` bigint NOT NULL,
    `ConfGroupId` bigint NOT NULL,
    `RelationshipType` int NOT NULL,
    CONSTRAINT `PK_DeploymentTemplateConfGroupRelationship` PRIMARY KEY (`TemplateId`, `ConfGroupId`),
    CONSTRAINT `FK_DeploymentTemplateConfGroupRelationship_ConfGroups_ConfGroup~` FOREIGN KEY (`ConfGroupId`) REFERENCES `ConfGroups` (`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_DeploymentTemplateConfGroupRelationship_IdsRuleDeploymentTem~` FOREIGN KEY (`TemplateId`) REFERENCES `IdsRuleDeploymentTemplates` (`Id`) ON DELETE RESTRICT
) CHARACTER SET=utf8mb4;
CREATE INDEX IF NOT EXISTS `IX_DeploymentTemplateConfGroupRelationship_ConfGroupId` ON `DeploymentTemplateConfGroupRelationship` (`ConfGroupId`);

CREATE TABLE IF NOT EXISTS `DeploymentTemplateHostRelationship` (
    `TemplateId` bigint NOT NULL,
    `HostId` bigint NOT NULL,
    `RelationshipType` int NOT NULL,
    CONSTRAINT `PK_DeploymentTemplateHostRelationship` PRIMARY KEY (`TemplateId`, `HostId`),
    CONSTRAINT `FK_DeploymentTemplateHostRelationship_Hosts_HostId` FOREIGN KEY (`HostId`) REFERENCES `Hosts` (`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_DeploymentTemplateHostRelationship_IdsRuleDeploymentTemplate~` FOREIGN KEY (`TemplateId`) REFERENCES `IdsRuleDeploymentTemplates` (`Id`) ON DELETE RESTRICT
) CHARACTER SET=utf8mb4;
CREATE INDEX IF NOT EXISTS `IX_DeploymentTemplateHostRelationship_HostId` ON `DeploymentTemplateHostRelationship` (`HostId`);

CREATE TABLE IF NOT EXISTS `DeploymentTemplateInstanceRelationship` (
    `TemplateId` bigint NOT NULL,
    `InstanceId` bigint NOT NULL,
    `RelationshipType` int NOT NULL,
    CONSTRAINT `PK_DeploymentTemplateInstanceRelationship` PRIMARY KEY (`TemplateId`, `InstanceId`),
    CONSTRAINT `FK_DeploymentTemplateInstanceRelationship_HostServiceInstances_~` FOREIGN KEY (`InstanceId`) REFERENCES `HostServiceInstances` (`Id`) ON DELETE RESTRICT,
    CONSTRAINT `FK_DeploymentTemplateInstanceRelationship_IdsRuleDeploymentTemp~` FOREIGN KEY (`TemplateId`) REFERENCES `IdsRuleDeploymentTemplates` (`Id`) ON DELETE RESTRICT
) CHARACTER SET=utf8mb4;
CREATE INDEX IF NOT EXISTS `IX_DeploymentTemplateInstanceRelationship_InstanceId` ON `DeploymentTemplateInstanceRelationship` (`InstanceId`);
